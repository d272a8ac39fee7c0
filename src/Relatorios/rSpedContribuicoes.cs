/*
 * Reads the SPED Contribuições register sheets of the active Excel workbook and groups every row
 * by the file name in its first column, building one SpedContribuicoesData per file before handing
 * them all to GerarRelatorioExcel. Each loop indexes rows and columns from 1 and starts at row 2,
 * so row 1 of every sheet is treated as a header. The M100 and M500 passes must run before M105
 * and M505 because they fill the per-file rate maps those later passes look up. Any exception is
 * caught, logged and reported in a generic error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        /// <summary>
        /// Runs the whole import in one pass with no parameters: read sheets, merge by file, build
        /// the report, then tell the user it succeeded.
        /// </summary>
        public static void ExecutarImportacao()
        {
            try
            {
                // Excel is reached through late-bound dynamic COM calls, so a misspelled member
                // only fails at run time.
                dynamic excel = ExcelDnaUtil.Application;
                dynamic wb = excel.ActiveWorkbook;
                // Without an open workbook it warns and returns before any sheet is read.
                if (wb == null) { MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Aba Resumo Pessoas Jurídicas (PIS/COFINS)
                object[,] resPj = ObterDadosAba(wb, "Reg_0000");

                // Each of these arrays may be null, and every pass below checks for that before
                // looping, so any single sheet can be absent.
                object[,] reg0110 = ObterDadosAba(wb, "Reg_0110"); // Regime
                object[,] m100 = ObterDadosAba(wb, "Reg_M100"); // Créditos PIS (alíquotas)
                object[,] m500 = ObterDadosAba(wb, "Reg_M500"); // Créditos COFINS (alíquotas)
                object[,] m105 = ObterDadosAba(wb, "Reg_M105"); // Base detalhada PIS
                object[,] m110 = ObterDadosAba(wb, "Reg_M110"); // Ajustes PIS
                object[,] m200 = ObterDadosAba(wb, "Reg_M200"); // Apuração PIS
                object[,] m210 = ObterDadosAba(wb, "Reg_M210"); // Analítico PIS
                object[,] m505 = ObterDadosAba(wb, "Reg_M505"); // Base detalhada COFINS
                object[,] m510 = ObterDadosAba(wb, "Reg_M510"); // Ajustes COFINS
                object[,] m600 = ObterDadosAba(wb, "Reg_M600"); // Apuração COFINS
                object[,] m610 = ObterDadosAba(wb, "Reg_M610"); // Analítico COFINS

                // The import stops only when all three of Reg_0000, M200 and M600 are missing; a
                // workbook that has only, say, Reg_M105 still goes on.
                if (resPj == null && m200 == null && m600 == null)
                {
                    MessageBox.Show("As abas do SPED Contribuições não foram encontradas nesta planilha.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Maps the value in column 1 of each row to its record. A blank first cell falls
                // into the "Geral" bucket. Every pass creates the entry on demand, so a file
                // present in only one sheet still gets a record.
                var registros = new Dictionary<string, SpedContribuicoesData>();

                // Map Aliquotas PIS
                var aliqPis = new Dictionary<string, double>();
                // The upper bound is inclusive because the row index runs from 1 up to
                // GetLength(0).
                if (m100 != null) for (int r = 2; r <= m100.GetLength(0); r++)
                {
                    // Every cell read first checks GetLength(1) against the column it needs, so a
                    // narrower sheet yields "" or 0 instead of throwing IndexOutOfRangeException.
                    string codCont = m100.GetLength(1) >= 2 ? m100[r, 2]?.ToString() ?? "" : "";
                    double aliquota = m100.GetLength(1) >= 8 ? ParseDouble(m100[r, 8]?.ToString()) : 0;
                    // The key joins file and contribution code with a pipe, so rows from "A.txt"
                    // with code "01" give "A.txt|01". Rows without a code are kept out of the map.
                    // If a key repeats, the last row's rate wins.
                    if (!string.IsNullOrEmpty(codCont)) aliqPis[(m100[r, 1]?.ToString() ?? "Geral") + "|" + codCont] = aliquota;
                    string arq = m100[r, 1]?.ToString() ?? "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Column 15 is summed over every M100 row of the same file rather than
                    // overwritten.
                    registros[arq].ValorCredPisM100 += m100.GetLength(1) >= 15 ? ParseDouble(m100[r, 15]?.ToString()) : 0; // VL_CRED_DISP
                }

                // Map Aliquotas COFINS
                var aliqCofins = new Dictionary<string, double>();
                // Mirrors the M100 pass but writes to a separate map and total, so the same
                // contribution code can carry different PIS and COFINS rates.
                if (m500 != null) for (int r = 2; r <= m500.GetLength(0); r++)
                {
                    string codCont = m500.GetLength(1) >= 2 ? m500[r, 2]?.ToString() ?? "" : "";
                    double aliquota = m500.GetLength(1) >= 8 ? ParseDouble(m500[r, 8]?.ToString()) : 0;
                    // Keyed exactly like the PIS map so the M505 pass can build the same
                    // "file|code" lookup.
                    if (!string.IsNullOrEmpty(codCont)) aliqCofins[(m500[r, 1]?.ToString() ?? "Geral") + "|" + codCont] = aliquota;
                    string arq = m500[r, 1]?.ToString() ?? "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    registros[arq].ValorCredCofinsM500 += m500.GetLength(1) >= 15 ? ParseDouble(m500[r, 15]?.ToString()) : 0; // VL_CRED_DISP
                }

                // Resumo PJ
                if (resPj != null)
                {
                    for (int r = 2; r <= resPj.GetLength(0); r++)
                    {
                        // The ?? binds tighter than ?:, so a null first cell also falls back to
                        // "Geral".
                        string arq = resPj.GetLength(1) >= 1 ? resPj[r, 1]?.ToString() ?? "Geral" : "Geral";
                        if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };

                        // Only the text "0" in column 6 counts as Original. Any other value,
                        // including an empty cell, gives Retificador. A sheet with fewer than 6
                        // columns leaves Tipo empty.
                        registros[arq].Tipo = resPj.GetLength(1) >= 6 ? (resPj[r, 6]?.ToString() == "0" ? "Original" : "Retificador") : "";
                        // With several Reg_0000 rows for one file, each row overwrites these
                        // fields, so the last row decides.
                        registros[arq].DataInicio = FormatDate(resPj.GetLength(1) >= 9 ? resPj[r, 9]?.ToString() ?? "" : "");
                        registros[arq].DataFim = FormatDate(resPj.GetLength(1) >= 10 ? resPj[r, 10]?.ToString() ?? "" : "");
                        registros[arq].NomeEmpresa = resPj.GetLength(1) >= 11 ? resPj[r, 11]?.ToString() ?? "" : "";
                        registros[arq].CNPJ = FormatCNPJ(resPj.GetLength(1) >= 12 ? resPj[r, 12]?.ToString() ?? "" : "");
                        // When column 12 gives no CNPJ, the company name column is run through
                        // FormatCNPJ instead.
                        if (string.IsNullOrEmpty(registros[arq].CNPJ)) registros[arq].CNPJ = FormatCNPJ(registros[arq].NomeEmpresa);
                    }
                }

                // 0110 Regime
                if (reg0110 != null) for (int r = 2; r <= reg0110.GetLength(0); r++)
                {
                    string arq = reg0110.GetLength(1) >= 1 ? reg0110[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Column 5 holds the regime code. Values other than "1", "2" or "3" leave
                    // RegimeTributario unchanged.
                    string in12 = reg0110.GetLength(1) >= 5 ? reg0110[r, 5]?.ToString() ?? "" : "";
                    if (in12 == "1") registros[arq].RegimeTributario = "Não Cumulativo";
                    else if (in12 == "2") registros[arq].RegimeTributario = "Cumulativo";
                    else if (in12 == "3") registros[arq].RegimeTributario = "Misto";
                }

                // M105 PIS
                if (m105 != null) for (int r = 2; r <= m105.GetLength(0); r++)
                {
                    string arq = m105.GetLength(1) >= 1 ? m105[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // In M105 the contribution code sits in column 3, not column 2 as in M100.
                    // This code and the file name form the key into aliqPis.
                    string codCont = m105.GetLength(1) >= 3 ? m105[r, 3]?.ToString() ?? "" : "";
                    // When no M100 rate matches, the rate is 0, so this line's Imposto also ends
                    // up 0.
                    double aliq = aliqPis.ContainsKey(arq + "|" + codCont) ? aliqPis[arq + "|" + codCont] : 0;
                    
                    // Column 10 is the base the tax is computed on. Columns 7 to 9 are only
                    // carried along for display.
                    double vlBc = m105.GetLength(1) >= 10 ? ParseDouble(m105[r, 10]?.ToString()) : 0;

                    // The rate is treated as a percentage: a base of 10000 at 1.65 gives 10000 ×
                    // 0.0165 = 165.
                    registros[arq].CreditosPisM105.Add(new M105_M505
                    {
                        NatBcCred = m105.GetLength(1) >= 5 ? m105[r, 5]?.ToString() ?? "" : "",
                        Cst = m105.GetLength(1) >= 6 ? m105[r, 6]?.ToString() ?? "" : "",
                        VlBcTot = m105.GetLength(1) >= 7 ? ParseDouble(m105[r, 7]?.ToString()) : 0,
                        VlBcCump = m105.GetLength(1) >= 8 ? ParseDouble(m105[r, 8]?.ToString()) : 0,
                        VlBcNaoCum = m105.GetLength(1) >= 9 ? ParseDouble(m105[r, 9]?.ToString()) : 0,
                        VlBc = vlBc,
                        DescCred = m105.GetLength(1) >= 13 ? m105[r, 13]?.ToString() ?? "" : "",
                        Aliquota = aliq,
                        Imposto = vlBc * (aliq / 100.0)
                    });
                }

                // M110 PIS
                if (m110 != null) for (int r = 2; r <= m110.GetLength(0); r++)
                {
                    // Same "Geral" fallback as the other passes, so ajustes and créditos of an
                    // unnamed file land on one record.
                    string arq = m110.GetLength(1) >= 1 ? m110[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Each M110 row is appended as its own adjustment; nothing here nets them or
                    // checks IndAj.
                    registros[arq].AjustesCreditoPisM110.Add(new M110_M510
                    {
                        IndAj = m110.GetLength(1) >= 5 ? m110[r, 5]?.ToString() ?? "" : "",
                        VlAj = m110.GetLength(1) >= 6 ? ParseDouble(m110[r, 6]?.ToString()) : 0,
                        CodAj = m110.GetLength(1) >= 7 ? m110[r, 7]?.ToString() ?? "" : "",
                        NumDoc = m110.GetLength(1) >= 8 ? m110[r, 8]?.ToString() ?? "" : "",
                        DescrAj = m110.GetLength(1) >= 9 ? m110[r, 9]?.ToString() ?? "" : ""
                    });
                }

                // M505 COFINS
                if (m505 != null) for (int r = 2; r <= m505.GetLength(0); r++)
                {
                    // COFINS counterpart of the M105 pass, reading the same column positions.
                    string arq = m505.GetLength(1) >= 1 ? m505[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Column 3 again holds the contribution code, looked up in aliqCofins, never
                    // in aliqPis.
                    string codCont = m505.GetLength(1) >= 3 ? m505[r, 3]?.ToString() ?? "" : "";
                    // A missing M500 rate gives 0 and therefore a zero Imposto.
                    double aliq = aliqCofins.ContainsKey(arq + "|" + codCont) ? aliqCofins[arq + "|" + codCont] : 0;

                    // Base in column 10, multiplied by the rate percentage below just as for PIS.
                    double vlBc = m505.GetLength(1) >= 10 ? ParseDouble(m505[r, 10]?.ToString()) : 0;

                    // Goes to CreditosCofinsM505, kept apart from the PIS list although both use
                    // M105_M505.
                    registros[arq].CreditosCofinsM505.Add(new M105_M505
                    {
                        NatBcCred = m505.GetLength(1) >= 5 ? m505[r, 5]?.ToString() ?? "" : "",
                        Cst = m505.GetLength(1) >= 6 ? m505[r, 6]?.ToString() ?? "" : "",
                        VlBcTot = m505.GetLength(1) >= 7 ? ParseDouble(m505[r, 7]?.ToString()) : 0,
                        VlBcCump = m505.GetLength(1) >= 8 ? ParseDouble(m505[r, 8]?.ToString()) : 0,
                        VlBcNaoCum = m505.GetLength(1) >= 9 ? ParseDouble(m505[r, 9]?.ToString()) : 0,
                        VlBc = vlBc,
                        DescCred = m505.GetLength(1) >= 13 ? m505[r, 13]?.ToString() ?? "" : "",
                        Aliquota = aliq,
                        Imposto = vlBc * (aliq / 100.0)
                    });
                }

                // M510 COFINS
                if (m510 != null) for (int r = 2; r <= m510.GetLength(0); r++)
                {
                    // Records are created on demand here too, so a file seen only in Reg_M510
                    // still gets a record.
                    string arq = m510.GetLength(1) >= 1 ? m510[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Appended one per row, with the same column layout as M110.
                    registros[arq].AjustesCreditoCofinsM510.Add(new M110_M510
                    {
                        IndAj = m510.GetLength(1) >= 5 ? m510[r, 5]?.ToString() ?? "" : "",
                        VlAj = m510.GetLength(1) >= 6 ? ParseDouble(m510[r, 6]?.ToString()) : 0,
                        CodAj = m510.GetLength(1) >= 7 ? m510[r, 7]?.ToString() ?? "" : "",
                        NumDoc = m510.GetLength(1) >= 8 ? m510[r, 8]?.ToString() ?? "" : "",
                        DescrAj = m510.GetLength(1) >= 9 ? m510[r, 9]?.ToString() ?? "" : ""
                    });
                }

                // Apuração PIS (M200)
                if (m200 != null) for (int r = 2; r <= m200.GetLength(0); r++)
                {
                    // File key read from column 1 as in every other pass.
                    string arq = m200.GetLength(1) >= 1 ? m200[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // The record is replaced rather than appended, so with several M200 rows for
                    // one file only the last survives. Column 8 is skipped.
                    registros[arq].ApuracaoPis = new M200_M600
                    {
                        TotalNaoCumulativo = m200.GetLength(1) >= 5 ? ParseDouble(m200[r, 5]?.ToString()) : 0,
                        CreditoDescontado = m200.GetLength(1) >= 6 ? ParseDouble(m200[r, 6]?.ToString()) : 0,
                        CreditoDescAnt = m200.GetLength(1) >= 7 ? ParseDouble(m200[r, 7]?.ToString()) : 0,
                        RetidoFonteNC = m200.GetLength(1) >= 9 ? ParseDouble(m200[r, 9]?.ToString()) : 0,
                        OutrasDeducoesNC = m200.GetLength(1) >= 10 ? ParseDouble(m200[r, 10]?.ToString()) : 0,
                        NaoCumulativoRecolher = m200.GetLength(1) >= 11 ? ParseDouble(m200[r, 11]?.ToString()) : 0,
                        TotalCumulativo = m200.GetLength(1) >= 12 ? ParseDouble(m200[r, 12]?.ToString()) : 0,
                        RetidoFonteCum = m200.GetLength(1) >= 13 ? ParseDouble(m200[r, 13]?.ToString()) : 0,
                        OutrasDeducoesCum = m200.GetLength(1) >= 14 ? ParseDouble(m200[r, 14]?.ToString()) : 0,
                        CumulativoRecolher = m200.GetLength(1) >= 15 ? ParseDouble(m200[r, 15]?.ToString()) : 0,
                        TotalRecolher = m200.GetLength(1) >= 16 ? ParseDouble(m200[r, 16]?.ToString()) : 0
                    };
                }

                // Apuração PIS (M210) - Analítico
                if (m210 != null) for (int r = 2; r <= m210.GetLength(0); r++)
                {
                    // Same per-file grouping, with "Geral" for a blank first cell.
                    string arq = m210.GetLength(1) >= 1 ? m210[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // One entry per M210 row. Only columns 5, 6, 7, 11, 14, 15, 16 and 19 are
                    // read; the columns in between are ignored.
                    registros[arq].AnaliticoPis.Add(new M210_M610
                    {
                        CodContribuicao = m210.GetLength(1) >= 5 ? m210[r, 5]?.ToString() ?? "" : "",
                        ReceitaBruta = m210.GetLength(1) >= 6 ? ParseDouble(m210[r, 6]?.ToString()) : 0,
                        BaseCalculo = m210.GetLength(1) >= 7 ? ParseDouble(m210[r, 7]?.ToString()) : 0,
                        Aliquota = m210.GetLength(1) >= 11 ? ParseDouble(m210[r, 11]?.ToString()) : 0,
                        ValorApurado = m210.GetLength(1) >= 14 ? ParseDouble(m210[r, 14]?.ToString()) : 0,
                        AjusteAcrescimo = m210.GetLength(1) >= 15 ? ParseDouble(m210[r, 15]?.ToString()) : 0,
                        AjusteReducao = m210.GetLength(1) >= 16 ? ParseDouble(m210[r, 16]?.ToString()) : 0,
                        ContribuicaoPeriodo = m210.GetLength(1) >= 19 ? ParseDouble(m210[r, 19]?.ToString()) : 0
                    });
                }

                // Apuração COFINS (M600)
                if (m600 != null) for (int r = 2; r <= m600.GetLength(0); r++)
                {
                    // Same key rule as M200.
                    string arq = m600.GetLength(1) >= 1 ? m600[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Mirrors the M200 mapping column for column, and again the last M600 row per
                    // file wins.
                    registros[arq].ApuracaoCofins = new M200_M600
                    {
                        TotalNaoCumulativo = m600.GetLength(1) >= 5 ? ParseDouble(m600[r, 5]?.ToString()) : 0,
                        CreditoDescontado = m600.GetLength(1) >= 6 ? ParseDouble(m600[r, 6]?.ToString()) : 0,
                        CreditoDescAnt = m600.GetLength(1) >= 7 ? ParseDouble(m600[r, 7]?.ToString()) : 0,
                        RetidoFonteNC = m600.GetLength(1) >= 9 ? ParseDouble(m600[r, 9]?.ToString()) : 0,
                        OutrasDeducoesNC = m600.GetLength(1) >= 10 ? ParseDouble(m600[r, 10]?.ToString()) : 0,
                        NaoCumulativoRecolher = m600.GetLength(1) >= 11 ? ParseDouble(m600[r, 11]?.ToString()) : 0,
                        TotalCumulativo = m600.GetLength(1) >= 12 ? ParseDouble(m600[r, 12]?.ToString()) : 0,
                        RetidoFonteCum = m600.GetLength(1) >= 13 ? ParseDouble(m600[r, 13]?.ToString()) : 0,
                        OutrasDeducoesCum = m600.GetLength(1) >= 14 ? ParseDouble(m600[r, 14]?.ToString()) : 0,
                        CumulativoRecolher = m600.GetLength(1) >= 15 ? ParseDouble(m600[r, 15]?.ToString()) : 0,
                        TotalRecolher = m600.GetLength(1) >= 16 ? ParseDouble(m600[r, 16]?.ToString()) : 0
                    };
                }

                // Apuração COFINS (M610) - Analítico
                if (m610 != null) for (int r = 2; r <= m610.GetLength(0); r++)
                {
                    // Grouped by file like the PIS analytic pass.
                    string arq = m610.GetLength(1) >= 1 ? m610[r, 1]?.ToString() ?? "Geral" : "Geral";
                    if (!registros.ContainsKey(arq)) registros[arq] = new SpedContribuicoesData { Arquivo = arq };
                    // Same column picks as M210; the rate here comes from the sheet itself, not
                    // from the M500 map.
                    registros[arq].AnaliticoCofins.Add(new M210_M610
                    {
                        CodContribuicao = m610.GetLength(1) >= 5 ? m610[r, 5]?.ToString() ?? "" : "",
                        ReceitaBruta = m610.GetLength(1) >= 6 ? ParseDouble(m610[r, 6]?.ToString()) : 0,
                        BaseCalculo = m610.GetLength(1) >= 7 ? ParseDouble(m610[r, 7]?.ToString()) : 0,
                        Aliquota = m610.GetLength(1) >= 11 ? ParseDouble(m610[r, 11]?.ToString()) : 0,
                        ValorApurado = m610.GetLength(1) >= 14 ? ParseDouble(m610[r, 14]?.ToString()) : 0,
                        AjusteAcrescimo = m610.GetLength(1) >= 15 ? ParseDouble(m610[r, 15]?.ToString()) : 0,
                        AjusteReducao = m610.GetLength(1) >= 16 ? ParseDouble(m610[r, 16]?.ToString()) : 0,
                        ContribuicaoPeriodo = m610.GetLength(1) >= 19 ? ParseDouble(m610[r, 19]?.ToString()) : 0
                    });
                }

                // This happens when every sheet found has only its header row; the method then
                // returns with no message.
                if (registros.Count == 0) return;

                // All records, including the "Geral" bucket, are passed on as one list.
                GerarRelatorioExcel(registros.Values.ToList());
                MessageBox.Show("Relatório de Apuração PIS/COFINS gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The log keeps the exception details, while the user only sees a generic message.
                Logger.LogError(ex, "Erro ao gerar o relatório PIS/COFINS.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
