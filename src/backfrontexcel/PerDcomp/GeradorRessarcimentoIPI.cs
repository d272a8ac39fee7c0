/*
 * Adds one styled worksheet to an Excel workbook, driven through late-bound COM, and fills it from
 * a header array and a list of row arrays. The sheet goes after the current last sheet and gets a
 * header row, then all data in one bulk write, then row striping, a frozen first row and clamped
 * column widths. All cells are formatted as text first, so numbers arrive as preformatted strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.Drawing;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        /// <summary>
        /// Each row in data must hold at least headers.Length values; extra values are ignored, and
        /// an empty list yields a header-only sheet.
        /// </summary>
        private static object PreencherAba(dynamic newWb, string nome, string[] headers, List<object[]> data)
        {
            dynamic ws = newWb.Worksheets.Add(After: newWb.Worksheets[newWb.Worksheets.Count]);
            ws.Name = nome;
            int COLOR_NAVY = ColorTranslator.ToOle(Color.FromArgb(11, 37, 31));
            int COLOR_GREEN = ColorTranslator.ToOle(Color.FromArgb(0, 229, 153));
            int COLOR_BORDER = ColorTranslator.ToOle(Color.FromArgb(203, 213, 225));
            int COLOR_WHITE = ColorTranslator.ToOle(Color.FromArgb(255, 255, 255));
            int COLOR_STRIP = ColorTranslator.ToOle(Color.FromArgb(248, 250, 252));
            
            // Any failure setting the tab color is swallowed; R11 and R12 get navy, and every
            // other name gets green.
            try { ws.Tab.Color = (nome == "R11" || nome == "R12") ? COLOR_NAVY : COLOR_GREEN; } catch { }
            // Text format on every cell keeps Excel from reparsing the strings written below, such
            // as values with decimal commas.
            ws.Cells.NumberFormat = "@";
            int lastCol = headers.Length;
            for (int c = 0; c < lastCol; c++)
            {
                ws.Cells[1, c + 1].Value = headers[c];
            }
            ws.Rows[1].RowHeight = 26;
            dynamic headerRange = ws.Range[ws.Cells[1, 1], ws.Cells[1, lastCol]];
            headerRange.Font.Bold = true;
            headerRange.Font.Name = "Segoe UI";
            headerRange.Font.Size = 10;
            headerRange.Font.Color = COLOR_WHITE;
            headerRange.Interior.Color = COLOR_NAVY;
            headerRange.VerticalAlignment = -4108;

            if (data.Count > 0)
            {
                object[,] matrix = new object[data.Count, lastCol];
                for (int r = 0; r < data.Count; r++)
                {
                    for (int c = 0; c < lastCol; c++)
                    {
                        var val = data[r][c];
                        if (val is double d)
                        {
                            // Doubles become two-decimal Brazilian strings, so 1234.567 becomes
                            // "1234,57"; null becomes an empty string.
                            matrix[r, c] = Math.Round(d, 2).ToString("F2", CultureInfo.GetCultureInfo("pt-BR"));
                        }
                        else
                        {
                            matrix[r, c] = val?.ToString() ?? "";
                        }
                    }
                }
                dynamic startCell = ws.Cells[2, 1];
                dynamic writeRange = ws.Range[startCell, ws.Cells[data.Count + 1, lastCol]];
                // Assigning the whole matrix at once avoids a COM round trip per cell.
                writeRange.Value = matrix;
                writeRange.Font.Name = "Segoe UI";
                writeRange.Font.Size = 9.5;
                writeRange.Borders.Color = COLOR_BORDER;
                writeRange.VerticalAlignment = -4108;

                for (int r = 2; r <= data.Count + 1; r++)
                {
                    ws.Rows[r].RowHeight = 20;
                    // Even sheet rows, which are the first, third and fifth data rows and so on,
                    // get the strip fill.
                    if (r % 2 == 0)
                    {
                        ws.Range[ws.Cells[r, 1], ws.Cells[r, lastCol]].Interior.Color = COLOR_STRIP;
                    }
                }
            }

            try { ws.Application.ActiveWindow.SplitRow = 1; ws.Application.ActiveWindow.FreezePanes = true; } catch { }
            for (int col = 1; col <= lastCol; col++)
            {
                // Autofit, then clamp: a width under 12 becomes 12, and one over 45 becomes 45.
                ws.Columns[col].AutoFit();
                double w = (double)ws.Columns[col].ColumnWidth;
                if (w < 12) ws.Columns[col].ColumnWidth = 12;
                else if (w > 45) ws.Columns[col].ColumnWidth = 45;
            }

            return ws;
        }
    }
}
