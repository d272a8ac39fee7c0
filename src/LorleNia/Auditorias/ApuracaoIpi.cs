/*
 * Builds the IPI assessment sheets Reg_E500, Reg_E510 and Reg_E520 of the active workbook from the
 * per-CFOP totals in Reg_C190, with one E500 block per SPED id found in Reg_0000. Each source
 * sheet is read once into a 1-based object[,] array and folded into dictionaries keyed by the
 * column-1 SPED id. Reg_E001 can override the parent id written on E500. Reg_E530 adjustment rows
 * feed the other-debit and other-credit totals, and their parent ids are then repointed at the
 * newly numbered E520 rows. All new IDs come from one counter that starts above the workbook's
 * highest existing ID, and the three target sheets are replaced at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class ApuracaoIpi
    {
        /// <summary>
        /// Takes no arguments and returns nothing; every outcome, including errors caught below, is
        /// reported to the user through a MessageBox.
        /// </summary>
        public static void GerarApuracaoIpiBaseadoNoC190()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;

                // With no workbook open there is nothing to read, so the user is warned and
                // nothing changes.
                if (wb == null)
                {
                    MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                dynamic wsC190 = null, ws0000 = null, wsE001 = null;
                // Sheet names are matched exactly and case-sensitively. Reg_E001 is optional and
                // is only used to override the E500 parent id.
                foreach (dynamic ws in wb.Worksheets)
                {
                    if (ws.Name == "Reg_C190") wsC190 = ws;
                    if (ws.Name == "Reg_0000") ws0000 = ws;
                    if (ws.Name == "Reg_E001") wsE001 = ws;
                }

                // Reg_C190 and Reg_0000 are both required, since without them there are neither
                // totals nor periods to build from.
                if (wsC190 == null || ws0000 == null)
                {
                    MessageBox.Show("Abas 'Reg_C190' ou 'Reg_0000' não encontradas. Por favor, importe o SPED primeiro.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Screen updating is turned back on at the normal end and on the early return for
                // an empty Reg_C190.
                app.ScreenUpdating = false;

                // 1. Mapear infos dos SPEDs importados
                Dictionary<string, InfoSped> speds = new Dictionary<string, InfoSped>();

                // SpecialCells with type 11 gives the last used cell, so its row and column bound
                // the block read below. Row 1 is treated as a header.
                int lastR0000Row = ws0000.Cells.SpecialCells(11).Row; // xlCellTypeLastCell = 11
                int lastR0000Col = ws0000.Cells.SpecialCells(11).Column;
                if (lastR0000Row >= 2)
                {
                    // The width is forced to at least 8 so that columns 7 and 8 (period start and
                    // end) exist in the array even when the sheet is narrower.
                    object[,] d0000 = ws0000.Range[ws0000.Cells[1, 1], ws0000.Cells[lastR0000Row, Math.Max(lastR0000Col, 8)]].Value;
                    
                    for (int r = 2; r <= lastR0000Row; r++)
                    {
                        string idReg0000 = d0000[r, 1]?.ToString();
                        if (!string.IsNullOrEmpty(idReg0000))
                        {
                            // A blank column 2 becomes "0". That value is stored as IdReg0000 and
                            // is also the default IdPaiE500 until Reg_E001 overrides it.
                            string idSped = d0000[r, 2]?.ToString() ?? "0";
                            string dtIni = d0000[r, 7]?.ToString() ?? "";
                            string dtFin = d0000[r, 8]?.ToString() ?? "";
                            // The key is the column-1 value, which is the same id Reg_C190,
                            // Reg_E001, Reg_E520 and Reg_E530 carry in column 1. A repeated key
                            // keeps only its last row.
                            speds[idReg0000] = new InfoSped { IdSped = idReg0000, IdReg0000 = idSped, DtIni = dtIni, DtFin = dtFin, IdPaiE500 = idSped };
                        }
                    }
                }

                // 2. Recuperar o ID_Pai para Reg_E500
                if (wsE001 != null)
                {
                    int lastE001Row = wsE001.Cells.SpecialCells(11).Row;
                    if (lastE001Row >= 2)
                    {
                        object[,] dE001 = wsE001.Range[wsE001.Cells[1, 1], wsE001.Cells[lastE001Row, 2]].Value;
                        for (int r = 2; r <= lastE001Row; r++)
                        {
                            string idReg = dE001[r, 1]?.ToString();
                            string idPaiE500 = dE001[r, 2]?.ToString();
                            // A row changes anything only when both columns are filled and its id
                            // is already known from Reg_0000; E001 rows for unknown SPEDs are
                            // ignored.
                            if (!string.IsNullOrEmpty(idReg) && !string.IsNullOrEmpty(idPaiE500) && speds.ContainsKey(idReg))
                            {
                                speds[idReg].IdPaiE500 = idPaiE500;
                            }
                        }
                    }
                }

                // 3. Recuperar Resumo do C190 por CFOP
                int lastC190Row = wsC190.Cells.SpecialCells(11).Row;
                int lastC190Col = wsC190.Cells.SpecialCells(11).Column;
                // An empty Reg_C190 ends the run quietly, with no message and the target sheets
                // untouched.
                if (lastC190Row < 2)
                {
                    app.ScreenUpdating = true;
                    return;
                }

                // The width is forced to at least 15 so that column 14 (the IPI value) is always
                // in range.
                object[,] dC190 = wsC190.Range[wsC190.Cells[1, 1], wsC190.Cells[lastC190Row, Math.Max(lastC190Col, 15)]].Value;
                
                // Dicionario de sped -> cfop -> resumo
                Dictionary<string, Dictionary<string, C190Resumo>> apuracaoC190 = new Dictionary<string, Dictionary<string, C190Resumo>>();

                for (int r = 2; r <= lastC190Row; r++)
                {
                    string idReg = dC190[r, 1]?.ToString() ?? "";
                    string cfop  = dC190[r, 6]?.ToString() ?? "";
                    // Rows missing either the SPED id or the CFOP are skipped entirely.
                    if (!string.IsNullOrEmpty(idReg) && !string.IsNullOrEmpty(cfop))
                    {
                        // Column 8 holds the operation value and column 14 the IPI value; both go
                        // through ConverterParaDouble before summing.
                        double vlOpr = ConverterParaDouble(dC190[r, 8]);
                        double vlIpi = ConverterParaDouble(dC190[r, 14]);

                        if (!apuracaoC190.ContainsKey(idReg)) apuracaoC190[idReg] = new Dictionary<string, C190Resumo>();
                        if (!apuracaoC190[idReg].ContainsKey(cfop)) apuracaoC190[idReg][cfop] = new C190Resumo { Cfop = cfop };

                        // Rows with the same SPED and CFOP accumulate into one summary. Example:
                        // two 5101 rows of (1000, 100) and (500, 0) give VlOpr 1500, VlIpi 100 and
                        // VlBcIpi 1000.
                        apuracaoC190[idReg][cfop].VlOpr += vlOpr;
                        apuracaoC190[idReg][cfop].VlIpi += vlIpi;
                        
                        if (vlIpi > 0) apuracaoC190[idReg][cfop].VlBcIpi += vlOpr; // Se calcula IPI na operação, a base de cálculo transportada é o valor da operação
                    }
                }

                // Buscar maior ID_Registro existente
                int globalId = ObterMaiorIdRegistro(wb) + 10;

                // globalId starts 10 above ObterMaiorIdRegistro's result and is only ever
                // incremented, so each ID_Registro generated in this run is distinct.
                var dadosE500 = new List<object[]>();
                var dadosE510 = new List<object[]>();
                var dadosE520 = new List<object[]>();

                dynamic wsE520 = null;
                dynamic wsE530 = null;
                foreach (dynamic ws in wb.Worksheets)
                {
                    if (ws.Name == "Reg_E520") wsE520 = ws;
                    if (ws.Name == "Reg_E530") wsE530 = ws;
                }

                // ID_SPED -> ID_Registro / ID_Pai do Reg_E520 existente
                Dictionary<string, string> mapE520IdRegistro = new Dictionary<string, string>();
                Dictionary<string, string> mapE520IdPai = new Dictionary<string, string>();

                if (wsE520 != null)
                {
                    // The last row is found here with End(xlUp) on column 1 instead of
                    // SpecialCells, so trailing rows with a blank column 1 are not read.
                    int last520 = wsE520.Cells[wsE520.Rows.Count, 1].End(-4162).Row; // xlUp
                    if (last520 >= 2)
                    {
                        object[,] d520 = wsE520.Range[wsE520.Cells[1, 1], wsE520.Cells[last520, 3]].Value;
                        for (int r = 2; r <= last520; r++)
                        {
                            string idSped = d520[r, 1]?.ToString();
                            string idRegistro = d520[r, 2]?.ToString();
                            string idPai = d520[r, 3]?.ToString();
                            if (!string.IsNullOrEmpty(idSped))
                            {
                                // If a SPED has several E520 rows, the later row's ids replace the
                                // earlier ones.
                                if (!string.IsNullOrEmpty(idRegistro)) mapE520IdRegistro[idSped] = idRegistro;
                                if (!string.IsNullOrEmpty(idPai)) mapE520IdPai[idSped] = idPai;
                            }
                        }
                    }
                }

                // Somar ajustes (OD/OC) do Reg_E530 por SPED
                Dictionary<string, (double od, double oc)> odocDict = new Dictionary<string, (double od, double oc)>();
                if (wsE530 != null)
                {
                    int last530 = wsE530.Cells[wsE530.Rows.Count, 1].End(-4162).Row; // xlUp
                    if (last530 >= 2)
                    {
                        object[,] d530 = wsE530.Range[wsE530.Cells[1, 1], wsE530.Cells[last530, 6]].Value;
                        for (int r = 2; r <= last530; r++)
                        {
                            string idSped = d530[r, 1]?.ToString();
                            string idPai = d530[r, 3]?.ToString();
                            string indMov = d530[r, 5]?.ToString();
                            double val = ConverterParaDouble(d530[r, 6]);
                            if (!string.IsNullOrEmpty(idSped))
                            {
                                // An E530 row is counted when its column-3 parent equals either
                                // the E520 ID_Registro or the E520 ID_Pai recorded for its SPED.
                                bool match = false;
                                if (mapE520IdRegistro.ContainsKey(idSped) && mapE520IdRegistro[idSped] == idPai) match = true;
                                if (mapE520IdPai.ContainsKey(idSped) && mapE520IdPai[idSped] == idPai) match = true;
                                // A row is also counted when it has no parent, or when its SPED
                                // has no recorded E520. A missing Reg_E520 sheet therefore does
                                // not by itself exclude any adjustment row.
                                if (string.IsNullOrEmpty(idPai) || (!mapE520IdRegistro.ContainsKey(idSped) && !mapE520IdPai.ContainsKey(idSped))) match = true;

                                if (match)
                                {
                                    // A matching row creates a zero entry even when its column-5
                                    // indicator is neither "0" nor "1" and so adds nothing.
                                    if (!odocDict.ContainsKey(idSped)) odocDict[idSped] = (0, 0);
                                    var tup = odocDict[idSped];
                                    if (indMov == "0") tup.od += val; // IND_AJ = 0 (Debito de Ajuste)
                                    else if (indMov == "1") tup.oc += val; // IND_AJ = 1 (Credito de Ajuste)
                                    // The tuple is a value type, so the modified copy must be
                                    // stored back or the sums are lost.
                                    odocDict[idSped] = tup;
                                }
                            }
                        }
                    }
                }

                // 6. Agrupar resultados
                Dictionary<string, string> vinculosE530 = new Dictionary<string, string>();

                // The loop runs only over SPEDs that have C190 totals; a SPED present in Reg_0000
                // but with no valid C190 row gets no E500 block.
                foreach (var idRegKvp in apuracaoC190)
                {
                    var idReg = idRegKvp.Key;
                    var cfopDict = idRegKvp.Value;

                    // C190 totals whose SPED id is not in Reg_0000 are dropped.
                    if (speds.ContainsKey(idReg))
                    {
                        var infoSped = speds[idReg];
                        // IDs are assigned per SPED in a fixed order: E500 first, then one per
                        // CFOP, then the E520. Example: with globalId at 110 and two CFOPs, E500
                        // gets 110, the E510 rows get 111 and 112, and E520 gets 113, leaving
                        // globalId at 114.
                        int idE500 = globalId++;
                        
                        double credItens = 0;
                        double debItens = 0;

                        foreach (var cfopKvp in cfopDict)
                        {
                            var dadosCfop = cfopKvp.Value;
                            string cstIpi = "";
                            // CFOPs starting with 1, 2 or 3 count as entries, so their IPI adds to
                            // credits. They get CST 00 when IPI is positive and 49 otherwise.
                            if (dadosCfop.Cfop.StartsWith("1") || dadosCfop.Cfop.StartsWith("2") || dadosCfop.Cfop.StartsWith("3"))
                            {
                                cstIpi = dadosCfop.VlIpi > 0 ? "00" : "49"; 
                                credItens += dadosCfop.VlIpi;
                            }
                            else if (dadosCfop.Cfop.StartsWith("5") || dadosCfop.Cfop.StartsWith("6") || dadosCfop.Cfop.StartsWith("7"))
                            {
                                // CFOPs starting with 5, 6 or 7 are exits whose IPI adds to debits
                                // (CST 50 or 99). Any other first digit gets CST 99 and adds to
                                // neither total.
                                cstIpi = dadosCfop.VlIpi > 0 ? "50" : "99";
                                debItens += dadosCfop.VlIpi;
                            }
                            else cstIpi = "99";

                            // The column order must match the Reg_E510 header written below. Every
                            // E510 row points to its E500 through ID_Pai.
                            dadosE510.Add(new object[] {
                                idReg, (globalId++).ToString(), idE500.ToString(), "E510",
                                dadosCfop.Cfop, cstIpi,
                                FormatNum(dadosCfop.VlOpr), FormatNum(dadosCfop.VlBcIpi), FormatNum(dadosCfop.VlIpi)
                            });
                        }

                        // Ajustes do E520
                        double outrosDeb = 0;
                        double outrosCred = 0;
                        // SPEDs with no counted E530 rows keep zero adjustments.
                        if (odocDict.ContainsKey(idReg))
                        {
                            outrosDeb = odocDict[idReg].od;
                            outrosCred = odocDict[idReg].oc;
                        }

                        double credTotal = credItens + outrosCred;
                        double debTotal = debItens + outrosDeb;
                        double saldoCredor = 0;
                        double saldoDevedor = 0;

                        // Only one balance is ever non-zero. Example: item credits of 300 plus
                        // other credits of 50 against debits of 200 give saldoCredor 150 and
                        // saldoDevedor 0; equal totals give 0 for both.
                        if (credTotal >= debTotal)
                            saldoCredor = credTotal - debTotal;
                        else
                            saldoDevedor = debTotal - credTotal;

                        // IND_APUR is fixed at "0", and the period comes from Reg_0000 columns 7
                        // and 8.
                        dadosE500.Add(new object[] {
                            idReg, idE500.ToString(), infoSped.IdPaiE500, "E500", "0",
                            infoSped.DtIni, infoSped.DtFin
                        });

                        string idE520Str = (globalId++).ToString();

                        // The previous balance is written as the literal text "0,00", while the
                        // other amounts go through FormatNum. The debit and credit columns carry
                        // item totals only, with adjustments in their own columns.
                        dadosE520.Add(new object[] {
                            idReg, idE520Str, idE500.ToString(), "E520", "0,00",
                            FormatNum(debItens), FormatNum(credItens), FormatNum(outrosDeb),
                            FormatNum(outrosCred), FormatNum(saldoCredor), FormatNum(saldoDevedor)
                        });

                        // Vinculos reversos
                        if (mapE520IdRegistro.ContainsKey(idReg)) vinculosE530[mapE520IdRegistro[idReg]] = idE520Str;
                        // The old E520 ID_Registro and the old ID_Pai of this SPED both map to the
                        // new E520 id, so E530 rows pointing at either are relinked below. If two
                        // SPEDs share an old id, the later SPED wins.
                        if (mapE520IdPai.ContainsKey(idReg)) vinculosE530[mapE520IdPai[idReg]] = idE520Str;
                    }
                }

                // Atualizar Reg_E530 com IDs de registros pais
                if (wsE530 != null && vinculosE530.Count > 0)
                {
                    // The last row is taken from SpecialCells here, so this pass may cover rows
                    // that the End(xlUp) scan above did not.
                    int last530 = wsE530.Cells.SpecialCells(11).Row;
                    if (last530 >= 2)
                    {
                        object[,] d530 = wsE530.Range[wsE530.Cells[1, 1], wsE530.Cells[last530, 3]].Value;
                        for (int r = 2; r <= last530; r++)
                        {
                            string idPai530 = d530[r, 3]?.ToString();
                            if (!string.IsNullOrEmpty(idPai530) && vinculosE530.ContainsKey(idPai530))
                            {
                                // Only column 3 is rewritten, one cell at a time. E530 rows with
                                // no parent or an unmapped parent keep their current value.
                                wsE530.Cells[r, 3].Value = vinculosE530[idPai530];
                            }
                        }
                    }
                }

                // 7. Substituir abas
                LimparAba(wb, "Reg_E500");
                // Reg_E530 is not in this list, so its rows remain and keep the parent ids just
                // updated.
                LimparAba(wb, "Reg_E510");
                LimparAba(wb, "Reg_E520");

                // Each header array lines up with the object[] layout built above for that record,
                // so changing one without the other shifts the columns.
                EscreverNaAba(wb, "Reg_E500", new string[] { "ID_SPED", "ID_Registro", "ID_Pai", "Reg", "IND_APUR", "DT_INI", "DT_FIN" }, dadosE500);
                EscreverNaAba(wb, "Reg_E510", new string[] { "ID_SPED", "ID_Registro", "ID_Pai", "Reg", "CFOP", "CST_IPI", "VL_CONT_IPI", "VL_BC_IPI", "VL_IPI" }, dadosE510);
                EscreverNaAba(wb, "Reg_E520", new string[] { "ID_SPED", "ID_Registro", "ID_Pai", "Reg", "VL_SD_ANT_IPI", "VL_DEB_IPI", "VL_CRED_IPI", "VL_OD_IPI", "VL_OC_IPI", "VL_SC_IPI", "VL_SD_IPI" }, dadosE520);

                app.ScreenUpdating = true;
                MessageBox.Show("Apuração de IPI gerada com sucesso para os SPEDs processados!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);

            }
            catch (Exception ex)
            {
                // On an exception the run stops where it failed, and any sheets already changed
                // stay changed.
                Logger.LogError(ex, "Erro ao gerar apuração de IPI pelo C190");
                MessageBox.Show("Ocorreu um erro: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
