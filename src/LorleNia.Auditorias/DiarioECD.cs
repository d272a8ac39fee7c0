/*
 * Builds a dashboard card on an Excel sheet through late-bound COM calls: a merged, centred title
 * block above a merged value block that holds a formula.
 */
using System;
using System.IO.Compression;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class DiarioECD
    {
        private static void CriarCard(dynamic ws, string rngTit, string rngVal, string titulo, string valorFormula, bool isMoeda, int bg, int borda, int corTit, int corVal)
        {
            // Merging first makes the value, formula and formatting below cover one merged cell
            // per block.
            ws.Range[rngTit].Merge();
            ws.Range[rngVal].Merge();

            dynamic shapeTit = ws.Range[rngTit];
            shapeTit.Value = titulo;
            shapeTit.Font.Name = "Segoe UI";
            shapeTit.Font.Size = 8; shapeTit.Font.Bold = true; shapeTit.Font.Color = corTit; shapeTit.Interior.Color = bg;
            // -4108 is Excel's centre constant, applied both horizontally and vertically.
            shapeTit.HorizontalAlignment = -4108; shapeTit.VerticalAlignment = -4108;
            shapeTit.Borders.Color = borda; shapeTit.Borders.LineStyle = 1;
            ws.Range[rngTit].Rows[1].RowHeight = 16;

            dynamic shapeVal = ws.Range[rngVal];
            shapeVal.Formula = valorFormula;
            shapeVal.Font.Name = "Segoe UI";
            shapeVal.Font.Size = 13; shapeVal.Font.Bold = true; shapeVal.Font.Color = corVal; shapeVal.Interior.Color = bg;
            shapeVal.HorizontalAlignment = -4108; shapeVal.VerticalAlignment = -4108;
            // With the accounting format, zero shows as a dash.
            if (isMoeda) shapeVal.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            shapeVal.Borders.Color = borda; shapeVal.Borders.LineStyle = 1;

            // Only the first row of each block gets a height, so a block spanning several rows
            // keeps its other row heights.
            ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
