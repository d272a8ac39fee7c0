/*
 * Builds a lookup from two worksheets of the active workbook, each read in one call as a value
 * array. Rows of the first sheet are indexed by their column 2 code. Rows of the second sheet
 * whose column 3 holds a known code add their column 5 text. Each result key joins the first
 * sheet's column 1 and column 5 texts with an underscore. Any exception ends reading and returns
 * whatever was collected so far.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static Dictionary<string, string> ExtrairNatRecMemoria(dynamic wbAtivo, string sheetM400, string sheetM410)
        {
            var map = new Dictionary<string, string>();
            try
            {
                dynamic wsM400 = wbAtivo.Sheets[sheetM400];
                // This is the last used row as an absolute sheet row, so the range from A1 also
                // covers any blank rows above the data. Row 1 is skipped as a header.
                int lastRow400 = wsM400.UsedRange.Rows.Count + wsM400.UsedRange.Row - 1;
                var dataM400 = (object[,])wsM400.Range[wsM400.Cells[1, 1], wsM400.Cells[lastRow400, wsM400.UsedRange.Columns.Count]].Value;

                var m400Dict = new Dictionary<string, (string vlRec, string cst)>();
                for (int r = 2; r <= lastRow400; r++)
                {
                    // Missing columns or empty cells read as empty text.
                    string reg = dataM400.GetLength(1) >= 1 ? dataM400[r, 1]?.ToString() ?? "" : "";
                    string cst = dataM400.GetLength(1) >= 2 ? dataM400[r, 2]?.ToString() ?? "" : "";
                    string vlCont = dataM400.GetLength(1) >= 5 ? dataM400[r, 5]?.ToString() ?? "" : "";
                    if (!string.IsNullOrEmpty(cst))
                    {
                        // A repeated code keeps its last row.
                        m400Dict[cst] = (reg, vlCont);
                    }
                }

                dynamic wsM410 = wbAtivo.Sheets[sheetM410];
                int lastRow410 = wsM410.UsedRange.Rows.Count + wsM410.UsedRange.Row - 1;
                var dataM410 = (object[,])wsM410.Range[wsM410.Cells[1, 1], wsM410.Cells[lastRow410, wsM410.UsedRange.Columns.Count]].Value;

                for (int r = 2; r <= lastRow410; r++)
                {
                    string cst = dataM410.GetLength(1) >= 3 ? dataM410[r, 3]?.ToString() ?? "" : "";
                    string natRec = dataM410.GetLength(1) >= 5 ? dataM410[r, 5]?.ToString() ?? "" : "";
                    if (m400Dict.ContainsKey(cst) && !string.IsNullOrEmpty(natRec))
                    {
                        var pair = m400Dict[cst];
                        string chave = pair.vlRec + "_" + pair.cst;
                        // For each key, the first matching row of the second sheet wins.
                        if (!map.ContainsKey(chave))
                        {
                            map[chave] = natRec;
                        }
                    }
                }
            }
            catch { }
            return map;
        }
    }
}
