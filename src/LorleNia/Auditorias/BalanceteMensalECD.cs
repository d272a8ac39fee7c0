/*
 * Auto-fits each worksheet column from 1 to totalCols, then keeps its fitted width between 11 and
 * 48.
 */
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Win32;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteMensalECD
    {
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int c = 1; c <= totalCols; c++)
            {
                ws.Columns[c].AutoFit();

                double largura = (double)ws.Columns[c].ColumnWidth;

                // A fitted width of 5 becomes 11, and 60 becomes 48.
                if (largura < 11)
                    ws.Columns[c].ColumnWidth = 11;
                else if (largura > 48)
                    ws.Columns[c].ColumnWidth = 48;
            }
        }
    }
}
