/*
 * Two stateless helpers: one auto-fits worksheet columns and clamps each width to between 12 and
 * 45; the other reads text as a double, taking a comma as the decimal point and returning 0 when
 * the text is blank or unparseable.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteECD
    {
        // -----------------------------------------------------------------------
        // Auto-width de colunas com largura mínima e máxima
        // -----------------------------------------------------------------------
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int i = 1; i <= totalCols; i++)
            {
                ws.Columns[i].AutoFit();
                double w = (double)ws.Columns[i].ColumnWidth;
                // AutoFit runs first, so the clamp acts on the fitted width: a fitted 8 becomes
                // 12, and a fitted 60 becomes 45.
                if (w < 12) ws.Columns[i].ColumnWidth = 12;
                else if (w > 45) ws.Columns[i].ColumnWidth = 45;
            }
        }

        // -----------------------------------------------------------------------
        // Helper: texto → double (aceita vírgula ou ponto como decimal)
        // -----------------------------------------------------------------------
        private static double ParseDouble(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            // Commas become points before the invariant-culture parse, so "12,5" reads as 12.5.
            if (double.TryParse(valor.Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) return v;
            return 0;
        }
    }
}
