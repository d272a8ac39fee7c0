/*
 * Builds a dashboard-style card on an Excel worksheet through late-bound COM calls: a merged title
 * block of fixed text above a merged value block holding a formula, with shared background and
 * border colours.
 */
using System;
using ExcelDna.Integration;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteMensalECD
    {
        private static void CriarCard(dynamic ws, string rngTit, string rngVal, string titulo, string valorFormula, bool isMoeda, int bg, int borda, int corTit, int corVal)
        {
            // Each range is merged first so the text and formula set below fill one block spanning
            // the whole range.
            ws.Range[rngTit].Merge();
            ws.Range[rngVal].Merge();

            // Titulo
            dynamic cellTit = ws.Range[rngTit];
            cellTit.Value = titulo;
            cellTit.Font.Name = "Segoe UI";
            cellTit.Font.Size = 8;
            cellTit.Font.Bold = true;
            cellTit.Font.Color = corTit;
            cellTit.Interior.Color = bg;
            cellTit.HorizontalAlignment = -4108; // Center
            cellTit.VerticalAlignment = -4108; // Center
            cellTit.Borders.Color = borda;
            cellTit.Borders.LineStyle = 1;
            // Only the first row of the title range gets this height; any further rows keep
            // theirs.
            ws.Range[rngTit].Rows[1].RowHeight = 16;
            
            // Valor
            dynamic cellVal = ws.Range[rngVal];
            // The string is assigned as given, so text not starting with "=" becomes a constant.
            cellVal.Formula = valorFormula;
            cellVal.Font.Name = "Segoe UI";
            cellVal.Font.Size = 13;
            cellVal.Font.Bold = true;
            cellVal.Font.Color = corVal;
            cellVal.Interior.Color = bg;
            cellVal.HorizontalAlignment = -4108; // Center
            cellVal.VerticalAlignment = -4108; // Center
            if (isMoeda) {
                // Accounting format: thousands separators, two decimals, zero shown as a dash,
                // text passed through; without isMoeda the existing format stays.
                cellVal.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            }
            cellVal.Borders.Color = borda;
            cellVal.Borders.LineStyle = 1;
            ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
