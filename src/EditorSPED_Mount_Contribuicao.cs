/*
 * Exports grouped rows into a new Excel workbook, with one worksheet for each non-empty entry of
 * the dictionary, added in enumeration order. Column names for each group come from the map
 * returned by ExtrairCamposDoManual, keyed by the group name, with generic names as fallback.
 * Every sheet gets a styled header row, text-formatted data written in a single block, and a
 * frozen first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
        private static void GerarAbas(Dictionary<string, List<string[]>> abas, bool isFiscal = false)
        {
            // The isFiscal flag only picks which field-name map is loaded.
            var definitions = ExtrairCamposDoManual(isFiscal);
            
            dynamic wb = ExcelDnaUtil.Application.Workbooks.Add();
            bool primeiraAba = true;

            foreach (var kvp in abas)
            {
                string nomeAba = kvp.Key;
                var linhas = kvp.Value;

                // Empty groups produce no worksheet.
                if (linhas.Count == 0) continue;

                // Rows can be ragged: the sheet is as wide as the longest row, and shorter rows
                // leave their trailing cells null.
                int maxCols = linhas.Max(l => l.Length);
                int qtdRows = linhas.Count;
                object[,] dados = new object[qtdRows, maxCols];
                
                string[] headers = new string[maxCols];
                headers[0] = "ID_SPED";
                headers[1] = "ID_Registro";
                headers[2] = "ID_Pai";
                headers[3] = "REG";

                string[] nomesColunasEspecificos = null;
                if (definitions.ContainsKey(nomeAba)) {
                    nomesColunasEspecificos = definitions[nomeAba];
                }

                for (int c = 4; c < maxCols; c++)
                {
                    // The lookup is offset by three, so column 4 takes element 1 of the map.
                    // Without a match, column 4 is named CAMPO_03.
                    if (nomesColunasEspecificos != null && (c - 3) < nomesColunasEspecificos.Length)
                    {
                        headers[c] = nomesColunasEspecificos[c - 3];
                    }
                    else
                    {
                        headers[c] = $"CAMPO_{(c - 1):D2}"; 
                    }
                }

                for (int r = 0; r < qtdRows; r++)
                {
                    var linhaDados = linhas[r];
                    for (int c = 0; c < maxCols; c++)
                    {
                        if (c < linhaDados.Length) dados[r, c] = linhaDados[c];
                    }
                }

                dynamic ws;
                // The workbook is created with a sheet already in it, so the first group reuses
                // that sheet. Later groups are appended after the last sheet.
                if (primeiraAba)
                {
                    ws = wb.Worksheets[1]; 
                    primeiraAba = false;
                }
                else
                {
                    ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                }

                // Letters and digits are kept and cut to 25 characters, so "Reg_" plus the name
                // stays within Excel's 31-character limit for sheet names.
                string nomeSafe = new string(nomeAba.Where(c => char.IsLetterOrDigit(c)).ToArray());
                if (nomeSafe.Length > 25) nomeSafe = nomeSafe.Substring(0, 25);
                if (string.IsNullOrWhiteSpace(nomeSafe)) nomeSafe = "Desc";
                
                ws.Name = "Reg_" + nomeSafe;

                for(int c=0; c < headers.Length; c++) ws.Cells[1, c+1].Value = headers[c];

                dynamic h = ws.Range[ws.Cells[1, 1], ws.Cells[1, maxCols]];
                h.Font.Bold = true; h.Font.Name = "Segoe UI"; h.Font.Size = 10; h.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                h.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F")); h.VerticalAlignment = -4108;
                ws.Rows[1].RowHeight = 26;

                dynamic dataRange = ws.Range[ws.Cells[2, 1], ws.Cells[qtdRows + 1, maxCols]]; 
                // The text format is set before the values are written, so Excel stores them as
                // typed rather than converting them to numbers or dates.
                dataRange.NumberFormat = "@"; 
                dataRange.Value = dados;
                ws.Columns.AutoFit();

                // Freezing panes needs the sheet active in a window, and any failure here is
                // ignored so the export still finishes.
                try 
                {
                    ws.Activate(); dynamic janela = ws.Application.ActiveWindow; janela.SplitRow = 1; janela.FreezePanes = true;
                }
                catch {}
            }
        }
    }
}
