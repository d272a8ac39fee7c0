/*
 * Draws one dashboard card on a worksheet through late-bound Excel calls: a merged, styled header
 * range holding the title, and a merged value range holding either a formula or a literal, both
 * sharing the background and border colours.
 */
using ExcelDna.Integration;
using System;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteECD
    {
        // =========================================================================
        // MOTOR DO DASHBOARD
        // =========================================================================

        private static void CriarCard(dynamic ws, string rngHdr, string rngVal, string titulo, string formulaOuValor, bool isMoeda, int bg, int borda, int corTextoHdr, int corTextoVal)
        {
            // Merging first makes the title and styling apply to the whole header block as one
            // cell; -4108 is Excel's centre alignment.
            var cardZ = ws.Range[rngHdr]; cardZ.Merge();
            cardZ.Value = titulo;
            cardZ.Font.Name = "Segoe UI"; cardZ.Font.Size = 8.5; cardZ.Font.Bold = true; cardZ.Font.Color = corTextoHdr;
            cardZ.Interior.Color = bg; cardZ.HorizontalAlignment = -4108; cardZ.VerticalAlignment = -4108;
            cardZ.Borders.Color = borda; cardZ.Borders.LineStyle = 1; ws.Range[rngHdr].Rows[1].RowHeight = 18;

            var vlRender = ws.Range[rngVal]; vlRender.Merge();
            // Text beginning with "=" goes to Formula so Excel evaluates it, e.g. "=SUM(B2:B9)";
            // anything else is written as a plain value.
            if (formulaOuValor.StartsWith("=")) vlRender.Formula = formulaOuValor; else vlRender.Value = formulaOuValor;
            vlRender.Font.Name = "Segoe UI"; vlRender.Font.Size = 14; vlRender.Font.Bold = true; vlRender.Font.Color = corTextoVal;
            vlRender.Interior.Color = bg; vlRender.HorizontalAlignment = -4108; vlRender.VerticalAlignment = -4108;
            // Accounting format with two decimals; zero shows as a dash.
            if (isMoeda) vlRender.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            vlRender.Borders.Color = borda; vlRender.Borders.LineStyle = 1; ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
