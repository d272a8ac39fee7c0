/*
 * Takes an exported workbook of missing records, copies its relevant sheet to the front of the
 * open SPED workbook, and turns its rows into new rows for the Reg_0150, Reg_0190, Reg_0200,
 * Reg_C100 and Reg_C170 sheets. Sheets whose names begin Faltam_F100, Faltam_A100 or Faltam_D100
 * are handed to their own injectors instead. The SPED sheets are read first to collect the keys
 * and ids already present. Source rows are then walked once, skipping anything already known and
 * numbering each new row from one shared counter. The collected rows are written back sheet by
 * sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public partial class InjetorContribuicoes
    {
        /// <summary>
        /// Returns true when rows were built and written or when a specialised injector was
        /// started, and false on missing input, refusal, no data or any exception. When silencioso
        /// is set, no dialogs are shown and a file with no sheet named Faltam_* is rejected instead
        /// of falling back to its first sheet.
        /// </summary>
        public static bool ExecutarInjecaoDeArquivo(dynamic spedWorkbook, string filePath, bool silencioso = false)
        {
            try
            {
                dynamic excelApp = ExcelDna.Integration.ExcelDnaUtil.Application;
                if (spedWorkbook == null || string.IsNullOrEmpty(filePath)) return false;

                bool telaPausada = true;
                // Keeps the current screen-updating setting so it can be put back later; if
                // reading it fails, true is assumed.
                try { telaPausada = excelApp.ScreenUpdating; } catch {}
                excelApp.ScreenUpdating = false;

                // The source file is opened read-only and closed without saving, so it is never
                // modified.
                dynamic xmlWorkbook = excelApp.Workbooks.Open(filePath, ReadOnly: true);
                dynamic destAba = null;

                foreach (dynamic ws in xmlWorkbook.Worksheets)
                {
                    // The first sheet whose name begins with Faltam_ is taken; later matches are
                    // ignored.
                    if (ws.Name.ToString().StartsWith("Faltam_"))
                    {
                        destAba = ws;
                        break;
                    }
                }

                if (destAba == null)
                {
                    if (silencioso) {
                        xmlWorkbook.Close(false);
                        excelApp.ScreenUpdating = telaPausada;
                        return false;
                    }

                    // Outside silent mode, a file with no Faltam_ sheet still proceeds using its
                    // first sheet, and the name check further down decides whether to continue.
                    destAba = xmlWorkbook.Worksheets[1];
                }

                // Copying before sheet 1 makes the copy the SPED workbook's new first sheet, which
                // is why the next lines read Worksheets[1] as the injected sheet.
                destAba.Copy(Before: spedWorkbook.Worksheets[1]);
                xmlWorkbook.Close(false);

                spedWorkbook.Activate();
                dynamic abaAtiva = spedWorkbook.Worksheets[1];
                abaAtiva.Activate();
                string nomeAba = abaAtiva.Name;

                if (!silencioso) excelApp.ScreenUpdating = telaPausada;

                dynamic workbookSped = spedWorkbook;

                // The specialised injectors take no arguments; they are called only after the
                // copied sheet has been made the active sheet, and this method then stops.
                if (nomeAba.StartsWith("Faltam_F100"))
                {
                    InjetorF100.ExecutarInjecaoF100();
                    return true;
                }
                if (nomeAba.StartsWith("Faltam_A100"))
                {
                    InjetorA100.ExecutarInjecaoA100();
                    return true;
                }
                if (nomeAba.StartsWith("Faltam_D100"))
                {
                    InjetorD100.ExecutarInjecaoD100();
                    return true;
                }
                // In silent mode a sheet with an unexpected name aborts the run, though the copied
                // sheet stays in the SPED workbook; interactively the user may choose to go on.
                if (!nomeAba.StartsWith("Faltam_no_Contrib_"))
                {
                    if (silencioso) return false;
                    if (MessageBox.Show("A aba atual não parece ser a 'Planilha Padrão'. Deseja continuar?", "Atenção", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) return false;
                }

                // The last used row is the used range's row count plus its starting row minus one;
                // a used range starting at row 3 with 10 rows ends at row 12. Row 1 holds headers,
                // so a value below 2 means there are no data rows.
                int last2 = abaAtiva.UsedRange.Rows.Count + abaAtiva.UsedRange.Row - 1;
                int lastCol2 = abaAtiva.UsedRange.Columns.Count + abaAtiva.UsedRange.Column - 1;
                if (last2 < 2) return false;

                // Reading Value from a multi-cell range gives a 1-based two-dimensional array, so
                // every index below is [row, column] as on the sheet.
                object[,] srcArr2 = abaAtiva.Range[abaAtiva.Cells[1, 1], abaAtiva.Cells[last2, lastCol2]].Value;

                // Both maps link the company code in column 1 to the id in column 2: mapC010 is
                // filled from Reg_C010 and map0100 from Reg_0140. They supply the parent ids for
                // new C100 rows and for the other new rows.
                Dictionary<string, string> mapC010 = new Dictionary<string, string>();
                Dictionary<string, string> map0100 = new Dictionary<string, string>();

                // Shared id counter. It never goes below this floor, is raised to the largest
                // numeric id found in the SPED sheets, and grows by 10 for every row created.
                int max0400 = 500000;
                foreach (dynamic ws in workbookSped.Worksheets)
                {
                    string sheetName = ws.Name;
                    if (sheetName == "Reg_C010" || sheetName == "Reg_0140")
                    {
                        try
                        {
                            // Only columns 1 to 3 are read. Any failure on one of these sheets is
                            // swallowed, leaving its map partly filled or empty.
                            int lastTmp = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            object[,] ctArr = ws.Range[ws.Cells[1, 1], ws.Cells[lastTmp, 3]].Value;
                            for (int r = 2; r <= lastTmp; r++)
                            {
                                string emp = ctArr[r, 1]?.ToString();
                                string id = ctArr[r, 2]?.ToString();

                                if (!string.IsNullOrEmpty(emp) && !string.IsNullOrEmpty(id))
                                {
                                    // When a company appears more than once, its first id is kept.
                                    if (sheetName == "Reg_C010" && !mapC010.ContainsKey(emp)) mapC010[emp] = id;
                                    if (sheetName == "Reg_0140" && !map0100.ContainsKey(emp)) map0100[emp] = id;
                                }
                            }
                        }
                        catch {}
                    }
                }

                List<string[]> reg0150Rows = new List<string[]>();
                List<string[]> reg0190Rows = new List<string[]>();
                List<string[]> reg0200Rows = new List<string[]>();
                List<string[]> regC100Rows = new List<string[]>();
                List<string[]> regC170Rows = new List<string[]>();

                // These sets and the C100 map start from what the SPED sheets already contain. New
                // keys are added as rows are built, so the same participant, unit, item or note is
                // created at most once per run.
                HashSet<string> chave0150 = new HashSet<string>();
                HashSet<string> chave0190 = new HashSet<string>();
                HashSet<string> chave0200 = new HashSet<string>();
                Dictionary<string, string> chaveC100 = new Dictionary<string, string>();
                HashSet<string> chaveC170 = new HashSet<string>();

                foreach (dynamic ws in workbookSped.Worksheets)
                {
                    string sheetName = ws.Name;
                    try
                    {
                        if (sheetName == "Reg_0150" || sheetName == "Reg_0190" || sheetName == "Reg_0200" || sheetName == "Reg_C100" || sheetName == "Reg_C170")
                        {
                            int lastTmp = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            int lastColTmp = ws.UsedRange.Columns.Count + ws.UsedRange.Column - 1;
                            if (lastTmp >= 2)
                            {
                                object[,] ctArr = ws.Range[ws.Cells[1, 1], ws.Cells[lastTmp, lastColTmp]].Value;

                                // Column 12 is the default note-key column; for Reg_C100 it is
                                // replaced by the column whose header is exactly CHV_NFE, if there
                                // is one.
                                int colChave = 12;
                                if (sheetName == "Reg_C100")
                                {
                                    for (int c = 1; c <= lastColTmp; c++)
                                    {
                                        if (ctArr[1, c]?.ToString() == "CHV_NFE")
                                        {
                                            colChave = c;
                                            break;
                                        }
                                    }
                                }

                                for (int r = 2; r <= lastTmp; r++)
                                {
                                    string id = ctArr[r, 2]?.ToString();
                                    int idNum;
                                    // Ids from all five sheets are compared, so new ids start
                                    // above every existing numeric id; ids that are not integers
                                    // are ignored.
                                    if (int.TryParse(id, out idNum) && idNum > max0400) max0400 = idNum;

                                    if (sheetName == "Reg_0150")
                                    {
                                        // Column 5 holds the key for Reg_0150, Reg_0190 and
                                        // Reg_0200. Empty cells add an empty string, which is
                                        // harmless because empty source codes are never looked up.
                                        chave0150.Add(ctArr[r, 5]?.ToString() ?? "");
                                    }
                                    else if (sheetName == "Reg_0190")
                                    {
                                        chave0190.Add(ctArr[r, 5]?.ToString() ?? "");
                                    }
                                    else if (sheetName == "Reg_0200")
                                    {
                                        chave0200.Add(ctArr[r, 5]?.ToString() ?? "");
                                    }
                                    else if (sheetName == "Reg_C100")
                                    {
                                        string chv = ctArr[r, colChave]?.ToString() ?? "";
                                        chv = chv.Trim();
                                        // Keys are trimmed so they match the trimmed keys from the
                                        // source sheet; a key seen twice keeps the id of its last
                                        // row.
                                        if (!string.IsNullOrEmpty(chv) && !string.IsNullOrEmpty(id)) chaveC100[chv] = id;
                                    }
                                    else if (sheetName == "Reg_C170")
                                    {
                                        string pai = ctArr[r, 3]?.ToString() ?? "";
                                        string numItem = ctArr[r, 5]?.ToString() ?? "";
                                        // Item lines are keyed as parent id, pipe, trimmed item
                                        // number, the same format built for source rows further
                                        // down.
                                        if (!string.IsNullOrEmpty(pai) && !string.IsNullOrEmpty(numItem)) chaveC170.Add(pai + "|" + numItem.Trim());
                                    }
                                }
                            }
                        }
                    }
                    catch {}
                }

                // The counter also takes into account the value returned by ObterMaxIdRegistro for
                // the whole workbook.
                max0400 = Math.Max(max0400, ObterMaxIdRegistro(workbookSped));
                // Holds the C100 id for the current source row, either just created or already
                // known, so its item line can point to that note.
                string dynBaseId = "";

                for (int r = 2; r <= last2; r++)
                {
                    string rEmp = srcArr2[r, 1]?.ToString();
                    // A row with no company code is treated as company "1". When the company is
                    // not in a map, some entry of that map is used instead, and "0" if the map is
                    // empty.
                    if (string.IsNullOrEmpty(rEmp)) rEmp = "1";
                    string fMap = mapC010.ContainsKey(rEmp) ? mapC010[rEmp] : (mapC010.Count > 0 ? mapC010.Values.First() : "0");
                    string fPart = map0100.ContainsKey(rEmp) ? map0100[rEmp] : (map0100.Count > 0 ? map0100.Values.First() : "0");

                    string rChave = srcArr2[r, 3]?.ToString() ?? "";
                    rChave = rChave.Trim();
                    // Rows without a note key in column 3 are skipped entirely, including their
                    // participant, unit and item data.
                    if (string.IsNullOrEmpty(rChave)) continue;

                    string rReg      = srcArr2[r, 2]?.ToString() ?? "";
                    string r0150Cod  = srcArr2[r, 6]?.ToString() ?? "";
                    string rCodItem  = srcArr2[r, 39]?.ToString() ?? "";
                    string rUnid     = srcArr2[r, 54]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(r0150Cod) && !chave0150.Contains(r0150Cod))
                    {
                        chave0150.Add(r0150Cod);
                        // Worked numbers: with the counter at 500000, a first row that brings a
                        // new participant, unit, item, note and item line receives ids 500010,
                        // 500020, 500030, 500040 and 500050 in that order.
                        max0400 = max0400 + 10;
                        reg0150Rows.Add(new string[] {
                            rEmp, max0400.ToString(), fPart, "0150", r0150Cod,
                            srcArr2[r, 28]?.ToString() ?? "", srcArr2[r, 29]?.ToString() ?? "",
                            srcArr2[r, 30]?.ToString() ?? "", srcArr2[r, 31]?.ToString() ?? "",
                            srcArr2[r, 32]?.ToString() ?? "", srcArr2[r, 33]?.ToString() ?? "",
                            srcArr2[r, 34]?.ToString() ?? "", srcArr2[r, 35]?.ToString() ?? "",
                            srcArr2[r, 36]?.ToString() ?? "", srcArr2[r, 37]?.ToString() ?? "",
                            srcArr2[r, 38]?.ToString() ?? ""
                        });
                    }

                    if (!string.IsNullOrEmpty(rUnid) && !chave0190.Contains(rUnid))
                    {
                        chave0190.Add(rUnid);
                        max0400 = max0400 + 10;
                        // A unit row holds the code from column 54 and a text from column 86.
                        reg0190Rows.Add(new string[] {
                            rEmp, max0400.ToString(), fPart, "0190", rUnid,
                            srcArr2[r, 86]?.ToString() ?? ""
                        });
                    }

                    if (!string.IsNullOrEmpty(rCodItem) && !chave0200.Contains(rCodItem))
                    {
                        chave0200.Add(rCodItem);
                        max0400 = max0400 + 10;
                        reg0200Rows.Add(new string[] {
                            rEmp, max0400.ToString(), fPart, "0200", rCodItem,
                            srcArr2[r, 40]?.ToString() ?? "", srcArr2[r, 41]?.ToString() ?? "",
                            srcArr2[r, 42]?.ToString() ?? "", srcArr2[r, 43]?.ToString() ?? "",
                            srcArr2[r, 44]?.ToString() ?? "", srcArr2[r, 45]?.ToString() ?? "",
                            srcArr2[r, 46]?.ToString() ?? "", srcArr2[r, 47]?.ToString() ?? "",
                            srcArr2[r, 48]?.ToString() ?? "", srcArr2[r, 49]?.ToString() ?? ""
                        });
                    }

                    // Notes are matched by trimmed key against both the SPED sheet and notes
                    // created earlier in this run, so several source rows for the same note
                    // produce only one C100 row.
                    if (!chaveC100.ContainsKey(rChave))
                    {
                        max0400 = max0400 + 10;
                        dynBaseId = max0400.ToString();
                        chaveC100[rChave] = dynBaseId;

                        // Source columns 4 to 27 are copied in order, except that the code from
                        // column 6 and the key go in their own positions and three empty fields
                        // are inserted between the values from columns 17 and 18.
                        regC100Rows.Add(new string[] {
                            rEmp, dynBaseId, fMap, rReg,
                            srcArr2[r, 4]?.ToString() ?? "", srcArr2[r, 5]?.ToString() ?? "",
                            r0150Cod, srcArr2[r, 7]?.ToString() ?? "", srcArr2[r, 8]?.ToString() ?? "",
                            srcArr2[r, 9]?.ToString() ?? "", srcArr2[r, 10]?.ToString() ?? "",
                            rChave, srcArr2[r, 11]?.ToString() ?? "", srcArr2[r, 12]?.ToString() ?? "",
                            srcArr2[r, 13]?.ToString() ?? "", srcArr2[r, 14]?.ToString() ?? "",
                            srcArr2[r, 15]?.ToString() ?? "", srcArr2[r, 16]?.ToString() ?? "",
                            srcArr2[r, 17]?.ToString() ?? "", "", "", "", srcArr2[r, 18]?.ToString() ?? "",
                            srcArr2[r, 19]?.ToString() ?? "", srcArr2[r, 20]?.ToString() ?? "",
                            srcArr2[r, 21]?.ToString() ?? "", srcArr2[r, 22]?.ToString() ?? "",
                            srcArr2[r, 23]?.ToString() ?? "", srcArr2[r, 24]?.ToString() ?? "",
                            srcArr2[r, 25]?.ToString() ?? "", srcArr2[r, 26]?.ToString() ?? "",
                            srcArr2[r, 27]?.ToString() ?? ""
                        });
                    }
                    else
                    {
                        // An existing note, whether loaded from the sheet or created earlier in
                        // this run, gives its id so the item line attaches to it.
                        dynBaseId = chaveC100[rChave];
                    }

                    string rRegItem = srcArr2[r, 50]?.ToString() ?? "";
                    string rNumItem = srcArr2[r, 51]?.ToString() ?? "";
                    string chaveItem = dynBaseId + "|" + rNumItem.Trim();

                    // An item line is created only when column 50 is filled and the note id and
                    // item number pair is new; repeats of the same pair are dropped.
                    if (!string.IsNullOrEmpty(rRegItem) && !chaveC170.Contains(chaveItem))
                    {
                        chaveC170.Add(chaveItem);
                        max0400 = max0400 + 10;
                        // Columns 52 to 85 are copied after the item code, with the unit from
                        // column 54 placed in its own position.
                        regC170Rows.Add(new string[] {
                            rEmp, max0400.ToString(), dynBaseId, rRegItem, rNumItem, rCodItem,
                            srcArr2[r, 52]?.ToString() ?? "", srcArr2[r, 53]?.ToString() ?? "", rUnid,
                            srcArr2[r, 55]?.ToString() ?? "", srcArr2[r, 56]?.ToString() ?? "",
                            srcArr2[r, 57]?.ToString() ?? "", srcArr2[r, 58]?.ToString() ?? "",
                            srcArr2[r, 59]?.ToString() ?? "", srcArr2[r, 60]?.ToString() ?? "",
                            srcArr2[r, 61]?.ToString() ?? "", srcArr2[r, 62]?.ToString() ?? "",
                            srcArr2[r, 63]?.ToString() ?? "", srcArr2[r, 64]?.ToString() ?? "",
                            srcArr2[r, 65]?.ToString() ?? "", srcArr2[r, 66]?.ToString() ?? "",
                            srcArr2[r, 67]?.ToString() ?? "", srcArr2[r, 68]?.ToString() ?? "",
                            srcArr2[r, 69]?.ToString() ?? "", srcArr2[r, 70]?.ToString() ?? "",
                            srcArr2[r, 71]?.ToString() ?? "", srcArr2[r, 72]?.ToString() ?? "",
                            srcArr2[r, 73]?.ToString() ?? "", srcArr2[r, 74]?.ToString() ?? "",
                            srcArr2[r, 75]?.ToString() ?? "", srcArr2[r, 76]?.ToString() ?? "",
                            srcArr2[r, 77]?.ToString() ?? "", srcArr2[r, 78]?.ToString() ?? "",
                            srcArr2[r, 79]?.ToString() ?? "", srcArr2[r, 80]?.ToString() ?? "",
                            srcArr2[r, 81]?.ToString() ?? "", srcArr2[r, 82]?.ToString() ?? "",
                            srcArr2[r, 83]?.ToString() ?? "", srcArr2[r, 84]?.ToString() ?? "",
                            srcArr2[r, 85]?.ToString() ?? ""
                        });
                    }
                }

                // Each list is passed with its target sheet name; empty lists are passed as well.
                EscreverNaAba("Reg_0150", reg0150Rows, workbookSped);
                EscreverNaAba("Reg_0190", reg0190Rows, workbookSped);
                EscreverNaAba("Reg_0200", reg0200Rows, workbookSped);
                EscreverNaAba("Reg_C100", regC100Rows, workbookSped);
                EscreverNaAba("Reg_C170", regC170Rows, workbookSped);

                if (!silencioso) {
                    // The counts are the rows built in this run, not the total rows on the sheets.
                    MessageBox.Show("Notas injetadas com sucesso nas abas de edição do SPED!\n\n" +
                                    "C100 inseridos: " + regC100Rows.Count + "\n" +
                                    "C170 inseridos: " + regC170Rows.Count, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every exception is logged and turns into a false result; outside silent mode the
                // message is also shown to the user.
                LorleNia.Utils.Logger.LogError(ex, "Erro na Injeção para o Contribuições.");
                if (!silencioso) MessageBox.Show("Ocorreu um erro ao injetar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
