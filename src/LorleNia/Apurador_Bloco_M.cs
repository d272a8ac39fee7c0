/*
 * Writes a table into a named worksheet of an Excel workbook through late-bound COM calls,
 * creating the sheet when it is missing. Data from earlier runs below row 1 is cleared, the header
 * row is written and styled, and all rows are then written at once as text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using System.Linq;
using LorleNia;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        // --- MÉTODO DE GUARDA DO EXCEL EXPORTADO (ESTETIZADO) ---
        private static void GravarAba(dynamic wbAtivo, string sheetName, string[] cabecalhos, List<object[]> listaLinhas)
        {
            dynamic wsTarget = null;
            // Looking up a sheet name that does not exist throws, so the empty catch leaves null
            // and the sheet is created below.
            try { wsTarget = wbAtivo.Sheets[sheetName]; } catch { }

            if (wsTarget == null) {
                wsTarget = wbAtivo.Sheets.Add(After: wbAtivo.Sheets[wbAtivo.Sheets.Count]);
                wsTarget.Name = sheetName;
            }

            // 1. ESCRITA DE DADOS
            int ultimaLinha = (int)(wsTarget.UsedRange.Rows.Count + wsTarget.UsedRange.Row - 1);
            // Taking the larger of the header width and the used width means leftover columns from
            // a wider earlier table are also cleared.
            int ultimaColuna = (int)Math.Max(cabecalhos.Length, wsTarget.UsedRange.Columns.Count + wsTarget.UsedRange.Column - 1);
            // Row 1 is never cleared, so only the data area is emptied.
            if (ultimaLinha > 1) wsTarget.Range[wsTarget.Cells[2, 1], wsTarget.Cells[ultimaLinha, ultimaColuna]].ClearContents(); 

            for (int i = 0; i < cabecalhos.Length; i++) wsTarget.Cells[1, i + 1].Value = cabecalhos[i];

            // 2. DESIGN PADRÃO LORLENIA 
            int corHeader = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
            int corTexto = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            int corBorda = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#CBD5E1"));

            dynamic rngHeader = wsTarget.Range[wsTarget.Cells[1, 1], wsTarget.Cells[1, cabecalhos.Length]];
            rngHeader.Font.Bold = true;
            rngHeader.Font.Name = "Segoe UI";
            rngHeader.Font.Size = 10;
            rngHeader.Font.Color = corTexto;
            rngHeader.Interior.Color = corHeader;
            rngHeader.VerticalAlignment = -4108; 
            rngHeader.Borders.Color = corBorda;
            wsTarget.Rows[1].RowHeight = 26;

            if (listaLinhas.Count > 0) {
                int rowsCount = listaLinhas.Count;
                int colsCount = cabecalhos.Length;
                
                // The 2D array lets one Value assignment fill the whole range. Values past the
                // header count are dropped, and short rows leave empty cells.
                object[,] dataArray = new object[rowsCount, colsCount];
                for (int i = 0; i < rowsCount; i++) {
                    object[] row = listaLinhas[i];
                    for (int j = 0; j < colsCount && j < row.Length; j++) dataArray[i, j] = row[j];
                }
                
                // For 2 rows and 3 headers this is A2:C3.
                dynamic destRange = wsTarget.Range[wsTarget.Cells[2, 1], wsTarget.Cells[rowsCount + 1, colsCount]];
                // The text format is set before Value so Excel keeps the values as written.
                destRange.NumberFormat = "@"; // Blindagem para evitar erro de formato no Excel
                destRange.Value = dataArray;

                try { wsTarget.Columns.AutoFit(); } catch { }
            }
        }
    }
}
