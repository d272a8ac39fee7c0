/*
 * Draws one dashboard card on a worksheet through late-bound Excel calls: a merged caption band
 * sits above a larger merged value band, and both share the same fill and border colour.
 */
using System;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        private static void CriarCard(dynamic ws, string rngHdr, string rngVal, string titulo, string formulaOuValor,
                                      bool isMoeda, int bg, int borda, int corTextoHdr, int corTextoVal)
        {
            dynamic hdr = ws.Range[rngHdr]; hdr.Merge(); hdr.Value = titulo;
            hdr.Font.Name = "Segoe UI"; hdr.Font.Size = 8.5; hdr.Font.Bold = true; hdr.Font.Color = corTextoHdr; hdr.Interior.Color = bg;
            // -4108 centres the text in Excel; only the first row of the range is set to 18 points
            // high.
            hdr.HorizontalAlignment = -4108; hdr.VerticalAlignment = -4108; hdr.Borders.Color = borda; hdr.Borders.LineStyle = 1; ws.Range[rngHdr].Rows[1].RowHeight = 18;

            dynamic val = ws.Range[rngVal]; val.Merge();
            // Text beginning with "=" is written as a formula so Excel evaluates it; any other
            // text is stored as a literal value.
            if (formulaOuValor.StartsWith("=")) val.Formula = formulaOuValor; else val.Value = formulaOuValor;

            val.Font.Name = "Segoe UI"; val.Font.Size = 14; val.Font.Bold = true; val.Font.Color = corTextoVal;
            val.Interior.Color = bg; val.HorizontalAlignment = -4108; val.VerticalAlignment = -4108;
            // Accounting-style format with thousands separators and two decimals, showing zero as
            // a dash.
            if (isMoeda) val.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            val.Borders.Color = borda; val.Borders.LineStyle = 1; ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
