/*
 * Builds a summary card on an Excel worksheet through late-bound calls. A merged header range
 * shows the title in small bold text, and a merged value range below shows the value in larger
 * bold text. Both ranges share the same fill and border colour.
 */
using System;
using System.Drawing;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasFiscal
    {
        private static void CriarCard(dynamic ws, string rngHdr, string rngVal, string titulo, string formulaOuValor, bool isMoeda, int bg, int borda, int corTextoHdr, int corTextoVal)
        {
            var wsRange1 = ws.Range[rngHdr];
            wsRange1.Merge();
            wsRange1.Value = titulo;
            wsRange1.Font.Name = "Segoe UI"; wsRange1.Font.Size = 8.5; wsRange1.Font.Bold = true; wsRange1.Font.Color = corTextoHdr;
            wsRange1.Interior.Color = bg; wsRange1.HorizontalAlignment = -4108; wsRange1.VerticalAlignment = -4108;
            wsRange1.Borders.Color = borda; wsRange1.Borders.LineStyle = 1;
            ws.Range[rngHdr].Rows[1].RowHeight = 18;

            var wsRange2 = ws.Range[rngVal];
            wsRange2.Merge();
            // Text starting with "=" is stored as a formula so Excel calculates it; any other text
            // is stored as a literal value.
            if (formulaOuValor.StartsWith("=")) wsRange2.Formula = formulaOuValor; else wsRange2.Value = formulaOuValor;
            wsRange2.Font.Name = "Segoe UI"; wsRange2.Font.Size = 14; wsRange2.Font.Bold = true; wsRange2.Font.Color = corTextoVal;
            wsRange2.Interior.Color = bg; wsRange2.HorizontalAlignment = -4108; wsRange2.VerticalAlignment = -4108;
            // Currency cards use an accounting format with two decimals that shows zero as a dash.
            if (isMoeda) wsRange2.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            wsRange2.Borders.Color = borda; wsRange2.Borders.LineStyle = 1;
            // Only the first row of each range gets the fixed height.
            ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
