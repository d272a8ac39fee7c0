/*
 * Sums PIS and COFINS values from several child worksheets of an open Excel workbook and writes
 * the totals into matching rows of a parent worksheet. Child rows are keyed by their third column
 * and summed across all children into one dictionary. Parent rows are matched by their second
 * column. Row 1 is skipped as a header.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static void FazerRollUpMaster(dynamic wbAtivo, string parentSheet, string[] childSheets, int colPisParent, int colCofinsParent, Dictionary<string, (int colPis, int colCofins)> colsChildren)
        {
            dynamic wsParent;
            try { wsParent = wbAtivo.Sheets[parentSheet]; } catch { return; } // Se não criou o parent, aborta.

            if (wsParent == null) return;

            // The last used row is the count plus the first used row minus one, so 10 rows
            // starting at row 3 end at row 12; reading from cell (1,1) keeps array indices equal
            // to sheet positions.
            int lastRowParent = (int)(wsParent.UsedRange.Rows.Count + wsParent.UsedRange.Row - 1);
            int lastColParent = (int)(wsParent.UsedRange.Columns.Count + wsParent.UsedRange.Column - 1);
            if (lastRowParent < 2) return;

            object[,] mapaPai = wsParent.Range[wsParent.Cells[1, 1], wsParent.Cells[lastRowParent, lastColParent]].Value;

            var somasFilhos = new Dictionary<string, (double pis, double cofins)>();

            foreach (string childSheet in childSheets)
            {
                // Any failure for a child, such as a missing sheet or a name absent from
                // colsChildren, skips that child and keeps the sums from the others.
                try
                {
                    dynamic wsChild = wbAtivo.Sheets[childSheet];
                    int lastRowChild = (int)(wsChild.UsedRange.Rows.Count + wsChild.UsedRange.Row - 1);
                    if (lastRowChild < 2) continue;

                    object[,] mapaFilho = wsChild.Range[wsChild.Cells[1, 1], wsChild.Cells[lastRowChild, wsChild.UsedRange.Columns.Count]].Value;

                    int colPis = colsChildren[childSheet].colPis;
                    int colCofins = colsChildren[childSheet].colCofins;

                    for (int i = 2; i <= lastRowChild; i++)
                    {
                        // Rows with no key, and sheets with fewer than three columns, add into one
                        // shared empty-string total.
                        string chave = mapaFilho.GetLength(1) < 3 ? "" : mapaFilho[i, 3]?.ToString() ?? "";
                        double pis = ParseDoubleSafe(mapaFilho.GetLength(1) >= colPis ? mapaFilho[i, colPis]?.ToString() : "");
                        double cofins = ParseDoubleSafe(mapaFilho.GetLength(1) >= colCofins ? mapaFilho[i, colCofins]?.ToString() : "");

                        if (!somasFilhos.ContainsKey(chave)) somasFilhos[chave] = (0d, 0d);
                        somasFilhos[chave] = (somasFilhos[chave].pis + pis, somasFilhos[chave].cofins + cofins);
                    }
                }
                catch { }
            }

            for (int i = 2; i <= lastRowParent; i++)
            {
                string chave = mapaPai[i, 2]?.ToString() ?? "";
                if (somasFilhos.ContainsKey(chave))
                {
                    if (mapaPai.GetLength(1) >= colPisParent)
                        mapaPai[i, colPisParent] = somasFilhos[chave].pis.ToString("F2").Replace(".", ",");
                    if (mapaPai.GetLength(1) >= colCofinsParent)
                        mapaPai[i, colCofinsParent] = somasFilhos[chave].cofins.ToString("F2").Replace(".", ",");
                }
            }

            // One assignment writes back every cell of the block, including rows with no matching
            // key.
            wsParent.Range[wsParent.Cells[1, 1], wsParent.Cells[lastRowParent, lastColParent]].Value = mapaPai;
        }
    }
}
