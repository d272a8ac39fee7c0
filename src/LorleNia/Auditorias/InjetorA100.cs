/*
 * Copies a sheet from a workbook the user picks into the active workbook and turns each of its
 * data rows into new 0150, 0200, A100 and A170 rows. The source sheet is the first one whose name
 * starts with "Faltam_A100", or else its first sheet; it is placed in front of all other sheets.
 * Before building rows, the method reads Reg_0140 and Reg_A010 as code maps and reads Reg_0150,
 * Reg_0200, Reg_A100 and Reg_A170 for existing keys and the highest numeric id. All new rows draw
 * ids from one shared counter, and each list is passed to EscreverNaAba only after every source
 * row has been processed.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LorleNia.FuncUteis;

namespace LorleNia.Auditorias
{
    public partial class InjetorA100
    {
        public static void ExecutarInjecaoA100()
        {
            try
            {
                dynamic excelApp = ExcelDnaUtil.Application;
                dynamic wb = excelApp.ActiveWorkbook;

                // With no active workbook the method returns without any message.
                if (wb == null) return;

                var files = Dialogos.SelecionarArquivos("Selecione a Planilha Padrão A100", "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls");
                if (files == null || files.Length == 0) return;
                excelApp.ScreenUpdating = false;
                dynamic srcWb = excelApp.Workbooks.Open(files[0]);

                dynamic srcSheet = srcWb.Worksheets[1];
                foreach (dynamic sht in srcWb.Worksheets)
                    if (sht.Name.StartsWith("Faltam_A100")) { srcSheet = sht; break; }

                // Because the copy is inserted before the first sheet, Worksheets[1] below refers
                // to the copy. The source workbook is closed without saving.
                srcSheet.Copy(Before: wb.Worksheets[1]);
                srcWb.Close(false);
                wb.Activate();

                dynamic relbSheet = wb.Worksheets[1];
                relbSheet.Activate();
                string relbName = relbSheet.Name;
                excelApp.ScreenUpdating = true;

                // A sheet name without the expected prefix only asks the user; answering No ends
                // the run.
                if (!relbName.StartsWith("Faltam_A100") && System.Windows.Forms.MessageBox.Show("A aba selecionada não parece ser a Planilha Padrão A100 (deve começar com 'Faltam_A100'). Deseja continuar?", "Atenção", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.No)
                    return;

                // UsedRange may not start at row 1, so its offset is added to get the last used
                // row index: a used range starting at row 3 with 10 rows gives 12.
                int rowCount = relbSheet.UsedRange.Rows.Count + relbSheet.UsedRange.Row - 1;
                int colCount = relbSheet.UsedRange.Columns.Count + relbSheet.UsedRange.Column - 1;
                // A header row plus at least one data row is required.
                if (rowCount < 2) return;

                // The width is at least 17 columns because the row loop reads up to column 17. The
                // array is 1-based, like the sheet.
                object[,] relbSheetArray = relbSheet.Range[relbSheet.Cells[1, 1], relbSheet.Cells[rowCount, Math.Max(colCount, 17)]].Value;

                Dictionary<string, string> mapaCodigos = new Dictionary<string, string>();
                Dictionary<string, string> mapaA010 = new Dictionary<string, string>();
                // New ids start above this floor even when no sheet holds a larger id.
                int maxId0200 = 700000;

                foreach (dynamic ws in wb.Worksheets)
                {
                    if (ws.Name == "Reg_0140" || ws.Name == "Reg_A010")
                    {
                        // Both sheets are read the same way: column 1 maps to column 2, and the
                        // first row for a key wins because later duplicates are skipped.
                        var mapa = ws.Name == "Reg_0140" ? mapaCodigos : mapaA010;
                        try
                        {
                            int maxRow = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            object[,] dataC0100 = ws.Range[ws.Cells[1, 1], ws.Cells[maxRow, 3]].Value;
                            for (int r = 2; r <= maxRow; r++)
                            {
                                string oldVal = dataC0100[r, 1]?.ToString();
                                string newVal = dataC0100[r, 2]?.ToString();
                                if (!string.IsNullOrEmpty(oldVal) && !string.IsNullOrEmpty(newVal) && !mapa.ContainsKey(oldVal))
                                    mapa[oldVal] = newVal;
                            }
                        }
                        catch { }
                    }
                }

                List<string[]> r0150 = new List<string[]>();
                List<string[]> r0200 = new List<string[]>();
                List<string[]> rA100 = new List<string[]>();
                List<string[]> rA170 = new List<string[]>();
                HashSet<string> c0150 = new HashSet<string>(), c0200 = new HashSet<string>();
                Dictionary<string, string> cA100 = new Dictionary<string, string>();
                HashSet<string> cA170 = new HashSet<string>();

                foreach (dynamic ws in wb.Worksheets)
                {
                    string wsName = ws.Name;
                    try
                    {
                        if (wsName == "Reg_0150" || wsName == "Reg_0200" || wsName == "Reg_A100" || wsName == "Reg_A170")
                        {
                            int maxRow = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            int maxCol = ws.UsedRange.Column + ws.UsedRange.Columns.Count - 1;

                            if (maxRow >= 2)
                            {
                                object[,] dArr = ws.Range[ws.Cells[1, 1], ws.Cells[maxRow, maxCol]].Value;

                                for (int r = 2; r <= maxRow; r++)
                                {
                                    string idStr = dArr[r, 2]?.ToString();
                                    // The id in column 2 of any of the four sheets can raise the
                                    // counter, so new ids stay above every existing one.
                                    if (int.TryParse(idStr, out int parsedId) && parsedId > maxId0200) maxId0200 = parsedId;

                                    if (wsName == "Reg_0150")
                                        c0150.Add(dArr[r, 5]?.ToString()?.Trim() ?? "");
                                    else if (wsName == "Reg_0200")
                                        c0200.Add(dArr[r, 5]?.ToString()?.Trim() ?? "");
                                    else if (wsName == "Reg_A100")
                                    {
                                        string serv = dArr[r, 7]?.ToString()?.Trim() ?? "";
                                        string cst = dArr[r, 11]?.ToString()?.Trim() ?? "";
                                        string hash = serv + "_" + cst;
                                        // The existing A100 key joins column 7 and column 11 with
                                        // "_", and maps to that row's id.
                                        if (!string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(idStr)) cA100[hash] = idStr;
                                    }
                                    else if (wsName == "Reg_A170")
                                    {
                                        string ind_oper = dArr[r, 3]?.ToString() ?? "";
                                        string item_id = dArr[r, 5]?.ToString() ?? "";
                                        // The existing A170 key is column 3 (the parent A100 id),
                                        // then "|" and the trimmed column 5.
                                        if (!string.IsNullOrEmpty(ind_oper) && !string.IsNullOrEmpty(item_id)) cA170.Add(ind_oper + "|" + item_id.Trim());
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The larger of the local maximum and the one from InjetorContribuicoes is used.
                maxId0200 = Math.Max(maxId0200, InjetorContribuicoes.ObterMaxIdRegistro(wb));
                // This is declared outside the loop and holds the A100 id that the current row's
                // A170 row will point to.
                string ind_oper_par = "";

                for (int i = 2; i <= rowCount; i++)
                {
                    // A null or empty column 1 both default to "1".
                    string viFabrica = relbSheetArray[i, 1]?.ToString() ?? "1";
                    if (string.IsNullOrEmpty(viFabrica)) viFabrica = "1";

                    // If a key is missing, the first value the dictionary enumerates is used, or
                    // "0" if the map is empty.
                    string codPlanilha = mapaCodigos.ContainsKey(viFabrica) ? mapaCodigos[viFabrica] : (mapaCodigos.Count > 0 ? mapaCodigos.Values.First() : "0");
                    string codA010 = mapaA010.ContainsKey(viFabrica) ? mapaA010[viFabrica] : (mapaA010.Count > 0 ? mapaA010.Values.First() : "0");

                    string cfop = relbSheetArray[i, 3]?.ToString()?.Trim() ?? "";
                    string cst = relbSheetArray[i, 4]?.ToString()?.Trim() ?? "";
                    string cod_club = relbSheetArray[i, 5]?.ToString()?.Trim() ?? "";
                    string nome_cliente = relbSheetArray[i, 6]?.ToString()?.Trim() ?? "";

                    // Rows without a value in column 3 produce no records.
                    if (string.IsNullOrEmpty(cfop)) continue;

                    string cod_participante_final = "";
                    if (!string.IsNullOrEmpty(cod_club))
                    {
                        // Only digits are kept, so "12.345.678/0001-90" becomes
                        // "CLI_12345678000190". Without column 5, the column 3 value is used
                        // instead.
                        string digitos = new string(cod_club.Where(char.IsDigit).ToArray());
                        cod_participante_final = "CLI_" + digitos;
                    }
                    else
                        cod_participante_final = "CLI_" + cfop;

                    // The item code is fixed, so a run adds at most one 0200 row.
                    string cod_item = "SERV_01";
                    string chave_a100 = cod_participante_final + "_" + cfop;

                    // Parceiro (0150)
                    if (!string.IsNullOrEmpty(cod_participante_final) && !c0150.Contains(cod_participante_final))
                    {
                        c0150.Add(cod_participante_final);
                        // Each new row of any type takes the counter plus 10. Starting from
                        // 700000, the first new participant gets 700010 and the item gets 700020.
                        maxId0200 += 10; string idStr = maxId0200.ToString();
                        // The raw column 5 value goes to the eighth field when it is 14 characters
                        // long and to the ninth when it is 11.
                        r0150.Add(new string[] { viFabrica, idStr, codPlanilha, "0150", cod_participante_final, string.IsNullOrEmpty(nome_cliente) ? "Participante " + cod_participante_final : nome_cliente, "", cod_club.Length == 14 ? cod_club : "", cod_club.Length == 11 ? cod_club : "", "", "", "", "", "", "", "" });
                    }

                    // Item (0200)
                    if (!string.IsNullOrEmpty(cod_item) && !c0200.Contains(cod_item))
                    {
                        c0200.Add(cod_item);
                        maxId0200 += 10; string idStr = maxId0200.ToString();
                        r0200.Add(new string[] { viFabrica, idStr, codPlanilha, "0200", cod_item, "Serviço Adicionado", "", "", "", "09", "", "", "", "", "" });
                    }

                    // A100
                    if (!string.IsNullOrEmpty(chave_a100) && !cA100.ContainsKey(chave_a100))
                    {
                        // A new A100 id is recorded under its key so that later rows with the same
                        // participant and column 3 reuse it.
                        maxId0200 += 10; ind_oper_par = maxId0200.ToString();
                        cA100[chave_a100] = ind_oper_par;
                        string p_vi_fabrica = relbSheetArray[i, 2]?.ToString() ?? "0";
                        // A column 2 value of "1" gives "0"; anything else gives "1".
                        string p_vi_municipio = p_vi_fabrica == "1" ? "0" : "1";
                        rA100.Add(new string[] { viFabrica, ind_oper_par, codA010, "A100", p_vi_fabrica, p_vi_municipio, cod_participante_final, "00", "", "", cfop, "", cst, cst, relbSheetArray[i, 7]?.ToString() ?? "", "", "", relbSheetArray[i, 9]?.ToString() ?? "", relbSheetArray[i, 11]?.ToString() ?? "", relbSheetArray[i, 13]?.ToString() ?? "", relbSheetArray[i, 15]?.ToString() ?? "", "" });
                    }
                    else if (!string.IsNullOrEmpty(chave_a100)) ind_oper_par = cA100[chave_a100];

                    // A170
                    string chaveA170 = ind_oper_par + "|1";
                    // Only one A170 row is added per A100 id, whether that id already existed in
                    // Reg_A170 or was created in this run. The key matches the "1" written to the
                    // fifth field.
                    if (!cA170.Contains(chaveA170))
                    {
                        cA170.Add(chaveA170);
                        maxId0200 += 10; string idStr = maxId0200.ToString();
                        rA170.Add(new string[] { viFabrica, idStr, ind_oper_par, "A170", "1", cod_item, "", relbSheetArray[i, 7]?.ToString() ?? "", "", relbSheetArray[i, 16]?.ToString() ?? "", "0", relbSheetArray[i, 8]?.ToString() ?? "", relbSheetArray[i, 9]?.ToString() ?? "", relbSheetArray[i, 10]?.ToString() ?? "", relbSheetArray[i, 11]?.ToString() ?? "", relbSheetArray[i, 12]?.ToString() ?? "", relbSheetArray[i, 13]?.ToString() ?? "", relbSheetArray[i, 14]?.ToString() ?? "", relbSheetArray[i, 15]?.ToString() ?? "", relbSheetArray[i, 17]?.ToString() ?? "", "" });
                    }
                }

                // Writing happens only after all lists are built, so an exception before this
                // point leaves the Reg_ sheets unchanged.
                EscreverNaAba("Reg_0150", r0150, wb);
                EscreverNaAba("Reg_0200", r0200, wb);
                EscreverNaAba("Reg_A100", rA100, wb);
                EscreverNaAba("Reg_A170", rA170, wb);

                System.Windows.Forms.MessageBox.Show("Registros A100 injetados com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex) 
            { 
                ((dynamic)ExcelDnaUtil.Application).ScreenUpdating = true;
                Utils.Logger.LogError(ex, "Erro na Injeção do A100."); 
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro ao injetar: " + ex.Message, "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
