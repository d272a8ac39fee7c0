/*
 * Builds an Excel workbook that compares ECD ledger debits with the PIS and COFINS bases from EFD
 * Contribuições. ExportarResultado groups debits by month and account, keeping only the EFD
 * months, and adds per-account totals into the shared contas objects. It then lays out one row per
 * month and account, followed by one TOTAL row per account, and writes them to a new workbook
 * through TabelaECD.Montar and CriarCard. A second sheet, filled by PreencherRazao, lists every
 * entry. Both sheets use the same layout: title in row 1, subtitle in row 2, cards in rows 4–5,
 * headers in row 7 and data from row 8.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        private static void PreencherRazao(dynamic ws, List<LancamentoECD> lancamentos)
        {
            // Excel's Color property takes an OLE (BGR-ordered) integer, so each RGB colour is
            // converted once here and reused below.
            int azulEscuro = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
            int bgCard = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
            int borderCard = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(203, 213, 225));
            int textMuted = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(100, 116, 139));
            int branco = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            int cinzaClaro = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
            int cinzaStripe = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(241, 245, 249));

            // A failure to set the tab colour is ignored and the rest of the sheet is still built.
            try { ws.Tab.Color = azulEscuro; } catch { }

            ws.Range["A1:F1"].Merge();
            ws.Cells[1, 1].Value = "LORLENIA - RAZÃO DETALHADO ECD (LANÇAMENTOS CONTÁBEIS)";
            ws.Rows[1].RowHeight = 35;
            ws.Range["A1:F1"].Interior.Color = azulEscuro;
            ws.Range["A1:F1"].Font.Name = "Segoe UI";
            ws.Range["A1:F1"].Font.Size = 12;
            ws.Range["A1:F1"].Font.Bold = true;
            ws.Range["A1:F1"].Font.Color = branco;
            // -4108 is Excel's xlCenter alignment constant.
            ws.Range["A1:F1"].VerticalAlignment = -4108;

            int k = lancamentos.Count;

            ws.Rows[2].RowHeight = 20;
            ws.Cells[2, 1].Value = $"{k:N0} lançamentos contábeis extraídos da ECD";
            ws.Cells[2, 1].Font.Name = "Segoe UI";
            ws.Cells[2, 1].Font.Size = 9;
            ws.Cells[2, 1].Font.Italic = true;
            ws.Cells[2, 1].Font.Color = textMuted;

            // Cards de Resumo
            CriarCard(ws, "A4:B4", "A5:B5", "TOTAL LANÇAMENTOS", k > 0 ? $"=COUNTA(A8:A{8 + k - 1})" : "0", false, bgCard, borderCard, textMuted, azulEscuro);
            CriarCard(ws, "C4:E4", "C5:E5", "TOTAL DÉBITOS LANÇADOS", k > 0 ? $"=SUM(E8:E{8 + k - 1})" : "0", true, bgCard, borderCard, textMuted, azulEscuro);

            // Cabeçalhos
            int headerRow = 7;
            string[] headers = { "COD_CTA", "DESCRICAO", "DATA", "MES_ANO", "VALOR_DEBITO", "HISTORICO" };
            int cols = headers.Length;

            for (int i = 0; i < cols; i++)
            {
                ws.Cells[headerRow, i + 1].Value = headers[i];
            }

            // Dados
            object[,] data = new object[k, cols];
            for (int i = 0; i < k; i++)
            {
                var l = lancamentos[i];
                // The leading apostrophe makes Excel store the code as text, so leading zeros and
                // number-like codes stay unchanged.
                data[i, 0] = "'" + l.CodCta;
                data[i, 1] = l.Descricao;
                // Entries with no parsed date (DateTime.MinValue) get an empty cell instead of
                // year 1.
                data[i, 2] = l.Data != DateTime.MinValue ? (object)l.Data : "";
                data[i, 3] = "'" + l.MesAno;
                data[i, 4] = l.Valor;
                data[i, 5] = l.Historico;
            }

            int firstDataRow = 8;
            int lastDataRow = firstDataRow + k - 1;

            if (k > 0)
            {
                // All rows are written in a single assignment from the 2D array, not cell by cell.
                ws.Range[ws.Cells[firstDataRow, 1], ws.Cells[lastDataRow, cols]].Value = data;
            }

            // Headers style
            ws.Rows[headerRow].RowHeight = 26;
            dynamic headerRange = ws.Range[ws.Cells[headerRow, 1], ws.Cells[headerRow, cols]];
            headerRange.Font.Bold = true;
            headerRange.Font.Name = "Segoe UI";
            headerRange.Font.Size = 10;
            headerRange.Interior.Color = azulEscuro;
            headerRange.Font.Color = branco;
            headerRange.VerticalAlignment = -4108;

            ws.Columns[3].NumberFormat = "dd/mm/yyyy";
            ws.Columns[5].NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";

            if (k > 0)
            {
                // Data style
                dynamic dataRange = ws.Range[ws.Cells[firstDataRow, 1], ws.Cells[lastDataRow, cols]];
                dataRange.Font.Name = "Segoe UI";
                dataRange.Font.Size = 9.5;
                dataRange.Borders.Color = borderCard;
                dataRange.VerticalAlignment = -4108;
                for (int i = firstDataRow; i <= lastDataRow; i++)
                {
                    ws.Rows[i].RowHeight = 20;
                    // Data starts on even row 8, so rows 8, 10, 12 and so on are tinted, and the
                    // first data row is always striped.
                    if (i % 2 == 0)
                    {
                        ws.Range[ws.Cells[i, 1], ws.Cells[i, cols]].Interior.Color = cinzaClaro;
                    }
                }

                // Totalizador
                int totalRow = lastDataRow + 1;
                ws.Rows[totalRow].RowHeight = 24;

                dynamic totalRange = ws.Range[ws.Cells[totalRow, 1], ws.Cells[totalRow, cols]];
                totalRange.Interior.Color = cinzaStripe;
                totalRange.Font.Name = "Segoe UI";
                totalRange.Font.Size = 10;
                totalRange.Font.Bold = true;
                totalRange.Font.Color = azulEscuro;
                totalRange.VerticalAlignment = -4108;
                totalRange.Borders.Item(9).LineStyle = 1; // xlEdgeBottom, xlContinuous
                totalRange.Borders.Item(9).Color = borderCard;
                totalRange.Borders.Item(8).LineStyle = -4119; // xlEdgeTop, xlDouble

                ws.Cells[totalRow, 1].Value = "TOTAL CONSOLIDADO";
                ws.Cells[totalRow, 5].Formula = $"=SUM(E{firstDataRow}:E{lastDataRow})";
            }

            // Freezes rows 1 to 7 so the title, cards and headers stay visible while scrolling;
            // any failure is ignored.
            try { ws.Application.ActiveWindow.SplitRow = 7; ws.Application.ActiveWindow.FreezePanes = true; } catch { }

            AjustarColunas(ws, cols);
        }

        private static void ExportarResultado(Dictionary<string, ContaAnalise> contas, List<LancamentoECD> lancamentos, Dictionary<string, ValoresEFD> valoresEfd, List<string> mesesEfd, string empresa)
        {
            // Débitos da ECD apenas dos meses cobertos pela EFD Contribuições
            var debitos = new Dictionary<string, double>();
            foreach (var l in lancamentos)
            {
                // Only entries whose month appears in the EFD month list count toward the
                // comparison.
                if (!mesesEfd.Contains(l.MesAno)) continue;
                // The key is month, underscore, account. The split further down cuts at the first
                // underscore, so a month value must not contain '_', while an account code may.
                string chave = l.MesAno + "_" + l.CodCta;
                debitos[chave] = (debitos.TryGetValue(chave, out double d) ? d : 0) + l.Valor;
                // Each entry's account code must already be a key in contas, or the indexer
                // throws.
                contas[l.CodCta].DebitoEcdFiltrado += l.Valor;
            }
            foreach (var v in valoresEfd.Values)
            {
                // EFD bases are added to the same ContaAnalise objects, so contas ends up holding
                // both sides of the per-account total.
                contas[v.CodCta].BasePisEfd += v.BasePis;
                contas[v.CodCta].BaseCofinsEfd += v.BaseCofins;
            }

            // Keys from both sources are merged, so a month/account present on only one side still
            // gets a row, with 0 on the other side.
            var chaves = debitos.Keys.Union(valoresEfd.Keys)
                .Select(k => (Mes: k.Substring(0, k.IndexOf('_')), Cta: k.Substring(k.IndexOf('_') + 1)))
                .OrderBy(k => k.Mes.Length == 7 ? k.Mes.Substring(3) + k.Mes.Substring(0, 2) : k.Mes).ThenBy(k => k.Cta, StringComparer.Ordinal).ToList();
            var contasOrd = contas.Values.OrderBy(c => c.CodCta, StringComparer.Ordinal).ToList();

            string[] headers = { "MES_ANO", "COD_CTA", "DESCRICAO", "DEBITO_ECD", "BASE_PIS_EFD", "BASE_COFINS_EFD", "DIF_ECD_PIS", "DIF_ECD_COFINS" };
            // Rows are the detail lines followed by one TOTAL line per account, in code order.
            var dados = new object[chaves.Count + contasOrd.Count, headers.Length];
            for (int i = 0; i < chaves.Count + contasOrd.Count; i++)
            {
                string mes, cta; double deb, pis, cof;
                if (i < chaves.Count)
                {
                    (mes, cta) = chaves[i];
                    string chave = mes + "_" + cta;
                    deb = debitos.TryGetValue(chave, out double d) ? d : 0;
                    pis = valoresEfd.TryGetValue(chave, out var v) ? v.BasePis : 0;
                    // When the key is absent from valoresEfd, v is left null, so COFINS falls back
                    // to 0 the same way PIS does.
                    cof = v != null ? v.BaseCofins : 0;
                }
                else
                {
                    var c = contasOrd[i - chaves.Count];
                    (mes, cta, deb, pis, cof) = ("TOTAL", c.CodCta, c.DebitoEcdFiltrado, c.BasePisEfd, c.BaseCofinsEfd);
                }
                dados[i, 0] = "'" + mes;
                dados[i, 1] = "'" + cta;
                dados[i, 2] = contas[cta].Descricao;
                dados[i, 3] = deb;
                dados[i, 4] = pis;
                dados[i, 5] = cof;
                dados[i, 6] = deb - pis;
                dados[i, 7] = deb - cof;
            }

            dynamic excel = ExcelDnaUtil.Application;
            dynamic wb = excel.Workbooks.Add();
            dynamic ws = wb.Worksheets[1];
            ws.Name = "Cruzamento ECD x EFD";
            // endRow is the last written row; for example, 10 detail lines and 4 accounts give
            // rows 8 to 21.
            int startRow = 8, endRow = startRow + dados.GetLength(0) - 1;
            // The header row is passed as row 7. The trailing 4 to 8 are the 1-based positions of
            // DEBITO_ECD through DIF_ECD_COFINS.
            TabelaECD.Montar(ws, "LORLENIA - CRUZAMENTO ECD x EFD CONTRIBUIÇÕES (PIS/COFINS)", $"Empresa: {empresa} | {contas.Count:N0} contas analisadas | Meses da EFD: {string.Join(", ", mesesEfd)}", startRow - 1, headers, dados, 4, 5, 6, 7, 8);

            // SUMIF adds only rows whose column A is "TOTAL". The monthly rows repeat the same
            // amounts, so counting them as well would double the totals.
            CriarCard(ws, "A4:B4", "A5:B5", "DÉBITOS ECD", $"=SUMIF(A{startRow}:A{endRow},\"TOTAL\",D{startRow}:D{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            CriarCard(ws, "C4:D4", "C5:D5", "BASE PIS EFD", $"=SUMIF(A{startRow}:A{endRow},\"TOTAL\",E{startRow}:E{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            CriarCard(ws, "E4:F4", "E5:F5", "BASE COFINS EFD", $"=SUMIF(A{startRow}:A{endRow},\"TOTAL\",F{startRow}:F{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            // The last contasOrd.Count rows are the per-account TOTAL rows, and they are bolded.
            for (int r = endRow - contasOrd.Count + 1; r <= endRow; r++) ws.Range[ws.Cells[r, 1], ws.Cells[r, headers.Length]].Font.Bold = true;
            AjustarColunas(ws, headers.Length);

            // The entry sheet is placed after the comparison sheet. The comparison sheet is then
            // activated again, so the workbook opens on it.
            dynamic wsRazao = wb.Worksheets.Add(After: ws);
            wsRazao.Name = "Razão ECD";
            PreencherRazao(wsRazao, lancamentos);
            ws.Activate();
        }
    }
}
