/*
 * Builds a new Excel workbook from audited PIS/COFINS items. It has a monthly summary sheet, then
 * a detail sheet for outgoing items and one for incoming returns. The detail sheets list each
 * item's original and audited values. The summary nets returns against sales per month and ends
 * with a totals row.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder; // PONTE OBRIGATÓRIA PARA O MICROSOFT EXCEL

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        private static void GerarWorkbookResultado(List<ItemXmlFiscal> itensSaidas, List<ItemXmlFiscal> itensEntradas, dynamic app, bool deduzirTributos)
        {
            dynamic wbRes = app.Workbooks.Add();
            dynamic wsApu = wbRes.Worksheets[1];
            wsApu.Name = "Apuração Indébito";

            // Passing Type.Missing as Before and the previous sheet as After places the sheets in
            // the order Apuração, Saídas, Entradas.
            dynamic wsSaidas = wbRes.Worksheets.Add(Type.Missing, wsApu);
            wsSaidas.Name = "Saídas";
            RenderizarAbaDetalhada(wsSaidas, itensSaidas, "SAÍDAS");

            dynamic wsEntradas = wbRes.Worksheets.Add(Type.Missing, wsSaidas);
            wsEntradas.Name = "Entradas";
            RenderizarAbaDetalhada(wsEntradas, itensEntradas, "ENTRADAS (DEVOLUÇÕES)");

            RenderizarApuracaoDinamica(wsApu, itensSaidas, itensEntradas, deduzirTributos);
            // Activate leaves the summary sheet in front when the workbook opens.
            wsApu.Activate();
        }

        private static void RenderizarAbaDetalhada(dynamic ws, List<ItemXmlFiscal> itens, string titulo)
        {
            ws.Cells[1, 1].Value = "AUDITORIA PIS/COFINS - " + titulo;
            ws.Cells[1, 1].Font.Bold = true;
            // A missing emission date becomes an empty string, so the cell stays blank.
            var linhas = itens.Select(i => new object[] {
                i.Chave, i.Tipo, i.Numero, i.DataEmissao.HasValue ? (object)i.DataEmissao.Value : "", i.MesAno, i.CnpjCpf, i.Uf, i.Status,
                i.Item, i.Codigo, i.EAN, i.Descricao, i.Ncm, i.Cfop, i.Qtd, i.VlItem, i.VlDesc, i.VlIcms, i.VlIcmsStRet, i.VlDifal,
                i.CstPisOriginal, i.AliqPisOriginal, i.VlPisOriginal, i.CstPisAuditado, i.AliqPisAuditada, i.VlBcPisAuditado, i.VlPisAuditado,
                i.CstCofinsOriginal, i.AliqCofinsOriginal, i.VlCofinsOriginal, i.CstCofinsAuditado, i.AliqCofinsAuditada, i.VlBcCofinsAuditado, i.VlCofinsAuditado,
                i.NaturezaReceita, i.OrigemRegra }).ToList();
            // These 36 headers must match the 36 values built for each row above, in the same
            // order. Reordering one list without the other shifts the columns.
            CruzamentoSpedXml.PreencherAbaRelatorio(ws, new[] {
                "Chave NFe", "Tipo NF", "Número", "Emissão", "Mês/Ano", "CNPJ/CPF", "UF", "Situação",
                "Item", "Código", "EAN", "Descrição", "NCM", "CFOP", "Qtd", "Vl Item", "Vl Desc", "Vl ICMS", "Vl ICMS ST Ret", "Vl DIFAL",
                "CST PIS Original", "Alíq. PIS Original", "PIS Original", "CST PIS Auditado", "Alíq. PIS Auditada", "BC PIS Auditada", "PIS Auditado",
                "CST COFINS Original", "Alíq. COFINS Original", "COFINS Original", "CST COFINS Auditado", "Alíq. COFINS Auditada", "BC COFINS Auditada", "COFINS Auditada",
                "Natureza Receita", "Origem Regra" }, linhas, 3);
        }

        // Por mês: o que foi destacado e o que é devido pela matriz, nas saídas menos as devoluções (entradas).
        private static void RenderizarApuracaoDinamica(dynamic ws, List<ItemXmlFiscal> saidas, List<ItemXmlFiscal> entradas, bool deduzirTributos)
        {
            ws.Cells[1, 1].Value = "APURAÇÃO DO INDÉBITO PIS/COFINS (SAÍDAS - DEVOLUÇÕES)";
            ws.Cells[1, 1].Font.Bold = true;
            // The flag is only printed here. The sums below use the item values as they already
            // are.
            ws.Cells[2, 1].Value = "Exclusão de ICMS/ICMS-ST Ret/DIFAL da base: " + (deduzirTributos ? "SIM" : "NÃO");

            // A seven-character key such as "03/2024" sorts as "202403", so months order by year
            // and then month. Any other value, including the empty string used for a null month,
            // is ordered by its own text.
            var meses = saidas.Concat(entradas).Select(i => i.MesAno ?? "").Distinct()
                .OrderBy(m => m.Length == 7 ? m.Substring(3) + m.Substring(0, 2) : m).ToList();
            var linhas = new List<object[]>();
            foreach (var mes in meses)
            {
                var s = saidas.Where(i => (i.MesAno ?? "") == mes).ToList();
                var e = entradas.Where(i => (i.MesAno ?? "") == mes).ToList();
                // For example, sales PIS of 100 and 50 with a return of 30 give 120 for the month.
                double pisOrig = s.Sum(i => i.VlPisOriginal) - e.Sum(i => i.VlPisOriginal);
                double pisAud = s.Sum(i => i.VlPisAuditado) - e.Sum(i => i.VlPisAuditado);
                double cofOrig = s.Sum(i => i.VlCofinsOriginal) - e.Sum(i => i.VlCofinsOriginal);
                double cofAud = s.Sum(i => i.VlCofinsAuditado) - e.Sum(i => i.VlCofinsAuditado);
                // Each overpayment is highlighted minus owed. With PIS 120 against 80 and COFINS
                // 550 against 370, this gives 40, 180 and a total of 220.
                linhas.Add(new object[] { mes, s.Sum(i => i.VlItem), e.Sum(i => i.VlItem), pisOrig, pisAud, pisOrig - pisAud, cofOrig, cofAud, cofOrig - cofAud, pisOrig - pisAud + cofOrig - cofAud });
            }
            // Columns 1 to 9 of the month rows are summed under the label TOTAL. ToArray runs
            // before Add, so the new row is not counted in its own sums.
            linhas.Add(new object[] { "TOTAL" }.Concat(Enumerable.Range(1, 9).Select(c => (object)linhas.Sum(l => (double)l[c]))).ToArray());

            CruzamentoSpedXml.PreencherAbaRelatorio(ws, new[] {
                "Mês/Ano", "Vl Itens Saídas", "Vl Itens Devoluções", "PIS Destacado", "PIS Devido (Matriz)", "Indébito PIS",
                "COFINS Destacada", "COFINS Devida (Matriz)", "Indébito COFINS", "Indébito Total" }, linhas, 4);
        }
    }
}
