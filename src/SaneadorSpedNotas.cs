/*
 * Reads a sheet's rows and passes each row's ID, CST and parsed value to a callback, optionally
 * filtered by the parent's operation indicator.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static void ProcessarItensM_BlocoD(dynamic wbAtivo, string sheetName, Dictionary<string, string> indOperDict, int colVl, int colCst, Action<string, string, double> addTributo)
        {
            // A failed sheet lookup leaves ws null, so that error is swallowed; failures after the
            // sheet is found are rethrown.
            dynamic ws = null;
            try {
                // UsedRange may start below row 1, e.g. Row 3 with 5 rows gives lastRow 7; row 1
                // is the header.
                ws = wbAtivo.Sheets[sheetName]; dynamic ur = ws.UsedRange; int lastRow = ur.Rows.Count + ur.Row - 1; if (lastRow < 2) return;
                // Reading from A1 makes the 1-based array indices equal sheet row and column
                // numbers.
                object[,] val = ws.Range[ws.Cells[1, 1], ws.Cells[lastRow, ur.Columns.Count]].Value;
                for (int i = 2; i <= lastRow; i++)
                {
                    string idSped = val.GetLength(1) >= 1 ? val[i, 1]?.ToString() : "";
                    string idPai = val.GetLength(1) >= 3 ? val[i, 3]?.ToString() ?? "" : "";
                    // A null dictionary keeps every row; otherwise the parent ID in column 3 must
                    // map to "1".
                    if (indOperDict == null || (indOperDict.ContainsKey(idPai) && indOperDict[idPai] == "1"))
                    {
                        double vl = ParseDoubleSafe(val.GetLength(1) >= colVl ? val[i, colVl]?.ToString() : "");
                        string cst = val.GetLength(1) >= colCst ? val[i, colCst]?.ToString() : "";
                        addTributo(idSped, cst, vl);
                    }
                }
            } catch { if (ws != null) throw; }
        }
    }
}
