/*
 * Reads SPED registers laid out one per sheet in the active workbook and builds the R11, R12, R13
 * and R21 tables of an IPI credit statement in a new workbook. Every join uses the file id in
 * column 1. Reg_0000 supplies each file's declarant CNPJ and period, Reg_0150 maps participant
 * codes to CNPJs, and Reg_C100 supplies document details. Reg_E510 is split by CFOP into per-file
 * debit totals and into R11 and R12 groups, and Reg_E520 adds two further R21 totals. Reg_C190
 * entry rows with IPI are joined to C100 and 0150 to form R13 rows, which are then adjusted so
 * their IPI matches the rounded R11 total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        /// <summary>
        /// Reads the whole pipeline's input and writes its output in one call. Reg_0000 is opened
        /// without the PlanilhaExiste check that guards every other sheet, so that sheet must
        /// exist. An exception from any step leaves the process without the success message, but
        /// the outer finally still restores screen updating.
        /// </summary>
        private static void ProcessarSpedDaPlanilha(dynamic excelApp, dynamic activeWorkbook)
        {
            // Excel's enumeration value for the last used cell. Its Row and Column give the used
            // extent of a sheet, and every reader below uses that Row as its loop bound.
            const int xlCellTypeLastCell = 11;

            // Screen updating is turned off while sheets are read and written, and the finally
            // block turns it back on even when a step throws.
            excelApp.ScreenUpdating = false;
            
            try
            {
                // 1. Extração do SPED (0000 e 0150) -> Mapa de participantes
                dynamic aba0 = activeWorkbook.Worksheets["Reg_0000"];
                // Row 1 is a header, so data exists only when the last used row is at least 2, and
                // every loop below starts at row 2.
                int linhasSped = aba0.Cells.SpecialCells(xlCellTypeLastCell).Row;
                // The block is read in one call as a 1-based object array 20 columns wide, so
                // indexes like rawSped[i, 7] match sheet column numbers. The array stays null when
                // there is only a header.
                object[,] rawSped = linhasSped >= 2 ? (object[,])aba0.Range[aba0.Cells[1, 1], aba0.Cells[linhasSped, 20]].Value : null;
                
                Dictionary<string, SpedCompetencia> reg0000 = new Dictionary<string, SpedCompetencia>();
                if (rawSped != null)
                {
                    for (int i = 2; i <= linhasSped; i++)
                    {
                        // Column 4 holds the register code, so only rows marked 0000 become
                        // periods.
                        if (rawSped[i, 4]?.ToString() == "0000")
                        {
                            string idSped = rawSped[i, 1]?.ToString() ?? "";
                            // The text is expected as DDMMYYYY. For an 8-character value,
                            // positions 4 to 7 give the year and positions 2 to 3 give the month.
                            string rawDate = rawSped[i, 7]?.ToString() ?? ""; // DDMMAAAA
                            string cnpjDecl = rawSped[i, 10]?.ToString() ?? "";
                            
                            // A value shorter than 8 characters gives an empty year, and one
                            // shorter than 4 characters gives an empty month. No exception is
                            // raised in either case.
                            string ano = rawDate.Length >= 8 ? rawDate.Substring(4, 4) : "";
                            string mes = rawDate.Length >= 4 ? rawDate.Substring(2, 2) : "";
                            
                            // For a file id that repeats, only its first 0000 row is kept.
                            if (!reg0000.ContainsKey(idSped))
                            {
                                reg0000[idSped] = new SpedCompetencia { 
                                    IdSped = idSped, CnpjDeclarante = cnpjDecl, Ano = ano, Mes = mes 
                                };
                            }
                        }
                    }
                }
                
                // Keys have the form "fileId|participantCode". A later row with the same key
                // overwrites an earlier one.
                Dictionary<string, string> par_civil_to_emit = new Dictionary<string, string>();
                if (PlanilhaExiste(activeWorkbook, "Reg_0150"))
                {
                    dynamic aba0150 = activeWorkbook.Worksheets["Reg_0150"];
                    int linhas0150 = aba0150.Cells.SpecialCells(xlCellTypeLastCell).Row;
                    if (linhas0150 >= 2)
                    {
                        object[,] raw0150 = (object[,])aba0150.Range[aba0150.Cells[1, 1], aba0150.Cells[linhas0150, 10]].Value;
                        for (int i = 2; i <= linhas0150; i++)
                        {
                            string idSped = raw0150[i, 1]?.ToString() ?? "";
                            string codPart = raw0150[i, 5]?.ToString() ?? "";
                            string cnpjEmit = raw0150[i, 8]?.ToString() ?? "";
                            // Column 8 is used first and column 9 is the fallback when column 8 is
                            // empty.
                            if (string.IsNullOrEmpty(cnpjEmit)) cnpjEmit = raw0150[i, 9]?.ToString() ?? "";
                            // Rows with no participant code are skipped, so they can never be
                            // found by the R13 lookup.
                            if (!string.IsNullOrEmpty(codPart))
                            {
                                par_civil_to_emit[idSped + "|" + codPart] = cnpjEmit;
                            }
                        }
                    }
                }

                // 2. Extração dos documentos (C100)
                Dictionary<string, C100Info> infoNfse = new Dictionary<string, C100Info>();
                // C100 rows are keyed only by the column-2 value, which is the same key that C190
                // column 3 uses later. Rows are not filtered by register code, and a repeated key
                // keeps the last row.
                if (PlanilhaExiste(activeWorkbook, "Reg_C100"))
                {
                    dynamic abaC100 = activeWorkbook.Worksheets["Reg_C100"];
                    int linhasC100 = abaC100.Cells.SpecialCells(xlCellTypeLastCell).Row;
                    if (linhasC100 >= 2)
                    {
                        object[,] rawC100 = (object[,])abaC100.Range[abaC100.Cells[1, 1], abaC100.Cells[linhasC100, 20]].Value;
                        for (int i = 2; i <= linhasC100; i++)
                        {
                            string numDocK = rawC100[i, 2]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(numDocK))
                            {
                                infoNfse[numDocK] = new C100Info {
                                    IdSped = rawC100[i, 1]?.ToString() ?? "",
                                    IndOper = rawC100[i, 5]?.ToString() ?? "",
                                    CodPart = rawC100[i, 7]?.ToString() ?? "",
                                    Ser = rawC100[i, 10]?.ToString() ?? "",
                                    NumDoc = rawC100[i, 11]?.ToString() ?? "",
                                    DtDoc = rawC100[i, 13]?.ToString() ?? "",
                                    DtEs = rawC100[i, 14]?.ToString() ?? "",
                                    VlDoc = ParseDouble(rawC100[i, 15]?.ToString())
                                };
                            }
                        }
                    }
                }

                // 3. Apuração por CFOP (E510)
                Dictionary<R11R12Key, (double ValorOperacao, double ValorIpi)> dictR11_R12 = new Dictionary<R11R12Key, (double ValorOperacao, double ValorIpi)>();
                List<object[]> linhasR11 = new List<object[]>();
                List<object[]> linhasR12 = new List<object[]>();
                // These three maps hold, per file id, the column-9 E510 values for CFOPs starting
                // with 1 or 2, with 3, and with 5, 6 or 7. They feed R21 columns 9, 10 and 15.
                Dictionary<string, double> mapR21_debitos_1 = new Dictionary<string, double>();
                Dictionary<string, double> mapR21_debitos_3 = new Dictionary<string, double>();
                Dictionary<string, double> mapR21_debitos_5 = new Dictionary<string, double>();
                
                if (PlanilhaExiste(activeWorkbook, "Reg_E510"))
                {
                    dynamic abaE510 = activeWorkbook.Worksheets["Reg_E510"];
                    int rE510 = abaE510.Cells.SpecialCells(xlCellTypeLastCell).Row;
                    if (rE510 >= 2)
                    {
                        object[,] rawE510 = (object[,])abaE510.Range[abaE510.Cells[1, 1], abaE510.Cells[rE510, 10]].Value;
                        for (int i = 2; i <= rE510; i++)
                        {
                            // Only rows whose column 4 is E510 are read. Column 5 is the CFOP,
                            // column 8 feeds the R11/R12 first value column, and column 9 feeds
                            // the R11/R12 IPI column and the R21 debit totals.
                            if (rawE510[i, 4]?.ToString() == "E510")
                            {
                                string idSped = rawE510[i, 1]?.ToString() ?? "";
                                string cfop = rawE510[i, 5]?.ToString() ?? "";
                                double vl_ipi_trib = ParseDouble(rawE510[i, 8]?.ToString());
                                double vl_ipi_nao_trib = ParseDouble(rawE510[i, 9]?.ToString());
                                
                                // All three maps are seeded with zero for each file id seen, so
                                // the += below always finds a key. A CFOP starting with another
                                // digit, or an empty one, adds nothing to any map.
                                if (!mapR21_debitos_1.ContainsKey(idSped)) mapR21_debitos_1[idSped] = 0.0d;
                                if (!mapR21_debitos_3.ContainsKey(idSped)) mapR21_debitos_3[idSped] = 0.0d;
                                if (!mapR21_debitos_5.ContainsKey(idSped)) mapR21_debitos_5[idSped] = 0.0d;
                                
                                if (cfop.StartsWith("1") || cfop.StartsWith("2")) mapR21_debitos_1[idSped] += vl_ipi_nao_trib;
                                else if (cfop.StartsWith("3")) mapR21_debitos_3[idSped] += vl_ipi_nao_trib;
                                else if (cfop.StartsWith("5") || cfop.StartsWith("6") || cfop.StartsWith("7")) mapR21_debitos_5[idSped] += vl_ipi_nao_trib;
                                
                                // A row reaches R11/R12 only when its column-9 value is positive
                                // and its file id came from Reg_0000. Rows for the same file and
                                // CFOP are summed: for example, (100, 10) and (50, 5) become (150,
                                // 15).
                                if (vl_ipi_nao_trib > 0 && reg0000.ContainsKey(idSped))
                                {
                                    R11R12Key idx = new R11R12Key { IdSped = idSped, Cfop = cfop };
                                    if (!dictR11_R12.ContainsKey(idx))
                                    {
                                        dictR11_R12[idx] = (0.0d, 0.0d);
                                    }
                                    // The value tuple comes out of the dictionary as a copy, so
                                    // the new sums must be written back through the indexer.
                                    var tuple = dictR11_R12[idx];
                                    dictR11_R12[idx] = (tuple.ValorOperacao + vl_ipi_trib, tuple.ValorIpi + vl_ipi_nao_trib);
                                }
                            }
                        }
                    }
                }

                // Geração das linhas R11 (entradas) e R12 (saídas)
                foreach (var kvp in dictR11_R12)
                {
                    string idSped = kvp.Key.IdSped;
                    string cfop = kvp.Key.Cfop;
                    var msg = reg0000[idSped];
                    // A CFOP starting with 1, 2 or 3 becomes an R11 row, and every other CFOP
                    // becomes an R12 row.
                    bool entrada = cfop.StartsWith("1") || cfop.StartsWith("2") || cfop.StartsWith("3");
                    string tipo = entrada ? "R11" : "R12";

                    // These 12 values follow the colunasR11 header. The declarant CNPJ also fills
                    // the credit-holder column, the successor CNPJ is left blank, the period
                    // fraction is "0", and the two "without credit" columns are zero.
                    object[] linha = new object[] {
                        tipo, msg.CnpjDeclarante, "", msg.CnpjDeclarante, msg.Ano, msg.Mes, "0", cfop,
                        Math.Round(kvp.Value.ValorOperacao, 2), Math.Round(kvp.Value.ValorIpi, 2), 0.0d, 0.0d
                    };
                    if (entrada) linhasR11.Add(linha);
                    else linhasR12.Add(linha);
                }

                // Saídas (Débitos) Consolidado R21
                Dictionary<string, double> r21_ipi_ressarc = new Dictionary<string, double>();
                // Per file id, these hold the sum of E520 column 8, which goes to R21 column 18,
                // and of column 9, which goes to R21 column 14.
                Dictionary<string, double> r21_val_s_1 = new Dictionary<string, double>();
                
                if (PlanilhaExiste(activeWorkbook, "Reg_E520"))
                {
                    dynamic abaE520 = activeWorkbook.Worksheets["Reg_E520"];
                    int rE520 = abaE520.Cells.SpecialCells(xlCellTypeLastCell).Row;
                    if (rE520 >= 2)
                    {
                        // The block is read 15 columns wide, so GetUpperBound(1) is 15 and the
                        // column 8 and 9 reads stay inside the array.
                        object[,] rawE520 = (object[,])abaE520.Range[abaE520.Cells[1, 1], abaE520.Cells[rE520, 15]].Value;
                        for (int i = 2; i <= rE520; i++)
                        {
                            if (rawE520[i, 4]?.ToString() == "E520")
                            {
                                string idE520 = rawE520[i, 1]?.ToString() ?? "";
                                if (!r21_val_s_1.ContainsKey(idE520)) r21_val_s_1[idE520] = 0.0d;
                                if (!r21_ipi_ressarc.ContainsKey(idE520)) r21_ipi_ressarc[idE520] = 0.0d;
                                
                                if (rawE520.GetUpperBound(1) >= 8) r21_val_s_1[idE520] += ParseDouble(rawE520[i, 8]?.ToString());
                                if (rawE520.GetUpperBound(1) >= 9) r21_ipi_ressarc[idE520] += ParseDouble(rawE520[i, 9]?.ToString());
                            }
                        }
                    }
                }
                
                // Geração da Saída do R21
                List<object[]> linhasR21 = new List<object[]>();
                // One R21 row is written for every Reg_0000 period, including files with no E510
                // or E520 rows. Those files get zeros.
                foreach (var kvp in reg0000)
                {
                    string idSped = kvp.Key;
                    var msg = kvp.Value;
                    
                    // Totals are rounded to two decimals before the movement test. For example, a
                    // sum of 0.004 becomes 0 and counts as no movement.
                    double debito1 = mapR21_debitos_1.ContainsKey(idSped) ? Math.Round(mapR21_debitos_1[idSped], 2) : 0.0d;
                    double debito3 = mapR21_debitos_3.ContainsKey(idSped) ? Math.Round(mapR21_debitos_3[idSped], 2) : 0.0d;
                    double debito5 = mapR21_debitos_5.ContainsKey(idSped) ? Math.Round(mapR21_debitos_5[idSped], 2) : 0.0d;
                    double art13 = r21_ipi_ressarc.ContainsKey(idSped) ? Math.Round(r21_ipi_ressarc[idSped], 2) : 0.0d;
                    double art11 = r21_val_s_1.ContainsKey(idSped) ? Math.Round(r21_val_s_1[idSped], 2) : 0.0d;
                    
                    // The movement flag is "2" when any of the five rounded totals is positive and
                    // "1" otherwise.
                    string existeMovimento = (debito1 > 0.0d || debito3 > 0.0d || art13 > 0.0d || debito5 > 0.0d || art11 > 0.0d) ? "2" : "1";
                    
                    // These 18 values follow colunasR21. The columns are debito1, then debito3,
                    // then three zeros, then art13, then debito5, then two zeros, then art11.
                    linhasR21.Add(new object[] {
                        "R21", msg.CnpjDeclarante, "", msg.CnpjDeclarante, msg.Ano, msg.Mes, "0", existeMovimento,
                        debito1, debito3, 0.0d, 0.0d, 0.0d,
                        art13, debito5, 0.0d, 0.0d, art11
                    });
                }

                // 4. Notas de entrada com IPI (C190) -> R13
                Dictionary<R13Key, (C100Info Info, double ValorIpi)> dictR13 = new Dictionary<R13Key, (C100Info Info, double ValorIpi)>();
                List<object[]> linhasR13 = new List<object[]>();
                if (PlanilhaExiste(activeWorkbook, "Reg_C190"))
                {
                    dynamic abaC190 = activeWorkbook.Worksheets["Reg_C190"];
                    int linhas190 = abaC190.Cells.SpecialCells(xlCellTypeLastCell).Row;
                    if (linhas190 >= 2)
                    {
                        // The width is taken from the last used column but never below 15, so
                        // column 14 (IPI) is always inside the array.
                        int cols190 = abaC190.Cells.SpecialCells(xlCellTypeLastCell).Column;
                        if (cols190 < 15) cols190 = 15;
                        object[,] raw190 = (object[,])abaC190.Range[abaC190.Cells[1, 1], abaC190.Cells[linhas190, cols190]].Value;
                        for (int i = 2; i <= linhas190; i++)
                        {
                            if (raw190[i, 4]?.ToString() == "C190")
                            {
                                string idSped = raw190[i, 1]?.ToString() ?? "";
                                // Column 3 holds the same document key that C100 uses in its
                                // column 2.
                                string numDocK = raw190[i, 3]?.ToString() ?? "";
                                string cfop = raw190[i, 6]?.ToString() ?? "";
                                double valIpi = raw190.GetUpperBound(1) >= 14 ? ParseDouble(raw190[i, 14]?.ToString()) : 0;
                                
                                // A C190 row is kept only when its CFOP is an entry code (1, 2 or
                                // 3), its IPI is positive, its document is present in C100 and its
                                // file id is a known period.
                                if ((cfop.StartsWith("1") || cfop.StartsWith("2") || cfop.StartsWith("3")) && valIpi > 0
                                    && infoNfse.ContainsKey(numDocK) && reg0000.ContainsKey(idSped))
                                {
                                    C100Info info = infoNfse[numDocK];
                                    // The emitter is looked up with the C190 row's file id and the
                                    // document's participant code. The emitter CNPJ stays empty
                                    // when no 0150 row matched.
                                    string emitKey = idSped + "|" + info.CodPart;
                                    string cnpjEmitente = par_civil_to_emit.ContainsKey(emitKey) ? par_civil_to_emit[emitKey] : "";
                                    
                                    // Rows with the same file, CFOP, document number and emitter
                                    // are merged and their IPI is summed. The C100 details stored
                                    // are those of the last matching row.
                                    R13Key idx = new R13Key { IdSped = idSped, Cfop = cfop, NumDoc = info.NumDoc, CnpjEmitente = cnpjEmitente };
                                    if (!dictR13.ContainsKey(idx))
                                    {
                                        dictR13[idx] = (info, 0.0d);
                                    }
                                    var tuple = dictR13[idx];
                                    dictR13[idx] = (info, tuple.ValorIpi + valIpi);
                                }
                            }
                        }
                    }
                }
                
                // Ajuste de arredondamento do R13 em relação ao total do R11
                foreach (var key in dictR11_R12.Keys.ToList())
                {
                    string idSped = key.IdSped;
                    string cfop = key.Cfop;
                    if (cfop.StartsWith("1") || cfop.StartsWith("2") || cfop.StartsWith("3"))
                    {
                        double totalR11 = Math.Round(dictR11_R12[key].ValorIpi, 2);
                        var idxs = dictR13.Keys.Where(k => k.IdSped == idSped && k.Cfop == cfop).ToList();
                        // A pair with R11 IPI but no R13 rows is left unchanged.
                        if (idxs.Count > 0)
                        {
                            double totalNfse = Math.Round(idxs.Sum(k => dictR13[k].ValorIpi), 2);
                            double diff = Math.Round(totalR11 - totalNfse, 2);
                            if (diff != 0.0d)
                            {
                                var idxFirst = idxs.First();
                                var tuple = dictR13[idxFirst];
                                dictR13[idxFirst] = (tuple.Info, tuple.ValorIpi + diff);
                            }
                        }
                    }
                }

                // Geração da Saída do R13
                foreach (var kvp in dictR13)
                {
                    C100Info info = kvp.Value.Info;
                    double valIpi = kvp.Value.ValorIpi;
                    var msg = reg0000[kvp.Key.IdSped];

                    // These 13 values follow colunasR13. The dates go through FormatDateString,
                    // and the rounded IPI fills both the highlighted IPI column and the credited
                    // IPI column.
                    linhasR13.Add(new object[] {
                        "R13", msg.CnpjDeclarante, "", msg.CnpjDeclarante, kvp.Key.CnpjEmitente,
                        info.NumDoc, info.Ser, FormatDateString(info.DtDoc), FormatDateString(info.DtEs), kvp.Key.Cfop,
                        Math.Round(info.VlDoc, 2), Math.Round(valIpi, 2), Math.Round(valIpi, 2)
                    });
                }
                
                // Geração das abas na nova pasta de trabalho
                dynamic workbook = excelApp.Workbooks.Add();
                
                // R12 rows have the same layout as R11 rows, so this header is used for both
                // sheets.
                string[] colunasR11 = new string[] {
                    "Tipo", "CNPJ do Declarante", "CNPJ da Sucedida", "CNPJ do Estabelecimento Detentor do Crédito", 
                    "Ano do Período de Apuração", "Mês do Período de Apuração", "Decêndio/Quinzena do Período de Apuração", 
                    "CFOP", "Operações com Crédito do Imposto - Base de Cálculo", "Operações com Crédito do Imposto - IPI Creditado", 
                    "Operações sem Crédito do Imposto - Isentas ou Não Tributadas", "Operações sem Crédito do Imposto - Outras"
                };
                string[] colunasR13 = new string[] {
                    "Tipo", "CNPJ do Declarante", "CNPJ da Sucedida", "CNPJ do Estabelecimento Detentor do Crédito",
                    "CNPJ do Emitente", "Nº da Nota Fiscal", "Série/Subsérie", "Data de Emissão", 
                    "Data de Entrada no Estabelecimento Detentor do Crédito", "CFOP", "Valor Total", 
                    "Valor do IPI Destacado", "Valor do IPI Creditado no Livro RAIPI"
                };
                string[] colunasR21 = new string[] {
                    "Tipo", "CNPJ do Declarante", "CNPJ da Sucedida", "CNPJ do Estabelecimento Detentor do Crédito", 
                    "Ano do Período de Apuração", "Mês do Período de Apuração", "Decêndio/Quinzena do Período de Apuração",
                    "Existe Movimento no Período?", "Demonstrativo de Créditos - Por Entradas do Mercado Nacional", 
                    "Demonstrativo de Créditos - Por Entradas do Mercado Externo", "Demonstrativo de Créditos - Estorno de Débitos", 
                    "Demonstrativo de Créditos - Crédito Presumido", "Demonstrativo de Créditos - Créditos Extemporâneos", 
                    "Demonstrativo de Créditos - Demais Créditos", "Demonstrativo de Débitos - Por Saídas para o Mercado Nacional", 
                    "Demonstrativo de Débitos - Estorno de Créditos", "Demonstrativo de Débitos - Ressarcimentos de Créditos", 
                    "Demonstrativo de Débitos - Outros Débitos"
                };
                
                // The four sheets are filled in the order R11, R12, R13, R21. R12 uses the R11
                // header, and empty row lists are passed on as they are.
                PreencherAba(workbook, "R11", colunasR11, linhasR11);
                PreencherAba(workbook, "R12", colunasR11, linhasR12);
                PreencherAba(workbook, "R13", colunasR13, linhasR13);
                PreencherAba(workbook, "R21", colunasR21, linhasR21);
                
                try
                {
                    // Alerts are disabled so that Excel does not ask for confirmation on each
                    // sheet deletion.
                    excelApp.DisplayAlerts = false;
                    foreach (var ws in workbook.Worksheets)
                    {
                        // Only the default sheet names "Planilha1" and "Sheet1" are deleted, so
                        // the generated sheets are kept.
                        if (ws.Name == "Planilha1" || ws.Name == "Sheet1")
                        {
                            ws.Delete();
                        }
                    }
                    excelApp.DisplayAlerts = true;
                }
                catch
                {
                    // Any failure while deleting is ignored, for example Excel refusing to delete
                    // a workbook's only remaining sheet. The code then skips the remaining
                    // deletions but still turns alerts back on and goes on to the success message.
                    excelApp.DisplayAlerts = true;
                }
                
                // The message is reached only when every read and every sheet fill above completed
                // without an exception.
                MessageBox.Show("Planilhas R11, R12, R13 e R21 geradas com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // Screen updating is restored here on both success and failure, because the try
                // block has no catch of its own.
                excelApp.ScreenUpdating = true;
            }
        }
    }
}
