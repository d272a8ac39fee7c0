/*
 * Builds PIS/COFINS savings reports in Excel, in one of two modes picked from a small dialog. In
 * the first mode, it reads two batches of SPED Contribuições TXT files, sums selected M-register
 * fields for each CNPJ and period, and compares the original and corrected files side by side. In
 * the second mode, it reads the Reg_C100 and Reg_C101 sheets of the open workbook and multiplies
 * the ICMS, ICMS-ST and DIFAL bases by the PIS and COFINS rates. The rates depend on the regime
 * read from Reg_0110. Both modes end in EstiloRelatorioDorririo.AplicarRelatorioPadrao, with a
 * totals row last. ParseDecBR turns every text value into a number.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.FuncUteis;
using System.Text;
using System.Globalization;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    internal static class ComparativoTesesPisCofins
    {
        /// <summary>
        /// Entry point. Any exception from either mode is logged and shown in a message box here,
        /// so neither mode needs its own outer handler.
        /// </summary>
        public static void Executar()
        {
            try
            {
                int? modo = MostrarSeletorModo();
                // A null mode means the dialog was cancelled or closed, so nothing runs.
                if (modo == null) return;

                if (modo.Value == 1)
                {
                    ExecutarComparativoTxts();
                }
                else
                {
                    ExecutarSimuladorTesesAberto();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Painel Comparativo / Teses PIS/COFINS.");
                MessageBox.Show("Erro ao executar Painel de Teses PIS/COFINS: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns 1 for the TXT comparison, 2 for the open-workbook simulation, or null when the
        /// dialog ends in any other way than the OK button. Enter and Esc map to OK and Cancel
        /// through AcceptButton and CancelButton.
        /// </summary>
        private static int? MostrarSeletorModo()
        {
            using (Form frm = new Form())
            {
                frm.Text = "Painel de Teses e Oportunidades PIS/COFINS";
                frm.Width = 460; frm.Height = 205;
                frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.MaximizeBox = false; frm.MinimizeBox = false;

                RadioButton r1 = new RadioButton { Text = "Comparar SPEDs Originais × Corrigidos (Arquivos TXT em lote)", Left = 20, Top = 22, Width = 410, Checked = true };
                RadioButton r2 = new RadioButton { Text = "Simular Teses no SPED Aberto (Exclusão ICMS, ICMS-ST e DIFAL)", Left = 20, Top = 54, Width = 410 };
                Label l = new Label { Text = "Gera demonstrativo executivo com economia de PIS, COFINS e créditos.", Left = 20, Top = 90, Width = 410, ForeColor = System.Drawing.Color.DimGray, Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 8f) };
                Button btnOk = new Button { Text = "Continuar", Left = 246, Top = 124, Width = 90, DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = "Cancelar", Left = 342, Top = 124, Width = 85, DialogResult = DialogResult.Cancel };

                frm.Controls.AddRange(new Control[] { r1, r2, l, btnOk, btnCancel });
                frm.AcceptButton = btnOk; frm.CancelButton = btnCancel;

                // The two radio buttons share one container, so only one can be checked. r1 starts
                // checked, so OK always yields 1 or 2.
                return frm.ShowDialog() == DialogResult.OK ? (r1.Checked ? 1 : 2) : null;
            }
        }

        /// <summary>
        /// The user must pick at least one file in each dialog. An empty or cancelled selection in
        /// either one silently aborts the whole comparison.
        /// </summary>
        private static void ExecutarComparativoTxts()
        {
            string[] caminhosOriginais = Dialogos.SelecionarArquivos("Selecione os arquivos SPED Contribuições ORIGINAIS", "Arquivos TXT (*.txt)|*.txt");
            if (caminhosOriginais == null || caminhosOriginais.Length == 0) return;

            string[] caminhosCorrigidos = Dialogos.SelecionarArquivos("Selecione os arquivos SPED Contribuições CORRIGIDOS", "Arquivos TXT (*.txt)|*.txt");
            if (caminhosCorrigidos == null || caminhosCorrigidos.Length == 0) return;

            var origMap = LerLoteTxts(caminhosOriginais);
            var corrMap = LerLoteTxts(caminhosCorrigidos);

            // The key set is the union of both batches, so a period present on only one side still
            // gets a row. Its missing side counts as zero, e.g. only an original with PIS 100
            // gives an economy of 100. Ordinal-free OrderBy sorts by "CNPJ|period" text.
            var chaves = origMap.Keys.Union(corrMap.Keys).OrderBy(k => k).ToList();
            if (chaves.Count == 0)
            {
                MessageBox.Show("Nenhum registro válido de SPED Contribuições encontrado nos arquivos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<object[]> linhas = new List<object[]>();
            decimal sumPisOrig = 0, sumPisCorr = 0, sumCofOrig = 0, sumCofCorr = 0, sumCreditoOrig = 0, sumCreditoCorr = 0;

            foreach (var ch in chaves)
            {
                origMap.TryGetValue(ch, out var orig);
                corrMap.TryGetValue(ch, out var corr);

                // Identifying text comes from the original when it exists, otherwise from the
                // corrected file.
                string cnpj = orig?.Cnpj ?? corr?.Cnpj ?? "";
                string razao = orig?.Razao ?? corr?.Razao ?? "";
                string periodo = orig?.Periodo ?? corr?.Periodo ?? "";

                decimal pisOrig = orig?.PisAPagar ?? 0;
                decimal pisCorr = corr?.PisAPagar ?? 0;
                // Economy is original minus corrected, so it is positive when the corrected file
                // pays less, e.g. 100 − 60 = 40.
                decimal econPis = pisOrig - pisCorr;

                decimal cofOrig = orig?.CofinsAPagar ?? 0;
                decimal cofCorr = corr?.CofinsAPagar ?? 0;
                decimal econCof = cofOrig - cofCorr;

                decimal creditoOrig = (orig?.CreditoPis ?? 0) + (orig?.CreditoCofins ?? 0);
                decimal creditoCorr = (corr?.CreditoPis ?? 0) + (corr?.CreditoCofins ?? 0);
                // Credits run the other way: corrected minus original, so a larger corrected
                // credit is a positive gain.
                decimal ganhoCreditos = creditoCorr - creditoOrig;

                // The total economy covers only the PIS and COFINS payable differences. The credit
                // gain is reported but is not added to it.
                decimal totalEcon = econPis + econCof;

                sumPisOrig += pisOrig; sumPisCorr += pisCorr;
                sumCofOrig += cofOrig; sumCofCorr += cofCorr;
                sumCreditoOrig += creditoOrig; sumCreditoCorr += creditoCorr;

                linhas.Add(new object[] {
                    cnpj, razao, periodo,
                    pisOrig, pisCorr, econPis,
                    cofOrig, cofCorr, econCof,
                    creditoOrig, creditoCorr, ganhoCreditos,
                    totalEcon
                });
            }

            // The totals row repeats the per-row formulas on the summed columns, so it equals the
            // sum of the row values above it.
            linhas.Add(new object[] {
                "TOTAL", "", "",
                sumPisOrig, sumPisCorr, sumPisOrig - sumPisCorr,
                sumCofOrig, sumCofCorr, sumCofOrig - sumCofCorr,
                sumCreditoOrig, sumCreditoCorr, sumCreditoCorr - sumCreditoOrig,
                (sumPisOrig - sumPisCorr) + (sumCofOrig - sumCofCorr)
            });

            string[] headers = {
                "CNPJ", "Razão Social", "Período",
                "PIS Original", "PIS Corrigido", "Economia PIS",
                "COFINS Original", "COFINS Corrigido", "Economia COFINS",
                "Créditos Originais", "Créditos Corrigidos", "Ganho Créditos",
                "Economia Total (PIS+COFINS)"
            };

            // Writes into the active workbook if there is one, otherwise into a newly added
            // workbook.
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            // The currency list 4 to 13 matches the ten numeric headers when counted from 1, since
            // "PIS Original" is the fourth header.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(
                wb,
                "Comparativo_Original_Corrigido",
                "LORLENIA - COMPARATIVO ORIGINAL × CORRIGIDO (PIS / COFINS)",
                $"{chaves.Count} competência(s) comparada(s) | Registros M100, M200, M500 e M600",
                headers,
                linhas,
                colunasMoeda: new[] { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 },
                ultimaLinhaEhTotal: true);

            MessageBox.Show("Relatório 'Comparativo_Original_Corrigido' gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Parses each file into one ResumoPeriodoTxt and indexes it by Cnpj|Periodo. If two files
        /// share a key, the later file in the array replaces the earlier one. They are not merged.
        /// </summary>
        private static Dictionary<string, ResumoPeriodoTxt> LerLoteTxts(string[] caminhos)
        {
            // Code page 1252 is not available on .NET Core/5+ without registering this provider.
            // Registering it again on later calls is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var mapa = new Dictionary<string, ResumoPeriodoTxt>();

            foreach (var caminho in caminhos)
            {
                var dados = new ResumoPeriodoTxt();
                foreach (var linha in File.ReadLines(caminho, Encoding.GetEncoding(1252)))
                {
                    // Only pipe-delimited lines count. Because each line starts with "|", parts[0]
                    // is empty and the register type sits in parts[1].
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("|")) continue;
                    var parts = linha.Split('|');
                    if (parts.Length < 3) continue;

                    string tipo = parts[1];

                    // The length guards make short or truncated lines skip quietly rather than
                    // throw an index error.
                    if (tipo == "0000" && parts.Length > 9)
                    {
                        string dINI = parts[6].Trim();
                        // An 8-character start date laid out as DDMMYYYY becomes "MM/YYYY". Any
                        // other length is kept as is.
                        dados.Periodo = dINI.Length == 8 ? dINI.Substring(2, 2) + "/" + dINI.Substring(4, 4) : dINI;
                        dados.Razao = parts[8].Trim();
                        dados.Cnpj = parts[9].Trim();
                    }
                    else if (tipo == "M200" && parts.Length > 13)
                    {
                        // Amounts are added, not assigned, so several M200/M600/M100/M500 lines in
                        // one file accumulate into the same period.
                        dados.PisAPagar += ParseDecBR(parts[13]);
                    }
                    else if (tipo == "M600" && parts.Length > 13)
                    {
                        dados.CofinsAPagar += ParseDecBR(parts[13]);
                    }
                    else if (tipo == "M100" && parts.Length > 8)
                    {
                        dados.CreditoPis += ParseDecBR(parts[8]);
                    }
                    else if (tipo == "M500" && parts.Length > 8)
                    {
                        dados.CreditoCofins += ParseDecBR(parts[8]);
                    }
                }

                // A file with neither a CNPJ nor a period yields no entry and simply drops out of
                // the comparison.
                if (!string.IsNullOrEmpty(dados.Cnpj) || !string.IsNullOrEmpty(dados.Periodo))
                {
                    mapa[dados.Chave] = dados;
                }
            }
            return mapa;
        }

        /// <summary>
        /// One per file. Chave is recomputed on each read, so it reflects the last 0000 line
        /// parsed.
        /// </summary>
        private class ResumoPeriodoTxt
        {
            public string Cnpj { get; set; } = "";
            public string Razao { get; set; } = "";
            public string Periodo { get; set; } = "";
            public string Chave => Cnpj + "|" + Periodo;
            public decimal PisAPagar { get; set; }
            public decimal CofinsAPagar { get; set; }
            public decimal CreditoPis { get; set; }
            public decimal CreditoCofins { get; set; }
        }

        /// <summary>
        /// Needs an open workbook with a Reg_C100 sheet. Reg_0110 and Reg_C101 are optional and
        /// only change the rates or add the DIFAL base.
        /// </summary>
        private static void ExecutarSimuladorTesesAberto()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook;
            if (wb == null) { MessageBox.Show("Nenhuma pasta de trabalho aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            dynamic wsC = FindSheet(wb, "Reg_C100");
            if (wsC == null) { MessageBox.Show("A aba 'Reg_C100' não foi encontrada. Importe o SPED primeiro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // Defaults are the non-cumulative rates. They are replaced only when Reg_0110 is read
            // successfully and says otherwise.
            decimal aliqPis = 1.65m / 100m;
            decimal aliqCof = 7.60m / 100m;
            string regime = "Não Cumulativo (1,65% / 7,60%)";

            dynamic ws0 = FindSheet(wb, "Reg_0110");
            if (ws0 != null)
            {
                try
                {
                    // The row of the SpecialCells(11) result is taken as the last used row. Its
                    // column is used the same way below.
                    int row0 = ws0.Cells.SpecialCells(11).Row;
                    if (row0 >= 2)
                    {
                        string cod = ws0.Cells[2, 5].Value?.ToString()?.Trim() ?? "";
                        // Only the first data row, column 5, is checked. A value of "2" switches
                        // to the cumulative rates, and any read error in this block leaves the
                        // defaults in place.
                        if (cod == "2")
                        {
                            aliqPis = 0.65m / 100m;
                            aliqCof = 3.00m / 100m;
                            regime = "Cumulativo (0,65% / 3,00%)";
                        }
                    }
                }
                catch { }
            }

            int lastC100Row = wsC.Cells.SpecialCells(11).Row;
            int lastC101Col = wsC.Cells.SpecialCells(11).Column;

            // Column 27 is read below, so a sheet narrower than that, or with no data row, stops
            // here.
            if (lastC100Row < 2 || lastC101Col < 27) { MessageBox.Show("A aba 'Reg_C100' não possui dados suficientes.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Range.Value returns a 1-based 2D array, which is why the loop starts at row 2 to
            // skip the header and indexes columns directly.
            object[,] vals = wsC.Range[wsC.Cells[1, 1], wsC.Cells[lastC100Row, lastC101Col]].Value;

            decimal totICMS = 0, totST = 0; int notasSaida = 0;
            for (int i = 2; i <= lastC100Row; i++)
            {
                string indOper = vals[i, 5]?.ToString()?.Trim() ?? "";
                string codSit = vals[i, 9]?.ToString()?.Trim() ?? "";
                // Rows count only when column 5 is "1" and column 9 is not one of 02–05. The
                // counted rows feed the "notas de saída" figure shown for every thesis.
                if (indOper == "1" && codSit != "02" && codSit != "03" && codSit != "04" && codSit != "05")
                {
                    notasSaida++;
                    // Excel hands back numbers. Converting with pt-BR gives e.g. 1234.5 →
                    // "1234,5", which ParseDecBR reads back with the same culture.
                    totICMS += ParseDecBR(Convert.ToString(vals[i, 25], new CultureInfo("pt-BR")));
                    totST += ParseDecBR(Convert.ToString(vals[i, 27], new CultureInfo("pt-BR")));
                }
            }

            // DIFAL adds columns 5 and 6 of every Reg_C101 data row, with no operation filter. A
            // missing sheet or any error leaves it at zero.
            decimal totDIFAL = 0;
            dynamic wsD = FindSheet(wb, "Reg_C101");
            if (wsD != null)
            {
                try
                {
                    int lastD = wsD.Cells.SpecialCells(11).Row;
                    int lastC = wsD.Cells.SpecialCells(11).Column;
                    if (lastD >= 2 && lastC >= 7)
                    {
                        object[,] vD = wsD.Range[wsD.Cells[1, 1], wsD.Cells[lastD, lastC]].Value;
                        for (int i = 2; i <= lastD; i++)
                        {
                            totDIFAL += ParseDecBR(Convert.ToString(vD[i, 5], new CultureInfo("pt-BR")));
                            totDIFAL += ParseDecBR(Convert.ToString(vD[i, 6], new CultureInfo("pt-BR")));
                        }
                    }
                }
                catch { }
            }

            // Each base is multiplied by the rate and rounded to cents with Math.Round's default
            // banker's rounding. For example, a base of 1000 at 1.65% gives 16.50.
            decimal pisIcms = Math.Round(totICMS * aliqPis, 2), cofIcms = Math.Round(totICMS * aliqCof, 2);
            decimal pisST = Math.Round(totST * aliqPis, 2), cofST = Math.Round(totST * aliqCof, 2);
            decimal pisDifal = Math.Round(totDIFAL * aliqPis, 2), cofDifal = Math.Round(totDIFAL * aliqCof, 2);

            List<object[]> linhas = new List<object[]>();
            linhas.Add(new object[] { "Exclusão do ICMS Normal (Tema 69 STF)", regime, notasSaida, totICMS, pisIcms, cofIcms, pisIcms + cofIcms });
            linhas.Add(new object[] { "Exclusão do ICMS-ST (Tema 1125 STJ)", regime, notasSaida, totST, pisST, cofST, pisST + cofST });
            linhas.Add(new object[] { "Exclusão do DIFAL (Reg_C101)", regime, notasSaida, totDIFAL, pisDifal, cofDifal, pisDifal + cofDifal });
            // The totals row sums the three thesis rows. Its count column repeats notasSaida
            // rather than tripling it.
            linhas.Add(new object[] { "TOTAL POTENCIAL DAS TESES", "", notasSaida, totICMS + totST + totDIFAL, pisIcms + pisST + pisDifal, cofIcms + cofST + cofDifal, pisIcms + cofIcms + pisST + cofST + pisDifal + cofDifal });

            string[] headers = { "Tese Tributária", "Regime Detectado", "Notas Saída Analisadas", "Base Excluída (R$)", "Economia PIS (R$)", "Economia COFINS (R$)", "Economia Total (R$)" };

            // Column 3, the note count, is formatted as an integer. Columns 4 to 7 are formatted
            // as currency.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "Painel_Teses_PIS_COFINS",
                "LORLENIA - PAINEL DE TESES TRIBUTÁRIAS (PIS / COFINS)",
                $"Regime detectado: {regime} | {notasSaida:N0} notas de saída analisadas",
                headers, linhas, colunasMoeda: new[] { 4, 5, 6, 7 }, colunasInteiro: new[] { 3 }, ultimaLinhaEhTotal: true);

            MessageBox.Show("Relatório 'Painel_Teses_PIS_COFINS' gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes headers plus rows into a fresh sheet named nomeAba, replacing any sheet with that
        /// name. It styles the first row as a header and the last row as a total.
        /// </summary>
        private static void EscreverAba(string nomeAba, string[] headers, List<object[]> linhas, int primeiraColunaMoeda)
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            // Screen updating is turned off for speed and restored in the finally block, even if
            // writing fails.
            bool updatingBefore = app.ScreenUpdating;
            app.ScreenUpdating = false;
            try
            {
                dynamic wsTarget = FindSheet(wb, nomeAba);
                // Alerts are turned off only around Delete, so Excel does not ask for confirmation
                // before the old sheet is removed.
                if (wsTarget != null) { app.DisplayAlerts = false; wsTarget.Delete(); app.DisplayAlerts = true; }

                dynamic ws = wb.Worksheets.Add();
                ws.Name = nomeAba;

                // Otimização de performance: escreve todos os dados de uma vez usando matriz 2D
                object[,] data = new object[linhas.Count + 1, headers.Length];
                // The array is 0-based with row 0 for headers. Excel accepts it for the range
                // assignment, and each row in linhas must have at least headers.Length items.
                for (int c = 0; c < headers.Length; c++) data[0, c] = headers[c];

                for (int r = 0; r < linhas.Count; r++)
                {
                    for (int c = 0; c < headers.Length; c++)
                    {
                        data[r + 1, c] = linhas[r][c];
                    }
                }

                dynamic range = ws.Range[ws.Cells[1, 1], ws.Cells[linhas.Count + 1, headers.Length]];
                range.Value = data;

                dynamic topRow = ws.Range[ws.Cells[1, 1], ws.Cells[1, headers.Length]];
                topRow.Font.Bold = true;
                topRow.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(31, 78, 120));
                topRow.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                // The last data row always receives total styling, so callers are expected to put
                // a totals row last.
                dynamic lastRow = ws.Range[ws.Cells[linhas.Count + 1, 1], ws.Cells[linhas.Count + 1, headers.Length]];
                lastRow.Font.Bold = true;
                lastRow.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(230, 238, 248));

                // Formatting starts one column after primeiraColunaMoeda, e.g. a value of 3
                // formats column 4 through the last column.
                dynamic moedaRange = ws.Range[ws.Cells[2, primeiraColunaMoeda + 1], ws.Cells[linhas.Count + 1, headers.Length]];
                moedaRange.NumberFormat = "#,##0.00";

                ws.Columns.AutoFit();
                (ws as dynamic).Activate();

                MessageBox.Show("Relatório '" + nomeAba + "' gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { app.ScreenUpdating = updatingBefore; }
        }

        /// <summary>
        /// Compares each sheet name with == on strings, so the match is exact and case-sensitive.
        /// Returns null when there is no match.
        /// </summary>
        private static dynamic FindSheet(dynamic workbook, string name)
        {
            foreach (dynamic ws in workbook.Worksheets) { if (ws.Name == name) return ws; }
            return null;
        }

        /// <summary>
        /// Blank text and text that fails both parses give 0 instead of an error. pt-BR is tried
        /// first, so "1.234,56" becomes 1234.56.
        /// </summary>
        private static decimal ParseDecBR(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            if (decimal.TryParse(s.Trim(), NumberStyles.Any, new CultureInfo("pt-BR"), out decimal vBr)) return vBr;
            if (decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vInv)) return vInv;
            return 0m;
        }
    }
}
