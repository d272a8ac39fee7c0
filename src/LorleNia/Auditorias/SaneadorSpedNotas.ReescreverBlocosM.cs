/*
 * Rebuilds two worksheets of an open Excel workbook from summed values by clearing each sheet
 * below its header row and then writing one row per account and CST pair to each. Every row on the
 * first sheet gets a fresh identifier, and the matching row on the second sheet stores it as its
 * parent link. Values are written with two decimals and a comma separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        /// <summary>
        /// sumDict maps account code to CST to value, while dictNatRec is keyed by account and CST
        /// joined with an underscore, so account "A" with CST "01" looks up "A_01".
        /// </summary>
        private static void ReescreverBlocosM(object wbAtivo, string sheetM400, string sheetM410, string tipoM400, string tipoM410, Dictionary<string, Dictionary<string, double>> sumDict, Dictionary<string, string> dictNatRec, Dictionary<string, string> m001Dict)
        {
            dynamic s400 = null, s410 = null;
            try
            {
                s400 = ((dynamic)wbAtivo).Sheets[sheetM400];
                s410 = ((dynamic)wbAtivo).Sheets[sheetM410];

                // Clearing starts at row 2, so row 1 stays as the header.
                if (s400.UsedRange.Rows.Count > 1)
                {
                    s400.Range[s400.Cells[2, 1], s400.Cells[s400.UsedRange.Rows.Count, s400.UsedRange.Columns.Count]].ClearContents();
                }

                if (s410.UsedRange.Rows.Count > 1)
                {
                    s410.Range[s410.Cells[2, 1], s410.Cells[s410.UsedRange.Rows.Count, s410.UsedRange.Columns.Count]].ClearContents();
                }

                var arr400 = new List<object[]>();
                var arr410 = new List<object[]>();

                foreach (var kvp in sumDict)
                {
                    string codCta = kvp.Key;
                    // An account missing from m001Dict gets an empty parent id instead of failing.
                    string m001_uuid = m001Dict.ContainsKey(codCta) ? m001Dict[codCta] : "";

                    foreach (var cstKvp in kvp.Value)
                    {
                        string cst = cstKvp.Key;
                        double vlCofins = cstKvp.Value;

                        // The id is the type prefix, an underscore and the first 8 hex characters
                        // of a new GUID.
                        string uuid_400 = tipoM400 + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        arr400.Add(new object[] { codCta, uuid_400, m001_uuid, tipoM400, cst, vlCofins.ToString("F2").Replace(".", ","), "", "" });

                        string natRec = dictNatRec.ContainsKey(codCta + "_" + cst) ? dictNatRec[codCta + "_" + cst] : "";
                        string uuid_410 = tipoM410 + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        // The third column points back to the first-sheet row built just above
                        // through uuid_400.
                        arr410.Add(new object[] { codCta, uuid_410, uuid_400, tipoM410, natRec, vlCofins.ToString("F2").Replace(".", ","), "", "" });
                    }
                }

                if (arr400.Count > 0)
                {
                    // Copying into a rectangular array lets the whole block be written in one
                    // Range assignment covering rows 2 to 1+Count and columns 1 to 8.
                    var data400 = new object[arr400.Count, 8];
                    for (int i = 0; i < arr400.Count; i++)
                    {
                        for (int c = 0; c < 8; c++)
                        {
                            data400[i, c] = arr400[i][c];
                        }
                    }
                    s400.Range[s400.Cells[2, 1], s400.Cells[1 + arr400.Count, 8]].Value = data400;
                }

                if (arr410.Count > 0)
                {
                    var data410 = new object[arr410.Count, 8];
                    for (int i = 0; i < arr410.Count; i++)
                    {
                        for (int c = 0; c < 8; c++)
                        {
                            data410[i, c] = arr410[i][c];
                        }
                    }
                    s410.Range[s410.Cells[2, 1], s410.Cells[1 + arr410.Count, 8]].Value = data410;
                }
            }
            catch
            {
                // Errors raised before the second sheet is resolved, such as an unknown sheet
                // name, are swallowed. Once s410 is set, any error propagates.
                if (s410 != null) throw;
            }
        }
    }
}
