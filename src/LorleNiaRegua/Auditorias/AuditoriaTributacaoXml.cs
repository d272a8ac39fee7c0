/*
 * Reads tax rules from a workbook through Excel automation and attaches PIS/COFINS data to them.
 * The first sheet supplies the main rule rows. The third sheet maps CFOP codes to PIS/COFINS
 * values. The second sheet supplies rules that carry PIS/COFINS and are matched by product code or
 * NCM. Once all three sheets are read, each main rule takes PIS/COFINS from the CFOP map if it
 * can, and otherwise from the first matching second-sheet rule. The workbook is opened read-only
 * and closed without saving, whether or not reading succeeds.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Auditorias
{
    public static partial class AuditoriaTributacaoXml
    {
        /// <summary>
        /// Returns the sheet-1 rules with PIS/COFINS filled in where a match exists. A missing
        /// sheet or a sheet without data rows adds nothing, so a workbook with only one sheet
        /// yields rules whose PIS/COFINS fields are left unset.
        /// </summary>
        private static List<AuditoriaTributacao.RegraTributaria> LerRegras(dynamic excelApp, string path)
        {
            var regrasLidas = new List<AuditoriaTributacao.RegraTributaria>();
            // Declared outside the try so the finally block can close it; it stays null if Open
            // throws, and then nothing is closed.
            dynamic wbHistorico = null;
            try
            {
                // ReadOnly prevents edits to the history file; any changes made while reading are
                // discarded by Close(false) below.
                wbHistorico = excelApp.Workbooks.Open(path, ReadOnly: true); 
                
                // Sheet indexes in Excel automation are 1-based, so Sheets[1] is the first sheet.
                if (wbHistorico.Sheets.Count >= 1)
                {
                    dynamic wsNFe = wbHistorico.Sheets[1];
                    // UsedRange may not start at row 1, so its row count is offset by its first
                    // row to get the absolute last row. For example, a used range beginning at row
                    // 3 with 10 rows ends at row 12.
                    int lastRow = wsNFe.UsedRange.Rows.Count + wsNFe.UsedRange.Row - 1;
                    int lastCol = wsNFe.UsedRange.Columns.Count + wsNFe.UsedRange.Column - 1;
                    // Row 1 is treated as a header, so at least one data row (row 2 or later) is
                    // needed before reading.
                    if (lastRow >= 2)
                    {
                        // Reading from A1 rather than from UsedRange keeps the array indexes equal
                        // to sheet row and column numbers, so arrNFe[i, 9] is column 9 of sheet
                        // row i. Everything is read in one call instead of cell by cell.
                        object[,] arrNFe = wsNFe.Range[wsNFe.Cells[1, 1], wsNFe.Cells[lastRow, lastCol]].Value;
                        
                        // Starts at 2 to skip the header row.
                        for (int i = 2; i <= lastRow; i++)
                        {
                            // Each GetLength(1) check gives "" for a column beyond the used range,
                            // so a sheet whose data ends at column 9 leaves CFOP_Padrao and every
                            // later field empty instead of indexing past the array. Null cells
                            // also become "", and values are trimmed.
                            string ncm = arrNFe.GetLength(1) < 1 ? "" : (arrNFe[i, 1]?.ToString()?.Trim() ?? "");
                            string cest = arrNFe.GetLength(1) < 2 ? "" : (arrNFe[i, 2]?.ToString()?.Trim() ?? "");
                            string codProd = arrNFe.GetLength(1) < 3 ? "" : (arrNFe[i, 3]?.ToString()?.Trim() ?? "");
                            // The CNPJ is reduced to its digits and other characters by removing
                            // ".", "/" and "-", so "12.345.678/0001-90" becomes "12345678000190".
                            string cnpj = arrNFe.GetLength(1) < 6 ? "" : (arrNFe[i, 6]?.ToString()?.Trim()?.Replace(".","").Replace("/","").Replace("-","") ?? "");
                            string operacao = arrNFe.GetLength(1) < 7 ? "" : (arrNFe[i, 7]?.ToString()?.Trim() ?? "");
                            string uf = arrNFe.GetLength(1) < 8 ? "" : (arrNFe[i, 8]?.ToString()?.Trim() ?? "");
                            string cfop = arrNFe.GetLength(1) < 9 ? "" : (arrNFe[i, 9]?.ToString()?.Trim() ?? "");
                            string cfopPadrao = arrNFe.GetLength(1) < 10 ? "" : (arrNFe[i, 10]?.ToString()?.Trim() ?? "");
                            string cst = arrNFe.GetLength(1) < 11 ? "" : (arrNFe[i, 11]?.ToString()?.Trim() ?? "");
                            string aliqIcms = arrNFe.GetLength(1) < 12 ? "" : (arrNFe[i, 12]?.ToString()?.Trim() ?? "");
                            string aliqSt = arrNFe.GetLength(1) < 13 ? "" : (arrNFe[i, 13]?.ToString()?.Trim() ?? "");
                            string red = arrNFe.GetLength(1) < 14 ? "" : (arrNFe[i, 14]?.ToString()?.Trim() ?? "");
                            string cstIpi = arrNFe.GetLength(1) < 15 ? "" : (arrNFe[i, 15]?.ToString()?.Trim() ?? "");
                            string aliqIpi = arrNFe.GetLength(1) < 16 ? "" : (arrNFe[i, 16]?.ToString()?.Trim() ?? "");
                            string obs = arrNFe.GetLength(1) < 17 ? "" : (arrNFe[i, 17]?.ToString()?.Trim() ?? "");
                            string calcST = arrNFe.GetLength(1) < 18 ? "" : (arrNFe[i, 18]?.ToString()?.Trim() ?? "");
                            string calcAntecipacao = arrNFe.GetLength(1) < 19 ? "" : (arrNFe[i, 19]?.ToString()?.Trim() ?? "");
                            string aliqInternaUI = arrNFe.GetLength(1) < 20 ? "" : (arrNFe[i, 20]?.ToString()?.Trim() ?? "");

                            // A row becomes a rule only if at least one of NCM, product code,
                            // CNPJ, CFOP or operation is non-empty. Rows that hold only rates or
                            // notes are skipped.
                            if (!string.IsNullOrEmpty(ncm) || !string.IsNullOrEmpty(codProd) || !string.IsNullOrEmpty(cnpj) || !string.IsNullOrEmpty(cfop) || !string.IsNullOrEmpty(operacao))
                            {
                                regrasLidas.Add(new AuditoriaTributacao.RegraTributaria {
                                    NCM = ncm,
                                    CEST = cest,
                                    CodigoProduto = codProd,
                                    CNPJ = cnpj,
                                    Operacao = operacao,
                                    UFDestino = uf,
                                    CFOP = cfop,
                                    CST_ICMS = cst,
                                    Aliquota_ICMS = aliqIcms,
                                    Aliquota_MVA_ST = aliqSt,
                                    Reducao_BC = red,
                                    CFOP_Padrao = cfopPadrao,
                                    CST_IPI = cstIpi,
                                    Aliquota_IPI = aliqIpi,
                                    Observacao = obs,
                                    Calcular_ST = calcST,
                                    Calcular_Antecipacao = calcAntecipacao,
                                    Aliquota_Interna = aliqInternaUI
                                });
                            }
                        }
                    }
                }
                
                // PIS/COFINS Aux
                var cfopPisCofins = new Dictionary<string, (string cstPis, string aliqPis, string cstCof, string aliqCof)>();
                // Sheet 3 fills a CFOP-keyed lookup. A repeated CFOP overwrites the earlier entry,
                // so the last row for a CFOP wins.
                if (wbHistorico.Sheets.Count >= 3)
                {
                    dynamic wsAux = wbHistorico.Sheets[3];
                    int lastRow = wsAux.UsedRange.Rows.Count + wsAux.UsedRange.Row - 1;
                    int lastCol = wsAux.UsedRange.Columns.Count + wsAux.UsedRange.Column - 1;
                    if (lastRow >= 2)
                    {
                        // Columns 2 and 3 of this sheet are not read; PIS comes from columns 4–5
                        // and COFINS from columns 6–7.
                        object[,] arrAux = wsAux.Range[wsAux.Cells[1, 1], wsAux.Cells[lastRow, lastCol]].Value;
                        
                        for (int i = 2; i <= lastRow; i++)
                        {
                            string cfop = arrAux.GetLength(1) < 1 ? "" : (arrAux[i, 1]?.ToString()?.Trim() ?? "");
                            string cstP = arrAux.GetLength(1) < 4 ? "" : (arrAux[i, 4]?.ToString()?.Trim() ?? "");
                            string aliqP = arrAux.GetLength(1) < 5 ? "" : (arrAux[i, 5]?.ToString()?.Trim() ?? "");
                            string cstC = arrAux.GetLength(1) < 6 ? "" : (arrAux[i, 6]?.ToString()?.Trim() ?? "");
                            string aliqC = arrAux.GetLength(1) < 7 ? "" : (arrAux[i, 7]?.ToString()?.Trim() ?? "");

                            // Rows with a blank CFOP are dropped, so the map never has an empty
                            // key. A rule with an empty CFOP therefore always falls through to the
                            // sheet-2 search.
                            if (!string.IsNullOrEmpty(cfop))
                                cfopPisCofins[cfop] = (cstP, aliqP, cstC, aliqC);
                        }
                    }
                }

                // NFe Aux
                var regrasNfeAux = new List<AuditoriaTributacao.RegraTributaria>();
                // Sheet 2 is read after sheet 3, but the order does not matter because merging
                // waits until all sheets are loaded.
                if (wbHistorico.Sheets.Count >= 2)
                {
                    dynamic wsNFeAux = wbHistorico.Sheets[2];
                    int lastRow = wsNFeAux.UsedRange.Rows.Count + wsNFeAux.UsedRange.Row - 1;
                    int lastCol = wsNFeAux.UsedRange.Columns.Count + wsNFeAux.UsedRange.Column - 1;
                    if (lastRow >= 2)
                    {
                        object[,] arrNFeAux = wsNFeAux.Range[wsNFeAux.Cells[1, 1], wsNFeAux.Cells[lastRow, lastCol]].Value;
                        
                        for (int i = 2; i <= lastRow; i++)
                        {
                            string ncm = arrNFeAux.GetLength(1) < 1 ? "" : (arrNFeAux[i, 1]?.ToString()?.Trim() ?? "");
                            string codProd = arrNFeAux.GetLength(1) < 3 ? "" : (arrNFeAux[i, 3]?.ToString()?.Trim() ?? "");
                            string cnpj = arrNFeAux.GetLength(1) < 6 ? "" : (arrNFeAux[i, 6]?.ToString()?.Trim() ?? "");
                            string operacao = arrNFeAux.GetLength(1) < 7 ? "" : (arrNFeAux[i, 7]?.ToString()?.Trim() ?? "");
                            string cfop = arrNFeAux.GetLength(1) < 9 ? "" : (arrNFeAux[i, 9]?.ToString()?.Trim() ?? "");
                            string cstPis = arrNFeAux.GetLength(1) < 10 ? "" : (arrNFeAux[i, 10]?.ToString()?.Trim() ?? "");
                            string aliqPis = arrNFeAux.GetLength(1) < 11 ? "" : (arrNFeAux[i, 11]?.ToString()?.Trim() ?? "");
                            string cstCofins = arrNFeAux.GetLength(1) < 12 ? "" : (arrNFeAux[i, 12]?.ToString()?.Trim() ?? "");
                            string aliqCofins = arrNFeAux.GetLength(1) < 13 ? "" : (arrNFeAux[i, 13]?.ToString()?.Trim() ?? "");

                            // Same keep-row rule as sheet 1. These rules exist only to supply
                            // PIS/COFINS to the main rules and are not returned.
                            if (!string.IsNullOrEmpty(ncm) || !string.IsNullOrEmpty(codProd) || !string.IsNullOrEmpty(cnpj) || !string.IsNullOrEmpty(cfop) || !string.IsNullOrEmpty(operacao))
                            {
                                regrasNfeAux.Add(new AuditoriaTributacao.RegraTributaria {
                                    NCM = ncm,
                                    CodigoProduto = codProd,
                                    CNPJ = cnpj,
                                    Operacao = operacao,
                                    CFOP = cfop,
                                    CST_PIS = cstPis,
                                    Aliquota_PIS = aliqPis,
                                    CST_COFINS = cstCofins,
                                    Aliquota_COFINS = aliqCofins
                                });
                            }
                        }
                    }
                }

                // Merging happens only here, after every sheet is read, and it changes the sheet-1
                // rule objects in place.
                foreach (var regra in regrasLidas)
                {
                    // A CFOP match in the sheet-3 map takes precedence; sheet 2 is consulted only
                    // when the rule's CFOP is not in the map.
                    if (cfopPisCofins.TryGetValue(regra.CFOP, out var auxMatch))
                    {
                        regra.CST_PIS = auxMatch.cstPis;
                        regra.Aliquota_PIS = auxMatch.aliqPis;
                        regra.CST_COFINS = auxMatch.cstCof;
                        regra.Aliquota_COFINS = auxMatch.aliqCof;
                    }
                    else
                    {
                        // Returns the first sheet-2 rule, in sheet order, whose product code or
                        // NCM equals this rule's non-empty value. CNPJ, operation and CFOP are not
                        // compared. For a rule with code 123 and NCM 8471, an earlier row matching
                        // only NCM 8471 wins over a later row matching both.
                        var nfeMatch = regrasNfeAux.FirstOrDefault(r => 
                            (!string.IsNullOrEmpty(regra.CodigoProduto) && r.CodigoProduto == regra.CodigoProduto) || 
                            (!string.IsNullOrEmpty(regra.NCM) && r.NCM == regra.NCM)
                        );
                        // When nothing matches, the PIS/COFINS fields keep whatever the
                        // RegraTributaria initializer left them as.
                        if (nfeMatch != null)
                        {
                            regra.CST_PIS = nfeMatch.CST_PIS;
                            regra.Aliquota_PIS = nfeMatch.Aliquota_PIS;
                            regra.CST_COFINS = nfeMatch.CST_COFINS;
                            regra.Aliquota_COFINS = nfeMatch.Aliquota_COFINS;
                        }
                    }
                }
            }
            finally
            {
                // Runs even if reading throws; Close(false) closes without saving.
                if (wbHistorico != null)
                    wbHistorico.Close(false);
            }
            // Only the sheet-1 rules are returned, in sheet row order.
            return regrasLidas;
        }
    }
}
