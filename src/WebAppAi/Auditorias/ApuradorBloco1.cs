/*
 * Writes a table into a named worksheet of a late-bound Excel workbook, adding the sheet after the
 * last one when fetching it throws. It clears old data below the header, writes and styles the
 * header row, then writes all rows in one block and autofits the columns.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias;

/// <summary>
/// Policy P1 — TODAS as colunas do Bloco 1 (por nota × código de ajuste).
/// </summary>
public static partial class ApuradorBloco1
{
    /// <summary>Grava uma aba com cabeçalho estilizado e colunas ajustadas ao conteúdo.</summary>
    private static void GravarAba(dynamic wb, string sheetName, string[] headers, List<object[]> rows)
    {
        dynamic ws = null!;
        try { ws = wb.Sheets[sheetName]; }
        catch { ws = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]); ws.Name = sheetName; }

        int nCols = headers.Length;
        // UsedRange may start below row 1, so its offset is added: starting at row 3 with 5 rows
        // gives last row 7.
        int lastRow = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
        // Clears at least the header width, so leftover columns wider than the headers are also
        // emptied.
        int lastCol = Math.Max(nCols, ws.UsedRange.Columns.Count + ws.UsedRange.Column - 1);
        if (lastRow > 1)
            ws.Range[ws.Cells[2, 1], ws.Cells[lastRow, lastCol]].ClearContents();

        for (int c = 0; c < nCols; c++)
            ws.Cells[1, c + 1].Value = headers[c];

        // Header row styling.
        int headerBg   = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
        int headerFg   = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
        int borderColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#CBD5E1"));

        dynamic headerRange = ws.Range[ws.Cells[1, 1], ws.Cells[1, nCols]];
        headerRange.Font.Bold      = true;
        headerRange.Font.Name      = "Segoe UI";
        headerRange.Font.Size      = 10;
        headerRange.Font.Color     = headerFg;
        headerRange.Interior.Color = headerBg;
        headerRange.VerticalAlignment = -4108;
        try { headerRange.Borders.Color = borderColor; } catch {}
        try { ws.Rows[1].RowHeight = 26; } catch {}

        if (rows.Count > 0)
        {
            // A two-dimensional array lets one Value assignment write every cell; short rows are
            // padded with empty strings and extra values are dropped.
            var data = new object[rows.Count, nCols];
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                for (int c = 0; c < nCols; c++)
                    data[r, c] = c < row.Length ? row[c] : "";
            }
            dynamic target = ws.Range[ws.Cells[2, 1], ws.Cells[rows.Count + 1, nCols]];
            // Setting text format before assigning values keeps Excel from converting them.
            target.NumberFormat = "@";
            target.Value        = data;
        }

        // Styling and autofit failures are swallowed so that the written data stays.
        try { ws.Columns.AutoFit(); } catch {}
    }
}
