/*
 * Writes, clears and scans worksheets of an Excel workbook through late-bound calls on a dynamic
 * workbook object. EscreverNaAba appends rows below existing content, and creates the sheet with a
 * bold header row when it is missing. LimparAba empties everything below row 1 of one named sheet.
 * ObterMaiorIdRegistro returns the largest integer found in column 2 below row 1 across all sheets
 * named "Reg_…".
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Auditorias
{
    public partial class ApuracaoIpi
    {
        // ==========================================
        // MOTOR UNIVERSAL DE EXCEL (RAW + FORMATAÇÃO)
        // ==========================================
        private static void EscreverNaAba(dynamic workbook, string sheetName, string[] headers, List<object[]> linhas)
        {
            if (linhas == null || linhas.Count == 0) return;
            dynamic sheetObj = null;

            foreach (dynamic sht in workbook.Worksheets)
                if (sht.Name == sheetName) { sheetObj = sht; break; }

            if (sheetObj == null)
            {
                sheetObj = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                sheetObj.Name = sheetName;
                for (int i = 0; i < headers.Length; i++) sheetObj.Cells[1, i + 1].Value = headers[i];
                ((dynamic)sheetObj.Range[sheetObj.Cells[1, 1], sheetObj.Cells[1, headers.Length]]).Font.Bold = true;
                ((dynamic)sheetObj.Range[sheetObj.Cells[1, 1], sheetObj.Cells[1, headers.Length]]).HorizontalAlignment = -4108;
            }

            // lr is the row End(-4162) returns from the bottom cell of column A.
            int lr = sheetObj.Cells[sheetObj.Rows.Count, 1].End(-4162).Row;
            if (sheetObj.Cells[1, 1].Value == null && lr == 1) lr = 0;
            int destRow = lr + 1;
            // An empty sheet gives lr 0 and destRow 1, which moves to 2 so the header row stays
            // free; data ending at row 5 gives destRow 6.
            if (destRow == 1 && headers != null) destRow = 2;

            // The width comes from the first row, so every row needs at least that many items or
            // indexing throws.
            int cols = linhas[0].Length;
            object[,] arrayDados = new object[linhas.Count, cols];
            for (int i = 0; i < linhas.Count; i++)
                for (int j = 0; j < cols; j++)
                    arrayDados[i, j] = linhas[i][j];

            dynamic target = sheetObj.Range[sheetObj.Cells[destRow, 1], sheetObj.Cells[destRow + linhas.Count - 1, cols]];
            // Setting the text format before the values makes them stay text.
            target.NumberFormat = "@";
            target.Value = arrayDados;
            sheetObj.Columns.AutoFit();
        }

        private static int ObterMaiorIdRegistro(dynamic workbook)
        {
            int maxId = 0;
            foreach (dynamic sht in workbook.Worksheets)
            {
                if (!((string)sht.Name).StartsWith("Reg_")) continue;
                object[,] dados = ObterDadosAba(workbook, (string)sht.Name);
                if (dados == null || dados.GetLength(1) < 2) continue;
                // Indexing is 1-based and starts at 2, so the header row is skipped; cells that
                // are not integers are ignored, and 0 comes back when none are found.
                for (int r = 2; r <= dados.GetLength(0); r++)
                    if (int.TryParse(dados[r, 2]?.ToString()?.Trim(), out int val) && val > maxId) maxId = val;
            }
            return maxId;
        }

        private static void LimparAba(dynamic workbook, string sheetName)
        {
            foreach (dynamic sht in workbook.Worksheets)
            {
                if (sht.Name != sheetName) continue;
                int lr = sht.Cells.SpecialCells(11).Row;
                // Clears from row 2 to the row and column of SpecialCells(11), keeping the header;
                // only the first sheet with the name is touched.
                if (lr >= 2) sht.Range[sht.Cells[2, 1], sht.Cells[lr, sht.Cells.SpecialCells(11).Column]].ClearContents();
                return;
            }
        }
    }
}
