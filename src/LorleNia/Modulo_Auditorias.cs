/*
 * Auto-fits columns 1 through totalCols of the given worksheet, then clamps each width to between
 * 12 and 50.
 */
namespace LorleNia.Auditorias
{
    // =========================================================================
    // PLANO DE CONTAS E ECD
    // =========================================================================
    public static partial class PlanoContasECD
    {
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            // Column indexes start at 1, and a totalCols of zero or less leaves the sheet
            // untouched.
            for (int i = 1; i <= totalCols; i++)
            {
                ws.Columns[i].AutoFit();
                double larg = (double)ws.Columns[i].ColumnWidth;
                // For example, a width of 8 after AutoFit becomes 12, 73 becomes 50, and 30 stays.
                if (larg < 12) ws.Columns[i].ColumnWidth = 12;
                else if (larg > 50) ws.Columns[i].ColumnWidth = 50;
            }
        }
    }
}
