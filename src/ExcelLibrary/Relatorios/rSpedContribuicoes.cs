/*
 * Autofits worksheet columns 1 to totalCols through late-bound Excel COM calls, then clamps each
 * width between 12 and 45.
 */
#pragma warning disable CS8602, CS8625, CS8600, CS8604
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int i = 1; i <= totalCols; i++)
            {
                dynamic col = ws.Columns[i];
                col.AutoFit();

                double w = (double)col.ColumnWidth;
                // The clamp acts on the autofit width, so 8 becomes 12, 60 becomes 45, and 30
                // stays.
                if (w < 12)
                {
                    col.ColumnWidth = 12;
                }
                else if (w > 45)
                {
                    col.ColumnWidth = 45;
                }
            }
        }
    }
}
