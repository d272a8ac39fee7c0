/*
 * Loads tax rules from an Excel workbook through a late-bound Excel application object, producing
 * RegraTributaria entries for either ICMS or PIS/COFINS. The caller supplies a running Excel
 * instance. The method opens the file read-only, turns screen updating off, and reads the
 * requested rules sheet row by row. On every call it also refreshes the shared ExcecoesCFOP
 * dictionary from the third sheet, whatever the rule type. The workbook is closed without saving
 * and the caller's screen-updating setting is restored in a finally block.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacao
    {
        /// <summary>
        /// Returns the ICMS list when tipoRegra is exactly "ICMS" and the PIS/COFINS list
        /// otherwise. Any other value, including "icms" since the comparison is case-sensitive,
        /// yields an empty list but still reloads the CFOP exceptions.
        /// </summary>
        public static List<RegraTributaria> LerRegras(dynamic excelApp, string path, string tipoRegra = "ICMS")
        {
            List<RegraTributaria> lista = new List<RegraTributaria>();
            // Both lists are created up front so the final return always hands back a non-null
            // list, even when the matching sheet is missing or holds only a header row.
            List<RegraTributaria> listaPis = new List<RegraTributaria>();
            // The current value is captured before it is changed so the finally block can put back
            // whatever the caller had, rather than forcing it to true.
            bool valorOriginalTelaExcel = excelApp.ScreenUpdating;

            excelApp.ScreenUpdating = false;
            // Declared outside the try so the finally block can see it; it stays null if Open
            // throws, in which case there is nothing to close.
            dynamic wbRegras = null;

            try
            {
                wbRegras = excelApp.Workbooks.Open(path, ReadOnly: true);

                // 1. LÊ ABA REGRAS ICMS
                if (tipoRegra == "ICMS" && wbRegras.Sheets.Count >= 1)
                {
                    dynamic wsRegras = wbRegras.Sheets[1];
                    dynamic uSheetRegras = wsRegras.UsedRange;
                    // UsedRange need not start at row 1, so the last used row is its first row
                    // plus its row count minus one. For example, a used range starting at row 3
                    // with 10 rows ends at row 12. The same arithmetic gives the last column.
                    int lastRowRegras = uSheetRegras.Row + uSheetRegras.Rows.Count - 1;
                    int lastColRegras = uSheetRegras.Column + uSheetRegras.Columns.Count - 1;

                    // Row 1 is treated as a header, so a sheet needs at least a second row to
                    // contain any rule.
                    if (lastRowRegras >= 2)
                    {
                        object[,] v = wsRegras.Range[wsRegras.Cells[1, 1], wsRegras.Cells[lastRowRegras, lastColRegras]].Value;

                        for (int i = 2; i <= lastRowRegras; i++)
                        {
                            // Each column is read only if the block reaches that far. GetLength(1)
                            // is the column count, so a sheet ending at column 8 gives empty
                            // strings for CFOP and every later field. Empty cells come back null
                            // and also become "".
                            string ncm = v.GetLength(1) >= 1 ? v[i, 1]?.ToString()?.Trim() ?? "" : "";
                            string cest = v.GetLength(1) >= 2 ? v[i, 2]?.ToString()?.Trim() ?? "" : "";
                            string codProd = v.GetLength(1) >= 3 ? v[i, 3]?.ToString()?.Trim() ?? "" : "";
                            string cnpj = v.GetLength(1) >= 6 ? v[i, 6]?.ToString()?.Trim() ?? "" : "";
                            string operacao = v.GetLength(1) >= 7 ? v[i, 7]?.ToString()?.Trim() ?? "" : "";
                            string uf = v.GetLength(1) >= 8 ? v[i, 8]?.ToString()?.Trim() ?? "" : "";
                            string cfop = v.GetLength(1) >= 9 ? v[i, 9]?.ToString()?.Trim() ?? "" : "";
                            string csticms = v.GetLength(1) >= 11 ? v[i, 11]?.ToString()?.Trim() ?? "" : "";
                            string aliqIcms = v.GetLength(1) >= 12 ? v[i, 12]?.ToString()?.Trim() ?? "" : "";
                            string aliqMva = v.GetLength(1) >= 13 ? v[i, 13]?.ToString()?.Trim() ?? "" : "";
                            string redBc = v.GetLength(1) >= 14 ? v[i, 14]?.ToString()?.Trim() ?? "" : "";
                            // Columns 4 and 5 are never read on this sheet. The order of these
                            // lines does not matter because each one reads its own fixed column.
                            string cfopPadrao = v.GetLength(1) >= 10 ? v[i, 10]?.ToString()?.Trim() ?? "" : "";
                            string cstIpi = v.GetLength(1) >= 15 ? v[i, 15]?.ToString()?.Trim() ?? "" : "";
                            string aliqIpi = v.GetLength(1) >= 16 ? v[i, 16]?.ToString()?.Trim() ?? "" : "";
                            string obs = v.GetLength(1) >= 17 ? v[i, 17]?.ToString()?.Trim() ?? "" : "";
                            string cStVal = v.GetLength(1) >= 18 ? v[i, 18]?.ToString()?.Trim() ?? "" : "";
                            string cAntVal = v.GetLength(1) >= 19 ? v[i, 19]?.ToString()?.Trim() ?? "" : "";
                            string aliqInt = v.GetLength(1) >= 20 ? v[i, 20]?.ToString()?.Trim() ?? "" : "";

                            // A row is kept when any one of NCM, product code, CNPJ or CFOP is
                            // present. Rows carrying only CST, rates or observations are dropped
                            // as blank.
                            if (!string.IsNullOrEmpty(ncm) || !string.IsNullOrEmpty(codProd) || !string.IsNullOrEmpty(cnpj) || !string.IsNullOrEmpty(cfop))
                            {
                                lista.Add(new RegraTributaria
                                {
                                    NCM = ncm,
                                    CEST = cest,
                                    CodigoProduto = codProd,
                                    CNPJ = cnpj,
                                    Operacao = operacao,
                                    UFDestino = uf,
                                    CFOP = cfop,
                                    CST_ICMS = csticms,
                                    Aliquota_ICMS = aliqIcms,
                                    Aliquota_MVA_ST = aliqMva,
                                    Reducao_BC = redBc,
                                    CFOP_Padrao = cfopPadrao,
                                    CST_IPI = cstIpi,
                                    Aliquota_IPI = aliqIpi,
                                    Observacao = obs,
                                    Calcular_ST = cStVal,
                                    Calcular_Antecipacao = cAntVal,
                                    Aliquota_Interna = aliqInt
                                });
                            }
                        }
                    }
                }

                // 2. LÊ ABA EXCEÇÕES CFOP
                ExcecoesCFOP.Clear();
                // The dictionary was cleared just before this, so a workbook with fewer than three
                // sheets leaves it empty for both rule types.
                if (wbRegras.Sheets.Count >= 3)
                {
                    dynamic wsExcecoes = wbRegras.Sheets[3];
                    dynamic uSheetExc = wsExcecoes.UsedRange;
                    int lastRowExc = uSheetExc.Row + uSheetExc.Rows.Count - 1;
                    int lastColExc = uSheetExc.Column + uSheetExc.Columns.Count - 1;

                    if (lastRowExc >= 2)
                    {
                        object[,] v = wsExcecoes.Range[wsExcecoes.Cells[1, 1], wsExcecoes.Cells[lastRowExc, lastColExc]].Value;

                        for (int i = 2; i <= lastRowExc; i++)
                        {
                            string cfopOrig = v.GetLength(1) >= 1 ? v[i, 1]?.ToString()?.Trim() ?? "" : "";
                            string exCfop = v.GetLength(1) >= 4 ? v[i, 4]?.ToString()?.Trim() ?? "" : "";
                            string exUf = v.GetLength(1) >= 5 ? v[i, 5]?.ToString()?.Trim() ?? "" : "";
                            string exCst = v.GetLength(1) >= 6 ? v[i, 6]?.ToString()?.Trim() ?? "" : "";
                            string exAliq = v.GetLength(1) >= 7 ? v[i, 7]?.ToString()?.Trim() ?? "" : "";

                            if (!string.IsNullOrEmpty(cfopOrig))
                            {
                                // Keyed by the CFOP in column 1 through the indexer, so when the
                                // same CFOP appears twice the later row's values replace the
                                // earlier one's. Columns 2 and 3 are skipped.
                                ExcecoesCFOP[cfopOrig] = (exCfop, exUf, exCst, exAliq);
                            }
                        }
                    }
                }

                // 3. LÊ ABA REGRAS PIS/COFINS
                if (tipoRegra == "PIS_COFINS" && wbRegras.Sheets.Count >= 2)
                {
                    // This layout shares columns 1 to 9 with the ICMS sheet but puts the PIS and
                    // COFINS CST and rates in columns 10 through 13 and the observation in 14.
                    dynamic wsPis = wbRegras.Sheets[2];
                    dynamic uSheetPis = wsPis.UsedRange;
                    int lastRowPis = uSheetPis.Row + uSheetPis.Rows.Count - 1;
                    int lastColPis = uSheetPis.Column + uSheetPis.Columns.Count - 1;

                    if (lastRowPis >= 2)
                    {
                        object[,] v = wsPis.Range[wsPis.Cells[1, 1], wsPis.Cells[lastRowPis, lastColPis]].Value;

                        for (int i = 2; i <= lastRowPis; i++)
                        {
                            string ncm = v.GetLength(1) >= 1 ? v[i, 1]?.ToString()?.Trim() ?? "" : "";
                            string cest = v.GetLength(1) >= 2 ? v[i, 2]?.ToString()?.Trim() ?? "" : "";
                            string codProd = v.GetLength(1) >= 3 ? v[i, 3]?.ToString()?.Trim() ?? "" : "";
                            string cnpj = v.GetLength(1) >= 6 ? v[i, 6]?.ToString()?.Trim() ?? "" : "";
                            string operacao = v.GetLength(1) >= 7 ? v[i, 7]?.ToString()?.Trim() ?? "" : "";
                            string uf = v.GetLength(1) >= 8 ? v[i, 8]?.ToString()?.Trim() ?? "" : "";
                            string cfop = v.GetLength(1) >= 9 ? v[i, 9]?.ToString()?.Trim() ?? "" : "";
                            string cstPis = v.GetLength(1) >= 10 ? v[i, 10]?.ToString()?.Trim() ?? "" : "";
                            string aliqPis = v.GetLength(1) >= 11 ? v[i, 11]?.ToString()?.Trim() ?? "" : "";
                            string cstCofins = v.GetLength(1) >= 12 ? v[i, 12]?.ToString()?.Trim() ?? "" : "";
                            string aliqCofins = v.GetLength(1) >= 13 ? v[i, 13]?.ToString()?.Trim() ?? "" : "";
                            string obs = v.GetLength(1) >= 14 ? v[i, 14]?.ToString()?.Trim() ?? "" : "";

                            // Same keep rule as the ICMS sheet: at least one of NCM, product code,
                            // CNPJ or CFOP must be filled.
                            if (!string.IsNullOrEmpty(ncm) || !string.IsNullOrEmpty(codProd) || !string.IsNullOrEmpty(cnpj) || !string.IsNullOrEmpty(cfop))
                            {
                                listaPis.Add(new RegraTributaria
                                {
                                    NCM = ncm,
                                    CEST = cest,
                                    CodigoProduto = codProd,
                                    CNPJ = cnpj,
                                    Operacao = operacao,
                                    UFDestino = uf,
                                    CFOP = cfop,
                                    CST_PIS = cstPis,
                                    Aliquota_PIS = aliqPis,
                                    CST_COFINS = cstCofins,
                                    Aliquota_COFINS = aliqCofins,
                                    Observacao = obs
                                });
                            }
                        }
                    }
                }
            }
            finally
            {
                if (wbRegras != null)
                {
                    // Close(false) discards any changes and closes without asking to save.
                    wbRegras.Close(false);
                }
                // Runs even when a read throws, so a failure never leaves the caller's Excel with
                // screen updating switched off.
                excelApp.ScreenUpdating = valorOriginalTelaExcel;
            }

            // Only one of the two lists is filled in a call, chosen by the same tipoRegra test
            // that gated the reads.
            return tipoRegra == "ICMS" ? lista : listaPis;
        }
    }
}
