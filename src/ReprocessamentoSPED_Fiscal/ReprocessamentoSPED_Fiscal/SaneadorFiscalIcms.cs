/*
 * Recalculates per-document summary rows from item rows in the active Excel workbook. Item rows
 * are read from Reg_C170 and grouped into summary rows that replace the matching entries in
 * Reg_C190, and the group totals are then written into the matching Reg_C100 rows. Each sheet's
 * used range is read as a 1-based Value2 array, and a header-to-column map is built from its first
 * row. All field access goes through that map, so column order in the sheets does not matter.
 * Reg_C190 is rewritten before Reg_C100, and the Reg_C100 totals come from the newly built groups
 * rather than from the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;
using System.Threading.Tasks;
using LorleNia.Licenciamento;
using LorleNia.Utils;
using Microsoft.Data.Sqlite;
using Label = System.Windows.Forms.Label;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Text.Json;
using System.Management;
using System.Net.Http;
using Microsoft.Data;
using Button = System.Windows.Forms.Button;
using ComboBox = System.Windows.Forms.ComboBox;
using MessageBox = System.Windows.Forms.MessageBox;
using DataTable = System.Data.DataTable;

namespace LorleNia.ReprocessamentoSPED_Fiscal
{
    public static class SaneadorFiscalIcms
    {
        /// <summary>
        /// Public entry point: the recalculation runs only when the license check allows it, and
        /// otherwise returns silently.
        /// </summary>
        public static async Task ExecutarRecalculoAsync()
        {
            if (!LicenseManager.PodeExecutar()) return;
            await ExecutarRecalculoAsyncLicenciado();
        }

        internal static async Task ExecutarRecalculoAsyncLicenciado()
        {
            // Excel is driven late-bound through dynamic COM calls, so member names here are only
            // checked at run time.
            dynamic excelApp = ExcelDnaUtil.Application;

            dynamic activeWb = excelApp.ActiveWorkbook;
            if (activeWb == null)
            {
                MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These settings are captured before the try block so the finally block can restore
            // them whatever path the method exits by.
            bool originalScreenUpdating = excelApp.ScreenUpdating;
            dynamic originalCalculation = excelApp.Calculation;

            try
            {
                excelApp.ScreenUpdating = false;
                // Manual calculation stops Excel recalculating while the large ranges below are
                // cleared and rewritten.
                excelApp.Calculation = -4135; // xlCalculationManual
                excelApp.StatusBar = "Lendo dados das abas C100, C170 e C190...";
                Logger.LogInfo("Iniciando recálculo do C190 e C100 via C170.");

                dynamic wsC100 = null;
                dynamic wsC170 = null;
                dynamic wsC190 = null;

                // Sheet names are compared exactly, so a sheet named with different case is not
                // found.
                foreach (dynamic ws in activeWb.Worksheets)
                {
                    if (ws.Name == "Reg_C100") wsC100 = ws;
                    if (ws.Name == "Reg_C170") wsC170 = ws;
                    if (ws.Name == "Reg_C190") wsC190 = ws;
                }

                if (wsC100 == null || wsC170 == null || wsC190 == null)
                {
                    MessageBox.Show("As abas Reg_C100, Reg_C170 e Reg_C190 devem existir.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                object[,] dadosC170 = ObterDadosAba(wsC170);
                // ObterDadosAba already returns null below two used rows, so reaching past this
                // check means a header row plus at least one data row.
                if (dadosC170 == null || dadosC170.GetLength(0) < 2)
                {
                    MessageBox.Show("A aba Reg_C170 não possui dados para recalcular.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                excelApp.StatusBar = "Processando regras de negócio e agrupamento (C190)...";

                List<ModeloC170> c170s = new List<ModeloC170>();
                HashSet<string> chavesC190 = new HashSet<string>();

                int lin170 = dadosC170.GetLength(0);
                int col170 = dadosC170.GetLength(1);
                // Header names are matched case-insensitively, which is why "ID_Pai" here also
                // finds a column headed "ID_PAI".
                var map170 = ObterMapaColunas(dadosC170);

                for (int i = 2; i <= lin170; i++)
                {
                    string idSped = GetStr(dadosC170, i, map170, "ID_SPED");
                    string idPai = GetStr(dadosC170, i, map170, "ID_Pai");
                    // Rows with both identifiers blank are skipped. A row with only one identifier
                    // is still kept, and its key becomes, for example, "10|".
                    if (string.IsNullOrEmpty(idSped) && string.IsNullOrEmpty(idPai)) continue;

                    // The parent key joins sheet id and parent id, for example "10|5". Every
                    // document that has at least one item row gets a key here, and those documents
                    // have their summary rows fully replaced below.
                    string chavePai = idSped + "|" + idPai;
                    chavesC190.Add(chavePai);

                    // Missing columns read as "" or 0, VL_ITEM feeds the operation value, and the
                    // reduction value is always 0.
                    c170s.Add(new ModeloC170
                    {
                        IdSped = idSped,
                        IdPai = idPai,
                        CstIcms = GetStr(dadosC170, i, map170, "CST_ICMS"),
                        Cfop = GetStr(dadosC170, i, map170, "CFOP"),
                        AliqIcms = GetStr(dadosC170, i, map170, "ALIQ_ICMS"),
                        VlOpr = GetDec(dadosC170, i, map170, "VL_ITEM"),
                        VlBcIcms = GetDec(dadosC170, i, map170, "VL_BC_ICMS"),
                        VlIcms = GetDec(dadosC170, i, map170, "VL_ICMS"),
                        VlBcIcmsSt = GetDec(dadosC170, i, map170, "VL_BC_ICMS_ST"),
                        VlIcmsSt = GetDec(dadosC170, i, map170, "VL_ICMS_ST"),
                        VlRedBc = 0,
                        VlIpi = GetDec(dadosC170, i, map170, "VL_IPI")
                    });
                }

                // Items are grouped by parent plus CST, CFOP and rate, compared as trimmed text,
                // so "18" and "18.00" form separate groups. For example, two items under "10|5"
                // with CST 000, CFOP 5102, rate 18 and item values 100 and 50 give one summary row
                // with VL_OPR 150.
                var grupos = c170s.GroupBy(x => new { x.IdSped, x.IdPai, x.CstIcms, x.Cfop, x.AliqIcms })
                                  .Select(g => new ModeloC190
                                  {
                                      IdSped = g.Key.IdSped,
                                      IdPai = g.Key.IdPai,
                                      CstIcms = g.Key.CstIcms,
                                      Cfop = g.Key.Cfop,
                                      AliqIcms = g.Key.AliqIcms,
                                      VlOpr = g.Sum(x => x.VlOpr),
                                      VlBcIcms = g.Sum(x => x.VlBcIcms),
                                      VlIcms = g.Sum(x => x.VlIcms),
                                      VlBcIcmsSt = g.Sum(x => x.VlBcIcmsSt),
                                      VlIcmsSt = g.Sum(x => x.VlIcmsSt),
                                      VlIpi = g.Sum(x => x.VlIpi)
                                  }).ToList();

                excelApp.StatusBar = "Regravando C190...";

                var dadosC190Ext = ObterDadosAba(wsC190);
                // When the sheet has only a header, the whole used range is read directly. If that
                // read or cast fails, the data stays null.
                if (dadosC190Ext == null) { try { dadosC190Ext = (object[,])wsC190.UsedRange.Value2; } catch { } }
                var mapC190 = ObterMapaColunas(dadosC190Ext);

                List<object[]> c190MantidosRaw = new List<object[]>();
                // With no readable C190 data, the output falls back to 12 columns and an empty
                // header row.
                int colCount190 = dadosC190Ext?.GetLength(1) ?? 12;

                if (dadosC190Ext != null)
                {
                    for (int i = 2; i <= dadosC190Ext.GetLength(0); i++)
                    {
                        string idSped = GetStr(dadosC190Ext, i, mapC190, "ID_SPED");
                        string idPai = GetStr(dadosC190Ext, i, mapC190, "ID_Pai");
                        string chavePai = idSped + "|" + idPai;

                        // Existing summary rows are kept only for documents that had no item rows.
                        // Every other document's old rows are dropped and replaced by the new
                        // groups.
                        if (!chavesC190.Contains(chavePai))
                        {
                            object[] row = new object[colCount190];
                            for (int c = 1; c <= colCount190; c++) row[c - 1] = dadosC190Ext[i, c];
                            c190MantidosRaw.Add(row);
                        }
                    }
                }

                int totalC190Rows = c190MantidosRaw.Count + grupos.Count;
                // The output array is 0-based, unlike the 1-based Value2 arrays. Row 0 is the
                // header, then the kept rows, then the generated rows, hence the +1.
                object[,] finalC190 = new object[totalC190Rows + 1, colCount190];

                for (int c = 1; c <= colCount190; c++)
                    finalC190[0, c - 1] = dadosC190Ext != null && dadosC190Ext.GetLength(0) >= 1 ? dadosC190Ext[1, c] : "";

                int k = 1;
                foreach (object[] rowRaw in c190MantidosRaw)
                {
                    for (int c = 0; c < colCount190; c++) finalC190[k, c] = rowRaw[c];
                    k++;
                }

                foreach (var g in grupos)
                {
                    // Each generated row is blanked first, so any column not set below is written
                    // as empty text rather than null.
                    for (int c = 0; c < colCount190; c++) finalC190[k, c] = "";

                    // The map holds 1-based columns, hence the -1 into the 0-based output. A field
                    // whose header is missing from C190 is silently not written.
                    if (mapC190.ContainsKey("ID_SPED")) finalC190[k, mapC190["ID_SPED"] - 1] = g.IdSped;
                    if (mapC190.ContainsKey("ID_PAI")) finalC190[k, mapC190["ID_PAI"] - 1] = g.IdPai;
                    if (mapC190.ContainsKey("REG")) finalC190[k, mapC190["REG"] - 1] = "C190";
                    if (mapC190.ContainsKey("CST_ICMS")) finalC190[k, mapC190["CST_ICMS"] - 1] = g.CstIcms;
                    if (mapC190.ContainsKey("CFOP")) finalC190[k, mapC190["CFOP"] - 1] = g.Cfop;
                    if (mapC190.ContainsKey("ALIQ_ICMS")) finalC190[k, mapC190["ALIQ_ICMS"] - 1] = g.AliqIcms;
                    if (mapC190.ContainsKey("VL_OPR")) finalC190[k, mapC190["VL_OPR"] - 1] = g.VlOpr;
                    if (mapC190.ContainsKey("VL_BC_ICMS")) finalC190[k, mapC190["VL_BC_ICMS"] - 1] = g.VlBcIcms;
                    if (mapC190.ContainsKey("VL_ICMS")) finalC190[k, mapC190["VL_ICMS"] - 1] = g.VlIcms;
                    if (mapC190.ContainsKey("VL_BC_ICMS_ST")) finalC190[k, mapC190["VL_BC_ICMS_ST"] - 1] = g.VlBcIcmsSt;
                    if (mapC190.ContainsKey("VL_ICMS_ST")) finalC190[k, mapC190["VL_ICMS_ST"] - 1] = g.VlIcmsSt;
                    if (mapC190.ContainsKey("VL_IPI")) finalC190[k, mapC190["VL_IPI"] - 1] = g.VlIpi;

                    k++;
                }

                // The old content is cleared before the write because the new block can have fewer
                // rows than before, and leftover rows would otherwise remain below it.
                wsC190.UsedRange.ClearContents();
                var targetRangeC190 = wsC190.Range[wsC190.Cells[1, 1], wsC190.Cells[totalC190Rows + 1, colCount190]];
                // The text number format is applied to the whole target block, including the
                // header, the kept rows and the numeric sums, before the values are assigned.
                targetRangeC190.NumberFormat = "@";
                targetRangeC190.Value2 = finalC190;

                excelApp.StatusBar = "Atualizando totais no C100...";

                // If Reg_C100 has no data rows, this returns null and the totals step is skipped,
                // but C190 has already been rewritten.
                var dadosC100 = ObterDadosAba(wsC100);
                var mapC100 = ObterMapaColunas(dadosC100);

                if (dadosC100 != null)
                {
                    // The summary groups are regrouped per parent key, so each document's totals
                    // are the sums over all its CST/CFOP/rate groups.
                    var groupsC100 = grupos.GroupBy(x => x.IdSped + "|" + x.IdPai)
                        .ToDictionary(g => g.Key,
                                      g => new
                                      {
                                          VlMerc = g.Sum(x => x.VlOpr),
                                          VlBc = g.Sum(x => x.VlBcIcms),
                                          VlIcms = g.Sum(x => x.VlIcms),
                                          VlBcSt = g.Sum(x => x.VlBcIcmsSt),
                                          VlIcmsSt = g.Sum(x => x.VlIcmsSt),
                                          VlIpi = g.Sum(x => x.VlIpi)
                                      });

                    for (int i = 2; i <= dadosC100.GetLength(0); i++)
                    {
                        string idSpedE = GetStr(dadosC100, i, mapC100, "ID_SPED");
                        string idRegE = GetStr(dadosC100, i, mapC100, "ID_Registro");
                        // A document row is found by its sheet id plus ID_Registro, which must
                        // equal the ID_Pai used by its item rows.
                        string chave = idSpedE + "|" + idRegE;

                        // Documents without item rows keep their existing totals unchanged.
                        if (chavesC190.Contains(chave) && groupsC100.ContainsKey(chave))
                        {
                            var vals = groupsC100[chave];

                            // Here the array is the 1-based Value2 array, so the mapped column is
                            // used directly with no -1.
                            if (mapC100.ContainsKey("VL_MERC")) dadosC100[i, mapC100["VL_MERC"]] = vals.VlMerc;
                            // The document total is merchandise plus ST plus IPI. For example, 150
                            // + 10 + 5 gives 165.
                            if (mapC100.ContainsKey("VL_DOC")) dadosC100[i, mapC100["VL_DOC"]] = vals.VlMerc + vals.VlIcmsSt + vals.VlIpi;
                            if (mapC100.ContainsKey("VL_BC_ICMS")) dadosC100[i, mapC100["VL_BC_ICMS"]] = vals.VlBc;
                            if (mapC100.ContainsKey("VL_ICMS")) dadosC100[i, mapC100["VL_ICMS"]] = vals.VlIcms;
                            if (mapC100.ContainsKey("VL_BC_ICMS_ST")) dadosC100[i, mapC100["VL_BC_ICMS_ST"]] = vals.VlBcSt;
                            if (mapC100.ContainsKey("VL_ICMS_ST")) dadosC100[i, mapC100["VL_ICMS_ST"]] = vals.VlIcmsSt;
                            if (mapC100.ContainsKey("VL_IPI")) dadosC100[i, mapC100["VL_IPI"]] = vals.VlIpi;
                        }
                    }

                    // The whole sheet is written back from the array read earlier, so any formula
                    // cells in that range come back as their last values.
                    wsC100.UsedRange.ClearContents();
                    var finalRangeC100 = wsC100.Range[wsC100.Cells[1, 1], wsC100.Cells[dadosC100.GetLength(0), dadosC100.GetLength(1)]];
                    finalRangeC100.Value2 = dadosC100;
                }

                MessageBox.Show("Recálculo do C190 e atualização do C100 concluídos com sucesso!", "Saneador Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Because the sheets are written in sequence, an error after the C190 write leaves
                // C190 already rewritten and C100 unchanged.
                Logger.LogError(ex, "Erro no SaneadorFiscalIcms.");
                MessageBox.Show("Ocorreu um erro ao recalcular. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Setting the status bar to false hands the status bar back to Excel.
                excelApp.StatusBar = false;
                excelApp.ScreenUpdating = originalScreenUpdating;
                excelApp.Calculation = originalCalculation;
            }
        }

        /// <summary>
        /// Returns null when the used range has fewer than two rows or when any COM call throws.
        /// Indexes in the returned array are relative to the used range's top-left cell.
        /// </summary>
        private static object[,] ObterDadosAba(dynamic ws)
        {
            try
            {
                var used = ws.UsedRange;
                if (used.Rows.Count < 2) return null;
                return used.Value2;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a map from trimmed header name to 1-based column. Blank headers are skipped, and
        /// for duplicate names the leftmost column wins. A null array gives an empty map, so every
        /// lookup then misses.
        /// </summary>
        private static Dictionary<string, int> ObterMapaColunas(object[,] dados)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (dados == null) return map;
            int cols = dados.GetLength(1);
            for (int c = 1; c <= cols; c++)
            {
                string val = dados[1, c]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val) && !map.ContainsKey(val)) map[val] = c;
            }
            return map;
        }

        /// <summary>
        /// Returns "" when the column is not mapped or the cell is empty, so callers never get
        /// null. Numeric cells are turned into text by ToString in the current culture.
        /// </summary>
        private static string GetStr(object[,] matriz, int row, Dictionary<string, int> map, string colName)
        {
            if (map.ContainsKey(colName))
            {
                int c = map[colName];
                return matriz[row, c]?.ToString()?.Trim() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Parses with the current culture, matching the culture GetStr used to format numeric
        /// cells. Under pt-BR, "12,50" gives 12.50. Blank or unparsable text counts as 0, so bad
        /// cells drop out of the sums rather than failing.
        /// </summary>
        private static decimal GetDec(object[,] matriz, int row, Dictionary<string, int> map, string colName)
        {
            string val = GetStr(matriz, row, map, colName);
            if (string.IsNullOrEmpty(val)) return 0;
            if (decimal.TryParse(val, out decimal d)) return d;
            return 0;
        }
    }
}
