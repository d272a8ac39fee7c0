/*
 * Reads a worksheet's data rows into an array and, for each row, hands the item's id, its PIS and
 * COFINS CST codes and its value to the two callbacks. An optional dictionary keyed by parent id
 * restricts processing to rows whose parent maps to "1".
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static void ProcessarItensM(dynamic wbAtivo, string sheetName, Dictionary<string, string> indOperDict,
                                            int colVl, int colCstPis, int colCstCofins,
                                            Action<string, string, double> addPis, Action<string, string, double> addCofins)
        {
            try
            {
                dynamic itenSheet = wbAtivo.Sheets[sheetName];
                // Last used row in absolute sheet terms, e.g. a used range starting at row 3 with
                // 10 rows gives 12.
                int ul = itenSheet.UsedRange.Rows.Count + itenSheet.UsedRange.Row - 1;
                if (ul < 2) return;

                // Reading from A1 keeps array indices equal to sheet row and column numbers.
                object[,] dI = itenSheet.Range[itenSheet.Cells[1, 1], itenSheet.Cells[ul, itenSheet.UsedRange.Columns.Count]].Value;

                for (int r = 2; r <= ul; r++)
                {
                    // Width checks give an empty string when the array lacks that column.
                    string idSped = dI.GetLength(1) >= 1 ? dI[r, 1]?.ToString() ?? "" : "";
                    string idPai = dI.GetLength(1) >= 3 ? dI[r, 3]?.ToString() ?? "" : "";

                    // A null dictionary disables the filter.
                    if (indOperDict != null && (!indOperDict.ContainsKey(idPai) || indOperDict[idPai] != "1"))
                        continue;

                    double vl = ParseDoubleSafe(dI.GetLength(1) >= colVl ? dI[r, colVl]?.ToString() : "");
                    string cP = dI.GetLength(1) >= colCstPis ? dI[r, colCstPis]?.ToString() : "";
                    string cC = dI.GetLength(1) >= colCstCofins ? dI[r, colCstCofins]?.ToString() : "";

                    // Both callbacks receive the same value, each with its own CST.
                    addPis(idSped, cP, vl);
                    addCofins(idSped, cC, vl);
                }
            }
            catch { }
        }
    }
}
