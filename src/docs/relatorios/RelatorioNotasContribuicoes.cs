/*
 * Builds an Excel report workbook through the Excel-DNA host application. Note items are filtered
 * and split by Tipo across four item sheets, each row laid out in CabecalhoItens order. Sheets for
 * the tax audit rows and C100 omissions are added only when those lists have entries. EscreverAba
 * creates each sheet at the end, formats it, and writes it in one block; the workbook's initial
 * sheet is then deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        // MÉTODO AUXILIAR ---------------------------------
        private static string ObterLetraColuna(int colIndex)
        {
            // Converts a 1-based column number to letters in bijective base 26. For example, 28
            // gives resto 1 ("B") and then 1, which gives resto 0 ("A"), so the result is "AB". An
            // input of zero or less returns an empty string.
            string letra = "";
            while (colIndex > 0)
            {
                int resto = (colIndex - 1) % 26;
                letra = Convert.ToChar(65 + resto) + letra;
                colIndex = (colIndex - resto) / 26;
            }
            return letra;
        }

        // Cabeçalhos lidos pelo Saneador (SaneadorSpedNotas) nas abas Entradas / Saídas / Outras Operações / Outros Ajustes
        private static readonly string[] CabecalhoItens = {
            "Tipo", "ID_Registro", "Entrada/Saida", "Data", "NF", "Chave de Acesso", "CNPJ Matriz", "CNPJ", "Nome", "Cod Produto/Serv",
            "Descrição", "NCM", "Cód. Serviço", "EX TIPI", "Cód. Barra", "CFOP", "Valor", "ICMS", "ICMS ST", "IPI", "ICMS ST Ret.", "ICMS UF Dest.",
            "CST PIS", "CST COFINS", "Base PIS", "Base COFINS", "Aliquota PIS", "Valor PIS", "Aliquota COFINS", "Valor COFINS",
            "ID_SPED", "Conta Contábil", "Descrição Conta", "Origem Dado", "Status Auditoria", "ICMS XML", "ICMS ST XML", "IPI XML",
            "CST PIS Orig.", "CST COFINS Orig.", "Base PIS Orig.", "Base COFINS Orig.", "Aliquota PIS Orig.", "Valor PIS Orig.", "Aliquota COFINS Orig.", "Valor COFINS Orig." };

        private static void GerarRelatorioExcel(List<NotaItem> itens, List<object[]> auditoriaTrib, List<OmissaoC100Fiscal> omissoes)
        {
            dynamic wb = ExcelDnaUtil.Application.Workbooks.Add();
            // Captured before any report sheet is added, so the deletion at the end removes the
            // workbook's initial sheet rather than a report sheet.
            dynamic primeira = wb.Sheets[1];

            // The value order must match CabecalhoItens, because EscreverAba reads each row by
            // header index. The numeric fields are passed through ParseDoubleSafe, and the column
            // number format is chosen from the type of those values.
            object[] Linha(NotaItem d) => new object[] {
                d.Tipo, d.ID, d.EntradaSaida, d.Data, d.NF, d.ChaveAcesso, d.CNPJ_Matriz, d.CNPJ, d.Nome, d.CodigoProduto,
                d.DescricaoProduto, d.NCM, d.CodigoServico, d.EXTIPI, d.CodigoBarra, d.CFOP, ParseDoubleSafe(d.Valor), ParseDoubleSafe(d.ValorICMS), ParseDoubleSafe(d.ValorICMS_ST), ParseDoubleSafe(d.ValorIPI), ParseDoubleSafe(d.ValorICMSSTRet), ParseDoubleSafe(d.ValorICMSUFDest),
                d.CST_PIS, d.CST_COFINS, ParseDoubleSafe(d.Base_PIS), ParseDoubleSafe(d.Base_COFINS), ParseDoubleSafe(d.Aliquota_PIS), ParseDoubleSafe(d.Valor_PIS), ParseDoubleSafe(d.Aliquota_COFINS), ParseDoubleSafe(d.Valor_COFINS),
                d.ID_SPED, d.ContaContabil, d.DescricaoConta, d.OrigemDado, d.StatusAuditoria, ParseDoubleSafe(d.ICMS_XML), ParseDoubleSafe(d.ICMS_ST_XML), ParseDoubleSafe(d.IPI_XML),
                d.CST_PIS_Orig, d.CST_COFINS_Orig, ParseDoubleSafe(d.Base_PIS_Orig), ParseDoubleSafe(d.Base_COFINS_Orig), ParseDoubleSafe(d.Aliquota_PIS_Orig), ParseDoubleSafe(d.Valor_PIS_Orig), ParseDoubleSafe(d.Aliquota_COFINS_Orig), ParseDoubleSafe(d.Valor_COFINS_Orig) };

            // Only items passing vj reach any of the four item sheets.
            var comValor = itens.Where(vj).ToList();
            EscreverAba(wb, "Entradas", CabecalhoItens, comValor.Where(d => vg(d.Tipo) && vh(d)).Select(Linha).ToList());
            EscreverAba(wb, "Saídas", CabecalhoItens, comValor.Where(d => vg(d.Tipo) && vi(d)).Select(Linha).ToList());
            // Outras Operações excludes Tipo values starting with "M", which go to Outros Ajustes
            // instead.
            EscreverAba(wb, "Outras Operações", CabecalhoItens, comValor.Where(d => !vg(d.Tipo) && !d.Tipo.StartsWith("M")).Select(Linha).ToList());
            EscreverAba(wb, "Outros Ajustes", CabecalhoItens, comValor.Where(d => d.Tipo.StartsWith("M")).Select(Linha).ToList());

            if (auditoriaTrib != null && auditoriaTrib.Count > 0)
                EscreverAba(wb, "Itens_Sem_DePara", new[] { "NCM", "CEST", "Cód. Produto", "Descrição", "EAN", "CNPJ", "Operação", "UF", "CFOP", "CST PIS", "Alíq. PIS", "CST COFINS", "Alíq. COFINS", "Observação" }, auditoriaTrib);

            if (omissoes != null && omissoes.Count > 0) GerarAbaOmissoesC100(wb, omissoes);

            // Failures here are swallowed, so the report is still produced if the sheet cannot be
            // removed.
            try { primeira.Delete(); } catch { }
            try { wb.Sheets[1].Activate(); } catch { }
        }

        // Uma aba com cabeçalho e linhas: colunas numéricas com formato de valor, as demais como texto
        private static void EscreverAba(dynamic wb, string nome, string[] cabecalho, List<object[]> linhas)
        {
            dynamic ws = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
            ws.Name = nome;
            // total counts the header row plus the data rows.
            int cols = cabecalho.Length, total = linhas.Count + 1;

            var matriz = new object[total, cols];
            for (int c = 0; c < cols; c++) matriz[0, c] = cabecalho[c];
            for (int r = 0; r < linhas.Count; r++)
                for (int c = 0; c < cols; c++) matriz[r + 1, c] = linhas[r][c] ?? "";

            for (int c = 1; c <= cols; c++)
            {
                string letra = ObterLetraColuna(c);
                // The format is taken from the first data row only, and an empty sheet gets text
                // format. Math.Max keeps the range valid when there are no rows. Formatting before
                // writing makes text columns keep values such as leading zeros.
                ws.Range[$"{letra}2:{letra}{Math.Max(total, 2)}"].NumberFormat = linhas.Count > 0 && linhas[0][c - 1] is double ? "#,##0.00" : "@";
            }
            // All cells are written in a single assignment of the 2D array rather than cell by
            // cell.
            ws.Range[ws.Cells[1, 1], ws.Cells[total, cols]].Value = matriz;

            dynamic cab = ws.Range[ws.Cells[1, 1], ws.Cells[1, cols]];
            cab.Font.Bold = true;
            cab.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
            cab.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            // Failures of AutoFilter and AutoFit are ignored so that a written sheet is never
            // lost.
            try { ws.Range[ws.Cells[1, 1], ws.Cells[total, cols]].AutoFilter(); } catch { }
            try { ws.Columns.AutoFit(); } catch { }
        }
    }
}
