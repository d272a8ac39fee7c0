/*
 * Formats a two-part summary card on a worksheet reached through late-bound COM calls: a merged
 * title range above a merged value range holding a formula, both sharing background and border
 * colors.
 */
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class PlanoContasECD
    {
        // Função auxiliar para desenhar os Cards padronizados
        private static void CriarCard(dynamic ws, string rngTit, string rngVal, string titulo, string valorFormula, bool isMoeda, int bg, int borda, int corTit, int corVal)
        {
            // Both ranges are merged before anything is written, so each card part shows as one
            // block.
            ws.Range[rngTit].Merge();
            ws.Range[rngVal].Merge();

            // Desenha o Título do Card
            ws.Range[rngTit].Value = titulo;
            ws.Range[rngTit].Font.Name = "Segoe UI";
            ws.Range[rngTit].Font.Size = 8;
            ws.Range[rngTit].Font.Bold = true;
            ws.Range[rngTit].Font.Color = corTit;
            ws.Range[rngTit].Interior.Color = bg;
            ws.Range[rngTit].HorizontalAlignment = -4108; // xlCenter
            ws.Range[rngTit].VerticalAlignment = -4108; // xlCenter
            ws.Range[rngTit].Borders.Color = borda;
            ws.Range[rngTit].Borders.LineStyle = 1; // xlContinuous
            // Only the first row's height is set, so a title range spanning several rows keeps its
            // other row heights.
            ws.Range[rngTit].Rows[1].RowHeight = 16;

            // Desenha o Valor do Card
            ws.Range[rngVal].Formula = valorFormula;
            ws.Range[rngVal].Font.Name = "Segoe UI";
            ws.Range[rngVal].Font.Size = 13;
            ws.Range[rngVal].Font.Bold = true;
            ws.Range[rngVal].Font.Color = corVal;
            ws.Range[rngVal].Interior.Color = bg;
            ws.Range[rngVal].HorizontalAlignment = -4108; // xlCenter
            ws.Range[rngVal].VerticalAlignment = -4108; // xlCenter
            // This accounting-style format shows zero as a dash; when isMoeda is false the cell
            // keeps its existing number format.
            if (isMoeda) ws.Range[rngVal].NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            ws.Range[rngVal].Borders.Color = borda;
            ws.Range[rngVal].Borders.LineStyle = 1; // xlContinuous
            ws.Range[rngVal].Rows[1].RowHeight = 28;
        }
    }
}
