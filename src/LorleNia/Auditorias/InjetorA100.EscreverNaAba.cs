/*
 * Appends string rows to a named worksheet of a late-bound Excel workbook, first creating the
 * sheet with a bold header row if it is missing, then writing all rows in one range assignment as
 * text.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public partial class InjetorA100
    {
        private static void EscreverNaAba(string abaName, List<string[]> linhas, dynamic workbook)
        {
            if (linhas.Count == 0) return;

            dynamic ws = null;
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if (sheet.Name == abaName) { ws = sheet; break; }
            }

            if (ws == null)
            {
                // The new sheet goes after the last existing one, with headers 1–4 fixed here and
                // the rest from EscreverCabecalhoLayout.
                ws = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                ws.Name = abaName;

                ws.Cells[1, 1].Value = "ID_SPED"; 
                ws.Cells[1, 2].Value = "ID_Registro"; 
                ws.Cells[1, 3].Value = "ID_Pai"; 
                ws.Cells[1, 4].Value = "REG";
                EscreverCabecalhoLayout(ws, abaName);

                ws.Range[ws.Cells[1, 1], ws.Cells[1, 30]].Font.Bold = true;
            }

            // If UsedRange starts at row 1 with 5 rows, this gives 5, so new data starts at row 6.
            int ultimaLinha = ws.UsedRange.Row + ws.UsedRange.Rows.Count - 1;
            if (ultimaLinha < 1) ultimaLinha = 1;

            // The first row sets the column count, so every row needs at least this many entries
            // and any extras are dropped.
            int numCols = linhas[0].Length;
            object[,] dados = new object[linhas.Count, numCols];
            for (int i = 0; i < linhas.Count; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    dados[i, j] = linhas[i][j];
                }
            }

            dynamic rng = ws.Range[ws.Cells[ultimaLinha + 1, 1], ws.Cells[ultimaLinha + linhas.Count, numCols]];
            // Setting the text format before the values keeps Excel from converting strings such
            // as numeric codes.
            rng.NumberFormat = "@";
            rng.Value = dados;

            ws.Columns.AutoFit();
        }
    }
}
