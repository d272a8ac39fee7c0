/*
 * Finds things in an Excel workbook through late-bound objects: a worksheet by exact name, a
 * column by its header in row 1, and a data row by IdSped and Registro in columns A and B, which
 * is then selected and scrolled into view.
 */
using System;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        /// <summary>
        /// Busca o registro na aba pela identidade do arquivo
        /// — coluna A (IdSped) + coluna B (Registro). Tolera o mesmo registro em múltiplos
        /// arquivos/departamentos. Sem idSped, volta ao primeiro registro com esse identificador.
        /// A linha é exibida perto do topo.
        /// </summary>
        private static bool SelecionarPorIdRegistro(
                dynamic targetSheet, string idSped, string idRegistro)
        {
            // A last row below 2 means there is no data under the header row.
            int lastRow = targetSheet.Cells.SpecialCells(11).Row;
            if (lastRow < 2) return false;

            if ((bool)targetSheet.AutoFilterMode)
                targetSheet.AutoFilterMode = false;

            // A single read of columns A:B gives a 1-based array, so data[i, ...] is sheet row i.
            object[,] data = targetSheet.Range[targetSheet.Cells[1, 1], targetSheet.Cells[lastRow, 2]].Value;

            for (int i = 2; i <= lastRow; i++)
            {
                string reg = data[i, 2]?.ToString()?.Trim() ?? "";
                // The match is exact and case-sensitive after trimming, and the first matching row
                // wins.
                if (reg != idRegistro) continue;

                string sped = data[i, 1]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(idSped) && sped != idSped) continue;

                targetSheet.Activate();
                targetSheet.Rows[i].Select();
                try
                {
                    ((dynamic)ExcelDna.Integration.ExcelDnaUtil.Application).ActiveWindow.ScrollRow =
                        Math.Max(1, i - 3);
                }
                catch { }
                return true;
            }
            return false;
        }

        private static int AcharColuna(object[,] d, int cols, string nomeColuna, int fallback)
        {
            // The first header that matches ignoring case wins; otherwise the fallback is
            // returned.
            for (int c = 1; c <= cols; c++)
            {
                string h = d[1, c]?.ToString()?.Trim();
                if (string.Equals(h, nomeColuna, StringComparison.OrdinalIgnoreCase))
                    return c;
            }
            return fallback;
        }

        private static dynamic FindSheet(dynamic workbook, string name)
        {
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if ((string)sheet.Name == name)
                    return sheet;
            }
            return null;
        }
    }
}
