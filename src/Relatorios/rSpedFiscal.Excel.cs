/*
 * Creates a new workbook with one sheet per SpedData. Each sheet is named from the CNPJ and period
 * digits, made unique, and gets a title, a description line, three cards with the amounts to pay
 * and a table of the E110, E210 and E520 values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class rSpedFiscal
    {
        private static void GerarRelatorioExcel(List<SpedData> listDados)
        {
            // The first item reuses the new workbook's first sheet and later ones are appended at
            // the end; an empty list leaves the workbook with its default sheets.
            dynamic workbook = ExcelDnaUtil.Application.Workbooks.Add();
            bool isFirst = true;
            var nomesUsados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in listDados)
            {
                dynamic sheet = isFirst ? workbook.Sheets[1] : workbook.Sheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
                isFirst = false;

                // Keeps only the digits: a DateTime is first written as ddMMyyyy, anything else
                // through Convert.ToString, so "1.2/3-4" becomes "1234".
                string Digitos(object o) => new string((o is DateTime dt ? dt.ToString("ddMMyyyy") : Convert.ToString(o) ?? "").Where(char.IsDigit).ToArray());
                string nomeAba = $"{Digitos(d.CNPJ)}_{Digitos(d.DataInicio)}-{Digitos(d.DataFim)}";
                // When none of the three parts has a digit, the name is just "_-" and the file
                // name is used instead.
                if (nomeAba.Trim() == "_-") nomeAba = "Resumo (" + d.Arquivo + ")";
                // Excel sheet names are limited to 31 characters.
                if (nomeAba.Length > 31) nomeAba = nomeAba.Substring(0, 31);
                string nomeBase = nomeAba;
                // HashSet.Add returns false on a repeat (case-insensitive), so suffixes " (2)", "
                // (3)"… are tried, cutting the base so the result stays within 31: a 31-character
                // base keeps 27 characters plus " (2)".
                for (int n = 2; !nomesUsados.Add(nomeAba); n++) { string suf = $" ({n})"; nomeAba = (nomeBase.Length + suf.Length > 31 ? nomeBase.Substring(0, 31 - suf.Length) : nomeBase) + suf; }
                sheet.Name = nomeAba;
                try { sheet.Tab.Color = EstiloRelatorioDorririo.CorVerdeEscuro; } catch { }

                sheet.Range["A1:F1"].Merge();
                sheet.Cells[1, 1].Value = "LORLENIA - RESUMO SPED FISCAL (APURAÇÃO ICMS / ICMS-ST / IPI)";
                dynamic titulo = sheet.Range["A1:F1"];
                titulo.Interior.Color = EstiloRelatorioDorririo.CorVerdeEscuro;
                titulo.Font.Color = EstiloRelatorioDorririo.CorBranco;
                titulo.Font.Size = 12; titulo.Font.Name = "Segoe UI"; titulo.Font.Bold = true;
                sheet.Rows[1].RowHeight = 35;

                // Dates in the description use dd/MM/yyyy; other values are written as they
                // convert.
                string Data(object o) => o is DateTime dt ? dt.ToString("dd/MM/yyyy") : Convert.ToString(o) ?? "";
                sheet.Cells[2, 1].Value = $"Período: {Data(d.DataInicio)} a {Data(d.DataFim)} | Empresa: {d.CNPJ} - {d.NomeEmpresa} | {d.Tipo} | {d.Arquivo}";
                sheet.Cells[2, 1].Font.Italic = true; sheet.Cells[2, 1].Font.Size = 9;
                sheet.Cells[2, 1].Font.Color = EstiloRelatorioDorririo.CorCinzaTexto;

                // This sheet uses the soft background with the green border, unlike the other
                // reports' card colors.
                int bg = EstiloRelatorioDorririo.CorFundoSuave, borda = EstiloRelatorioDorririo.CorVerdeAgil, escuro = EstiloRelatorioDorririo.CorVerdeEscuro;
                // Card values are text formatted with N2 in the current culture, while the table
                // below holds numbers.
                CriarCard(sheet, "A4:B4", "A5:B5", "ICMS A RECOLHER (E110)", d.IcmsARecolher.ToString("N2"), true, bg, borda, escuro, escuro);
                CriarCard(sheet, "C4:D4", "C5:D5", "ICMS-ST A RECOLHER (E210)", d.IcmsStARecolher.ToString("N2"), true, bg, borda, escuro, escuro);
                CriarCard(sheet, "E4:F4", "E5:F5", "IPI A RECOLHER (E520)", d.IpiARecolher.ToString("N2"), true, bg, borda, escuro, escuro);

                // List order fixes the row order of the table.
                var linhas = new List<(string Registro, string Descricao, decimal Valor)>
                {
                    ("E110", "Saldo credor do período anterior", d.SaldoIcmsAnterior),
                    ("E110", "Débitos de ICMS", d.DebitoIcms),
                    ("E110", "Créditos de ICMS", d.CreditoIcms),
                    ("E110", "ICMS a recolher", d.IcmsARecolher),
                    ("E110", "Saldo credor a transportar", d.IcmsCredor),
                    ("E210", "ICMS-ST a recolher", d.IcmsStARecolher),
                    ("E520", "Saldo credor de IPI anterior", d.IpiCredorAnterior),
                    ("E520", "Débitos de IPI", d.DebitoIpi),
                    ("E520", "Créditos de IPI", d.CreditoIpi),
                    ("E520", "Outros débitos de IPI", d.OutrosDebitosIpi),
                    ("E520", "Outros créditos de IPI", d.OutrosCreditosIpi),
                    ("E520", "Saldo credor de IPI", d.IpiCredor),
                    ("E520", "IPI a recolher", d.IpiARecolher)
                };

                // Header in row 7, the 13 lines in rows 8 to 20.
                int linha = 7;
                string[] cabecalhos = { "Registro", "Descrição", "Valor" };
                for (int i = 0; i < cabecalhos.Length; i++) sheet.Cells[linha, i + 1].Value = cabecalhos[i];
                dynamic cab = sheet.Range[sheet.Cells[linha, 1], sheet.Cells[linha, 3]];
                cab.Interior.Color = EstiloRelatorioDorririo.CorFundoSuave;
                cab.Font.Bold = true; cab.Font.Color = escuro;

                var dados = new object[linhas.Count, 3];
                for (int i = 0; i < linhas.Count; i++)
                {
                    dados[i, 0] = linhas[i].Registro;
                    dados[i, 1] = linhas[i].Descricao;
                    // Excel cells take double, so each decimal is converted here.
                    dados[i, 2] = (double)linhas[i].Valor;
                }
                // The whole table is written in one assignment.
                sheet.Range[sheet.Cells[linha + 1, 1], sheet.Cells[linha + linhas.Count, 3]].Value = dados;
                sheet.Range[sheet.Cells[linha + 1, 3], sheet.Cells[linha + linhas.Count, 3]].NumberFormat = EstiloRelatorioDorririo.FormatoMoeda;
                sheet.Range[sheet.Cells[linha, 1], sheet.Cells[linha + linhas.Count, 3]].Borders.Color = EstiloRelatorioDorririo.CorBorda;

                // Six columns so the card area A to F is fitted too.
                AjustarColunas(sheet, 6);
            }
        }
    }
}
