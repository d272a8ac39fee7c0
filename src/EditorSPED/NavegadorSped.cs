/*
 * Lists Reg_C100 rows of the active Excel workbook, with columns 5, 6 and 9 equal to "0", "1" and
 * "00", that have no matching Reg_C170 row. It first builds a set of keys from Reg_C170, then
 * scans Reg_C100 against that set and passes the unmatched rows to EscreverRelatorio as a report
 * named "Notas_Sem_C170". Errors are logged and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        public static void ListarNotasEntradaSemC170()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                // With no open workbook the method returns silently, with no message.
                if (wb == null) return;

                dynamic wsC100 = FindSheet(wb, "Reg_C100");
                if (wsC100 == null) { MessageBox.Show("A aba 'Reg_C100' não foi encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Stays empty when Reg_C170 is absent, so every selected Reg_C100 row is then
                // reported.
                HashSet<string> c170ReferenceKeys = new HashSet<string>();
                dynamic wsC170 = FindSheet(wb, "Reg_C170");
                if (wsC170 != null)
                {
                    int lastRowC170 = wsC170.Cells.SpecialCells(11).Row;
                    if (lastRowC170 >= 2)
                    {
                        // The block starts at row 1, so indices match sheet rows and the loop
                        // starts at 2 to skip the header.
                        object[,] data170 = wsC170.Range[wsC170.Cells[1, 1], wsC170.Cells[lastRowC170, 3]].Value;
                        for (int i = 2; i <= lastRowC170; i++)
                        {
                            string id170 = data170[i, 1]?.ToString()?.Trim() ?? "";
                            string num170 = data170[i, 3]?.ToString()?.Trim() ?? "";
                            // The key joins column 1 and column 3 with "|", for example "5|1234".
                            // Rows with an empty column 3 add no key.
                            if (!string.IsNullOrEmpty(num170)) c170ReferenceKeys.Add(id170 + "|" + num170);
                        }
                    }
                }

                int lastRow = wsC100.Cells.SpecialCells(11).Row;
                int lastCol = wsC100.Cells.SpecialCells(11).Column;
                // Column 15 is read below, so narrower sheets end silently.
                if (lastRow < 2 || lastCol < 15) return;

                object[,] dataC100 = wsC100.Range[wsC100.Cells[1, 1], wsC100.Cells[lastRow, lastCol]].Value;
                List<object[]> resultados = new List<object[]>();

                for (int i = 2; i <= lastRow; i++)
                {
                    string indOper = dataC100[i, 5]?.ToString()?.Trim() ?? "";
                    string indEmit = dataC100[i, 6]?.ToString()?.Trim() ?? "";
                    string codSit = dataC100[i, 9]?.ToString()?.Trim() ?? "";

                    if (indOper == "0" && indEmit == "1" && codSit == "00")
                    {
                        string idSped = dataC100[i, 1]?.ToString()?.Trim() ?? "";
                        string serie = dataC100[i, 2]?.ToString()?.Trim() ?? "";
                        // The Reg_C100 key uses column 2 in the place of Reg_C170's column 3. A
                        // row is reported only when that exact string is missing from the set.
                        if (!c170ReferenceKeys.Contains(idSped + "|" + serie))
                        {
                            // ID_SPED, ID_REGISTRO, SERIE, NUM_DOC, CHV_NFE, DT_DOC, VL_DOC
                            resultados.Add(new object[] { idSped, serie, dataC100[i, 10]?.ToString() ?? "", dataC100[i, 11]?.ToString() ?? "", dataC100[i, 12]?.ToString() ?? "", dataC100[i, 13]?.ToString() ?? "", dataC100[i, 15]?.ToString() ?? "" });
                        }
                    }
                }

                // When nothing is found, an information message replaces the report.
                if (resultados.Count == 0) { MessageBox.Show("Todas as notas de entrada de terceiros (IND_EMIT=1) possuem itens no Reg_C170!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                EscreverRelatorio("Notas_Sem_C170", new[] { "ID_SPED", "ID_REGISTRO", "Série", "Número", "Chave NF-e", "Data Doc", "Valor Doc" }, resultados);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao identificar notas sem C170.");
                MessageBox.Show("Erro ao identificar notas sem C170: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
