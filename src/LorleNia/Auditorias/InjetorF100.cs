/*
 * Brings a sheet of pending F100 rows from a workbook the user picks into the active workbook,
 * then turns each of its data rows into new Reg_0150, Reg_0200 and Reg_F100 records. The company
 * id in each row is looked up in Reg_0140 and Reg_F010 to fill each record's third field. Existing
 * Reg_0150 and Reg_0200 sheets supply used codes, so a code is never added twice, and their ids
 * raise a running counter. Every new record takes the next id from that counter, and the three
 * lists are passed to EscreverNaAba only after all rows are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class InjetorF100
    {
        public static void ExecutarInjecaoF100()
        {
            try
            {
                dynamic xl = ExcelDnaUtil.Application;
                dynamic wb = xl.ActiveWorkbook;
                if (wb == null) return;

                // Only the first returned path is opened; with no selection the method ends before
                // anything is changed.
                string[] files = Dialogos.SelecionarArquivos("Selecione a Planilha Padrão F100", "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls");
                if (files == null || files.Length == 0) return;

                // Screen updating is turned back on both after the copy and in the catch block.
                xl.ScreenUpdating = false;

                dynamic targetWb = xl.Workbooks.Open(files[0]);
                dynamic targetWs1 = targetWb.Worksheets[1];

                // The first sheet of the opened file is the fallback; otherwise the first sheet
                // whose name starts with "Faltam_F100" is used.
                dynamic dest = targetWs1;
                foreach (dynamic sheet in targetWb.Worksheets)
                {
                    if (sheet.Name.StartsWith("Faltam_F100"))
                    {
                        dest = sheet;
                        break;
                    }
                }

                // The sheet is copied before the opened file is closed, and to the first position,
                // which is why Worksheets[1] is read just below.
                dest.Copy(Before: wb.Worksheets[1]);
                targetWb.Close(false);

                wb.Activate();
                dynamic formWs = wb.Worksheets[1];
                formWs.Activate();

                string sheetName = formWs.Name;
                xl.ScreenUpdating = true;

                // The name check runs after the copy, so the copied sheet stays in the workbook
                // even when the user answers No.
                if (!sheetName.StartsWith("Faltam_F100"))
                {
                    if (MessageBox.Show("A aba selecionada não parece ser a Planilha Padrão F100 (deve começar com 'Faltam_F100'). Deseja continuar?", "Atenção", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) return;
                }

                // UsedRange may not begin at row 1, so its offset is added back; a used range of
                // B3:D10 gives 8 + 3 - 1 = 10 as the last row.
                int rows = formWs.UsedRange.Rows.Count + formWs.UsedRange.Row - 1;
                int cols = formWs.UsedRange.Columns.Count + formWs.UsedRange.Column - 1;

                // A header row and at least one data row are needed.
                if (rows < 2) return;

                object[,] values = formWs.Range[formWs.Cells[1, 1], formWs.Cells[rows, cols]].Value;

                Dictionary<string, string> empresaMap = new Dictionary<string, string>();
                Dictionary<string, string> mapaF010 = new Dictionary<string, string>();
                // New ids start above 900000 or above the value ObterMaxIdRegistro returns,
                // whichever is larger.
                int maxId = Math.Max(900000, InjetorContribuicoes.ObterMaxIdRegistro(wb));

                // 1. Mapear empresas com base no Reg_0140 (pai de 0150/0200) e no Reg_F010 (pai do F100)
                foreach (dynamic ws in wb.Worksheets)
                {
                    // Both sheets are read the same way: column 1 holds the company id and column
                    // 2 the value stored for it.
                    if (ws.Name == "Reg_0140" || ws.Name == "Reg_F010")
                    {
                        var mapa = ws.Name == "Reg_0140" ? empresaMap : mapaF010;
                        try
                        {
                            int lastRow = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            object[,] regVal = ws.Range[ws.Cells[1, 1], ws.Cells[lastRow, 3]].Value;
                            for (int i = 2; i <= lastRow; i++)
                            {
                                string id = regVal[i, 1]?.ToString();
                                string cnpj = regVal[i, 2]?.ToString();
                                // Only the first row found for an id is kept, and blank ids or
                                // values are skipped.
                                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(cnpj) && !mapa.ContainsKey(id))
                                {
                                    mapa[id] = cnpj;
                                }
                            }
                        }
                        catch { }
                    }
                }

                List<string[]> r0150 = new List<string[]>();
                List<string[]> r0200 = new List<string[]>();
                List<string[]> rF100 = new List<string[]>();

                HashSet<string> existing0150 = new HashSet<string>();
                HashSet<string> existing0200 = new HashSet<string>();

                // Ler existentes nas abas
                foreach (dynamic ws in wb.Worksheets)
                {
                    string wsName = ws.Name;
                    try
                    {
                        if (wsName == "Reg_0150" || wsName == "Reg_0200")
                        {
                            int r = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            int c = ws.UsedRange.Columns.Count + ws.UsedRange.Column - 1;
                            if (r >= 2)
                            {
                                object[,] vals = ws.Range[ws.Cells[1, 1], ws.Cells[r, c]].Value;
                                for (int i = 2; i <= r; i++)
                                {
                                    // Column 2 holds each record's id, so the counter ends at the
                                    // highest numeric id found in either sheet.
                                    string idStr = vals[i, 2]?.ToString();
                                    int idVal;
                                    if (int.TryParse(idStr, out idVal) && idVal > maxId) maxId = idVal;

                                    if (wsName == "Reg_0150")
                                    {
                                        // Column 5 holds the code; a blank cell adds an empty
                                        // string to the set.
                                        existing0150.Add(vals[i, 5]?.ToString()?.Trim() ?? "");
                                    }
                                    else if (wsName == "Reg_0200")
                                    {
                                        existing0200.Add(vals[i, 5]?.ToString()?.Trim() ?? "");
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Montar dados
                for (int i = 2; i <= rows; i++)
                {
                    string idEmp = values[i, 1]?.ToString();
                    // A row with no company id is treated as company "1".
                    if (string.IsNullOrEmpty(idEmp)) idEmp = "1";

                    // An id missing from a map falls back to the first value the map enumerates,
                    // or to "0" when the map is empty.
                    string cnpjEmp = empresaMap.ContainsKey(idEmp) ? empresaMap[idEmp] : (empresaMap.Count > 0 ? empresaMap.Values.First() : "0");
                    string idF010 = mapaF010.ContainsKey(idEmp) ? mapaF010[idEmp] : (mapaF010.Count > 0 ? mapaF010.Values.First() : "0");

                    string cfop = values[i, 2]?.ToString() ?? "";
                    // A row is skipped only when both column 2 and column 9 are blank.
                    if (string.IsNullOrEmpty(cfop) && string.IsNullOrEmpty(values[i, 9]?.ToString() ?? "")) continue;

                    string codProdNcm = values[i, 3]?.ToString()?.Trim() ?? "";
                    string codProdSitTrib = values[i, 6]?.ToString()?.Trim() ?? "";
                    string desdObs = values[i, 8]?.ToString() ?? "";
                    string vlBcIpi = values[i, 9]?.ToString() ?? "";

                    // The set is updated at once, so a code repeated in later rows yields only one
                    // Reg_0150 record.
                    if (!string.IsNullOrEmpty(codProdNcm) && !existing0150.Contains(codProdNcm))
                    {
                        existing0150.Add(codProdNcm);
                        // Ids step by 10: from a counter of 900000, a row with a new code for each
                        // sheet gives 900010 to Reg_0150, 900020 to Reg_0200 and 900030 to
                        // Reg_F100.
                        maxId += 10;
                        r0150.Add(new string[] {
                            idEmp, maxId.ToString(), cnpjEmp, "0150", codProdNcm,
                            values[i, 4]?.ToString() ?? "", "", values[i, 5]?.ToString() ?? "", "", "", "", "", "", "", "", ""
                        });
                    }

                    // Reg_0200 is keyed on column 6 of the source row, not on column 3.
                    if (!string.IsNullOrEmpty(codProdSitTrib) && !existing0200.Contains(codProdSitTrib))
                    {
                        existing0200.Add(codProdSitTrib);
                        maxId += 10;
                        r0200.Add(new string[] {
                            idEmp, maxId.ToString(), cnpjEmp, "0200", codProdSitTrib,
                            values[i, 7]?.ToString() ?? "", "", "", "", "", "", "", "", "", ""
                        });
                    }

                    // Every row that is not skipped produces one Reg_F100 record, whether or not
                    // its codes were new.
                    maxId += 10;
                    // The third field is the Reg_F010 id rather than the company value, followed
                    // by source columns 2, 3, 6, 8 and 9 to 22, and a final null element.
                    rF100.Add(new string[] {
                        idEmp, maxId.ToString(), idF010, "F100", cfop, codProdNcm, codProdSitTrib, desdObs, vlBcIpi,
                        values[i, 10]?.ToString() ?? "", values[i, 11]?.ToString() ?? "", values[i, 12]?.ToString() ?? "",
                        values[i, 13]?.ToString() ?? "", values[i, 14]?.ToString() ?? "", values[i, 15]?.ToString() ?? "",
                        values[i, 16]?.ToString() ?? "", values[i, 17]?.ToString() ?? "", values[i, 18]?.ToString() ?? "",
                        values[i, 19]?.ToString() ?? "", values[i, 20]?.ToString() ?? "", values[i, 21]?.ToString() ?? "", values[i, 22]?.ToString() ?? "",
                        null
                    });
                }

                // Each list is passed to EscreverNaAba with the name of the sheet it belongs to.
                EscreverNaAba("Reg_0150", r0150, wb);
                EscreverNaAba("Reg_0200", r0200, wb);
                EscreverNaAba("Reg_F100", rF100, wb);

                MessageBox.Show("Registros F100 injetados com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ((dynamic)ExcelDnaUtil.Application).ScreenUpdating = true;
                // The error is logged before it is shown to the user.
                Logger.LogError(ex, "Erro na Injeção do F100.");
                MessageBox.Show("Ocorreu um erro ao injetar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
