/*
 * Renumbers column 5 of the "Reg_C170" worksheet so each row carries its 1-based position within
 * its group in itensPorC100, matching rows by the id in column 2. The sheet is read as one array,
 * compared in memory, and written back once if anything changed.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
                private static void AtualizarAbaExcelC170(dynamic workbook, Dictionary<string, List<SpedRow>> itensPorC100)
        {
            if (workbook == null)
            {
                return;
            }

            dynamic abaExcelC170 = null;
            foreach (dynamic ws in workbook.Worksheets)
            {
                if (ws.Name == "Reg_C170")
                {
                    abaExcelC170 = ws;
                    break;
                }
            }

            if (abaExcelC170 == null)
            {
                return;
            }

            int ultimoExcelLinha = abaExcelC170.Cells.SpecialCells(11).Row;
            int ultimoExcelColuna = abaExcelC170.Cells.SpecialCells(11).Column;
            // Stops unless there is a data row below row 1 and column 5 lies inside the used area.
            if (ultimoExcelLinha < 2 || ultimoExcelColuna < 5)
            {
                return;
            }

            Dictionary<string, string> novoCodigoPorIdRegistro = new Dictionary<string, string>();
            foreach (KeyValuePair<string, List<SpedRow>> kvp in itensPorC100)
            {
                List<SpedRow> itens = kvp.Value;
                for (int i = 0; i < itens.Count; i++)
                {
                    // Numbering restarts at 1 in each group, so a group of three gives "1", "2",
                    // "3". An id appearing in several groups keeps its number from the last one.
                    novoCodigoPorIdRegistro[itens[i].IdRegistro] = (i + 1).ToString();
                }
            }

            dynamic intervalo = abaExcelC170.Range[abaExcelC170.Cells[1, 1], abaExcelC170.Cells[ultimoExcelLinha, ultimoExcelColuna]];
            // Reading a multi-cell range gives a 1-based array, so grade[r, c] matches sheet row
            // r, column c.
            object[,] grade = intervalo.Value;
            bool houveMudanca = false;

            for (int r = 2; r <= ultimoExcelLinha; r++)
            {
                string idRegistro = grade[r, 2]?.ToString() ?? "";
                if (string.IsNullOrEmpty(idRegistro))
                {
                    continue;
                }

                string novoCodigo;
                if (!novoCodigoPorIdRegistro.TryGetValue(idRegistro, out novoCodigo))
                {
                    // Rows whose id belongs to no group keep their current value.
                    continue;
                }

                string atual = grade[r, 5]?.ToString() ?? "";
                if (atual != novoCodigo)
                {
                    grade[r, 5] = novoCodigo;
                    houveMudanca = true;
                }
            }

            if (houveMudanca)
            {
                // Writes the whole array back in one assignment.
                intervalo.Value = grade;
            }
        }
    }
}
