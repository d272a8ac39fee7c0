/*
 * Exports one worksheet of a workbook, reached by late binding, to fixed-width text files, one
 * record per data row. The rows are grouped by a key made of two fields, validade and filial, and
 * each group is written to its own file. R11/R12, R13 and R21 each have their own column layout,
 * built from the shared FormatString and FormatReais helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        /// <summary>
        /// Returns how many files were written, and 0 when the sheet is missing or has no data
        /// rows.
        /// </summary>
        private static int ExportarAba(dynamic activeWorkbook, string abaNome, string outputPath)
        {
            dynamic ws = null;
            foreach (dynamic sheet in activeWorkbook.Worksheets)
            {
                if (sheet.Name == abaNome) { ws = sheet; break; }
            }

            if (ws == null) return 0;

            // The row and column of the cell returned by SpecialCells(11) set the block that is
            // read, so the range always starts at the first column.
            int lastRow = ws.Cells.SpecialCells(11).Row;
            int lastCol = ws.Cells.SpecialCells(11).Column;

            if (lastRow < 2) return 0;

            // Row 1 is skipped as a header. The array from Range.Value is 1-based, which is why
            // the loop below starts at 1.
            object[,] data = ws.Range[ws.Cells[2, 1], ws.Cells[lastRow, lastCol]].Value;
            if (data == null) return 0;

            var grupos = new Dictionary<string, List<string>>();

            for (int i = 1; i <= data.GetUpperBound(0); i++)
            {
                string line = "";
                string validade = "";
                string filial = "";

                // R11 and R12 share one layout. Columns 5 and 6 become filial and validade, and
                // they are also written into the record.
                if (abaNome == "R11" || abaNome == "R12")
                {
                    filial = FormatString(data[i, 5], 4);
                    validade = FormatString(data[i, 6], 2);
                    line += FormatString(data[i, 1], 3);
                    line += FormatString(data[i, 2], 14, true, false);
                    line += FormatString(data[i, 3], 14, false, true);
                    line += FormatString(data[i, 4], 14, true, false);
                    line += filial + validade;
                    line += FormatString(data[i, 7], 1);
                    line += FormatString(data[i, 8], 4).Replace(".", "");
                    line += FormatReais(data[i, 9], 14);
                    line += FormatReais(data[i, 10], 14);
                    line += FormatReais(data[i, 11], 14);
                    line += FormatReais(data[i, 12], 14);
                }
                else if (abaNome == "R13")
                {
                    string pafDt = FormatString(data[i, 8], 8).Replace("/", "").Replace("-", "");
                    string pafVal = FormatString(data[i, 9], 8).Replace("/", "").Replace("-", "");
                    
                    // R13 takes validade and filial from the separator-free column 9 value, or
                    // from column 8 if that one is too short. For example, "01032024" gives
                    // validade "03" and filial "2024". If neither value has 8 characters, it uses
                    // "01" and "2000".
                    if (pafVal.Length >= 8) { validade = pafVal.Substring(2, 2); filial = pafVal.Substring(4, 4); }
                    else if (pafDt.Length >= 8) { validade = pafDt.Substring(2, 2); filial = pafDt.Substring(4, 4); }
                    else { validade = "01"; filial = "2000"; }

                    line += FormatString(data[i, 1], 3);
                    line += FormatString(data[i, 2], 14, true, false);
                    line += FormatString(data[i, 3], 14, false, true);
                    line += FormatString(data[i, 4], 14, true, false);
                    line += FormatString(data[i, 5], 14, true, false);
                    line += FormatString(data[i, 6], 9, true, false);
                    line += FormatString(data[i, 7], 3, true, false);
                    line += pafDt;
                    line += FormatString(data[i, 9], 8).Replace("/", "").Replace("-", "");
                    line += FormatString(data[i, 10], 4).Replace(".", "");
                    line += FormatReais(data[i, 11], 14);
                    line += FormatReais(data[i, 12], 14);
                    line += FormatReais(data[i, 13], 14);
                }
                else if (abaNome == "R21")
                {
                    filial = FormatString(data[i, 5], 4);
                    validade = FormatString(data[i, 6], 2);
                    line += FormatString(data[i, 1], 3);
                    line += FormatString(data[i, 2], 14, true, false);
                    line += FormatString(data[i, 3], 14, false, true);
                    line += FormatString(data[i, 4], 14, true, false);
                    line += filial + validade;
                    line += FormatString(data[i, 7], 1);
                    line += FormatString(data[i, 8], 1);
                    // Columns 9 to 18 each add a 14-character amount to the record.
                    for (int c = 9; c <= 18; c++) line += FormatReais(data[i, c], 14);
                }

                // A sheet name that matches no branch leaves the line empty, so no row is stored
                // and the method returns 0.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Rows with the same validade and filial go into one list, so each pair
                    // produces one file.
                    string key = validade + "_" + filial;
                    if (!grupos.ContainsKey(key)) grupos[key] = new List<string>();
                    grupos[key].Add(line);
                }
            }

            int count = 0;
            foreach (var grupo in grupos)
            {
                string fullName = abaNome + "_" + grupo.Key + ".txt";
                // Files are named sheet_validade_filial.txt and written in ISO-8859-1, one record
                // per line. A file that already exists with that name is replaced.
                File.WriteAllLines(Path.Combine(outputPath, fullName), grupo.Value, Encoding.GetEncoding("iso-8859-1"));
                count++;
            }

            return count;
        }
    }
}
