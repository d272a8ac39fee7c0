/*
 * Reads one or more earlier SPED Contribuições text files and carries their remaining PIS/Pasep
 * (1100) and Cofins (1500) credit balances into the Reg_1100 and Reg_1500 sheets of the workbook.
 * Each file is scanned line by line: the 0000 header supplies the period shown in the final
 * message, and the 1100 and 1500 lines with a positive final balance are merged into the rows
 * already on the sheets. Rows are matched on period, credit code, origin and branch CNPJ and
 * updated in place; unmatched rows get fresh ids and hang under the current period's 1001 parent.
 * Both sheets are then rewritten and the Bloco 1 reconciliation runs, while Excel screen updating
 * and calculation mode stay switched off until the finally block restores them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ExcelDna.Integration;
using LorleNia.Utils;
using LorleNia.FuncUteis;
using System.Windows.Forms;
using System.Linq;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBloco1
    {
        /// <summary>
        /// Importa os saldos acumulados de PIS/Pasep (Reg. 1100) e Cofins (Reg. 1500) de um arquivo SPED
        /// Contribuições anterior e os transporta para as abas Reg_1100 e Reg_1500.
        /// </summary>
        public static void ImportarSaldosSpedAnterior(dynamic wbAtivo = null)
        {
            // Late-bound Excel Application object from Excel-DNA; every property used on it below
            // is resolved at run time.
            dynamic app = ExcelDnaUtil.Application;
            
            // With no workbook passed in, the active one is used; the second check covers the case
            // where Excel has no workbook open at all.
            if (wbAtivo == null)
            {
                wbAtivo = app.ActiveWorkbook;
            }

            if (wbAtivo == null)
            {
                MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cancelling the dialog yields null or an empty array, and the method returns before
            // any Excel setting has been changed.
            string[] arquivos = Dialogos.SelecionarArquivos(
                "Selecione o arquivo SPED Contribuições Anterior (TXT)",
                "Arquivos SPED (*.txt)|*.txt|Todos os Arquivos (*.*)|*.*"
            );

            if (arquivos == null || arquivos.Length == 0)
            {
                return;
            }

            // Both settings are captured before the try so the finally block can put them back on
            // every exit path, including the early return when nothing is found.
            bool screenUpdatingOriginal = app.ScreenUpdating;
            dynamic calculationOriginal = app.Calculation;

            try
            {
                app.ScreenUpdating = false;
                // Manual calculation stops Excel recalculating while many cells are written; the
                // saved mode is restored at the end.
                app.Calculation = -4135; // xlCalculationManual
                // The code-page provider must be registered before Encoding.GetEncoding(1252) is
                // called for the reader below; on .NET Core and later that call throws without it.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // 1. Obter o último IdRegistro (IdTab) nas abas de destino e o PeriodoAtual/ReferenciaCalculada do Bloco M
                Dictionary<string, string> dictPeriodosNativos = ObterPeriodosReg0000(wbAtivo);
                // The current period is the first key enumerated from the 0000 lookup; with an
                // empty lookup it falls back to "1".
                string periodoAtual = dictPeriodosNativos.Keys.FirstOrDefault() ?? "1";
                // When the lookup has entries the key is always present, so the fallback branch
                // only runs when it is empty, where Values.FirstOrDefault() is null and the MMyyyy
                // text comes from ExtrairMMyyyyDeTexto("1"). This value must be MMyyyy because it
                // is compared with PER_APU_CRED to skip current-period credits.
                string periodoFormatado = dictPeriodosNativos.ContainsKey(periodoAtual) 
                    ? dictPeriodosNativos[periodoAtual]
                    : (dictPeriodosNativos.Values.FirstOrDefault() ?? ExtrairMMyyyyDeTexto(periodoAtual));

                // Ids are kept at 700000 or above; each new 1100/1500 row takes idMax + 10, so
                // with an existing maximum of 700350 the first new row becomes 700360.
                int idMax = ObterMaxIdRegistro(wbAtivo); // Começar de 700000 ou do maior registro existente
                if (idMax < 700000) idMax = 700000;

                // Extrair todos os IdSped únicos (CodSped) do Bloco M para salvar nos registros do Bloco 1 (Nativo)
                var setIdSpedBlocoM = new HashSet<string>(dictPeriodosNativos.Keys, StringComparer.OrdinalIgnoreCase);
                if (setIdSpedBlocoM.Count == 0) 
                {
                    setIdSpedBlocoM.Add(periodoAtual);
                }

                // Registro 1001 nativo do período atual (pai dos registros 1100/1500)
                Dictionary<string, string> dict1001 = ObterOuCriar1001Dict(wbAtivo, setIdSpedBlocoM, ref idMax);
                // When the current period has no 1001 entry the parent id falls back to the
                // literal "700010".
                string idNativo1001 = dict1001.ContainsKey(periodoAtual) ? dict1001[periodoAtual] : "700010";

                // 2. Coletar registros nativos já existentes (para fazer o Update)
                List<ItemCreditoBloco1> existentes1100 = ColetarItensBloco1Existentes(wbAtivo, "Reg_1100");
                List<ItemCreditoBloco1> existentes1500 = ColetarItensBloco1Existentes(wbAtivo, "Reg_1500");

                // Rows with no balance in either field (0.001 or less, treating rounding residue
                // as zero) are dropped before matching, so they are neither matched nor written
                // back.
                existentes1100.RemoveAll(x => x.SdCredDispEfd <= 0.001 && x.SldCredFim <= 0.001);
                existentes1500.RemoveAll(x => x.SdCredDispEfd <= 0.001 && x.SldCredFim <= 0.001);

                // Counters and totals grow once for each accepted 1100/1500 line, updates
                // included, and feed only the final message.
                int pisCount = 0;
                int cofinsCount = 0;
                double totalPIS = 0;
                double totalCOFINS = 0;
                // Collects the distinct MMyyyy periods of the files' 0000 headers, joined with ",
                // ", for the closing message.
                string periodoAnteriorStr = "";

                // 3. Processar arquivos SPED Contribuições anteriores selecionados
                foreach (string arquivo in arquivos)
                {
                    // Paths that no longer exist are skipped without notice.
                    if (!File.Exists(arquivo)) continue;

                    string periodo = "";
                    // The files are decoded as Windows-1252.
                    using (var reader = new StreamReader(arquivo, System.Text.Encoding.GetEncoding(1252)))
                    {
                        string linha;
                        while ((linha = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(linha)) continue;
                            // Lines are recognised only by their leading register prefix; any
                            // other register is ignored.
                            if (linha.StartsWith("|0000|"))
                            {
                                // O campo 6 do registro 0000 é a data inicial (ddMMyyyy)
                                string[] camposDate = linha.Split('|');
                                // Because each line starts with "|", element 0 of the split is
                                // empty and element 1 is the register code, so element 6 is the
                                // sixth field of the record.
                                if (camposDate.Length >= 8)
                                {
                                    // Slashes and dashes are removed first; "01032023" then yields
                                    // Substring(2, 6) = "032023". A six-character date is taken as
                                    // is, and any other length leaves the period empty so it is
                                    // not listed.
                                    string dtIni = camposDate[6].Replace("/", "").Replace("-", "").Trim();
                                    if (dtIni.Length >= 8)
                                    {
                                        periodo = dtIni.Substring(2, 6); // MMyyyy
                                    }
                                    else if (dtIni.Length == 6)
                                    {
                                        periodo = dtIni;
                                    }

                                    // The substring test against the joined text keeps a period
                                    // that appears in several files from being listed twice.
                                    if (!string.IsNullOrEmpty(periodo) && !periodoAnteriorStr.Contains(periodo))
                                    {
                                        if (periodoAnteriorStr.Length > 0) periodoAnteriorStr += ", ";
                                        periodoAnteriorStr += periodo;
                                    }
                                }
                            }
                            else if (linha.StartsWith("|1100|"))
                            {
                                string[] campos = linha.Split('|');
                                // At least 19 elements are required so that every index read
                                // below, up to 18, exists.
                                if (campos.Length >= 19)
                                {
                                    double vlSaldoCredAntFim = 0;
                                    if (campos.Length >= 19)
                                    {
                                        // Element 18 is read first as the remaining final balance.
                                        vlSaldoCredAntFim = ParseDoubleSafe(campos[18]);
                                    }

                                    // Ajuste de seguranca caso o leiaute tenha campos ligeiramente deslocados
                                    if (vlSaldoCredAntFim <= 0.001)
                                    {
                                        // Fallback: scans from the last element back to index 6
                                        // and takes the first non-blank one, so a trailing empty
                                        // element from a closing "|" is skipped; if element 18 is
                                        // blank and element 17 holds "150,00", that value is used.
                                        for (int i = campos.Length - 1; i >= 6; i--)
                                        {
                                            if (!string.IsNullOrWhiteSpace(campos[i]))
                                            {
                                                vlSaldoCredAntFim = ParseDoubleSafe(campos[i]);
                                                break;
                                            }
                                        }
                                    }

                                    // The continue moves to the next line of the file, so credits
                                    // with no remaining balance are never counted or stored.
                                    if (vlSaldoCredAntFim <= 0.001) continue; // Somente saldos remanescentes positivos

                                    string perApu = campos[2].Trim();
                                    // A five-character period is left-padded, so "32023" becomes
                                    // "032023" and can match the MMyyyy period of the workbook.
                                    if (perApu.Length == 5) perApu = "0" + perApu; // normaliza DMyyyy -> MMyyyy
                                    // Credits from the workbook's own period are skipped; only
                                    // balances from earlier periods are carried in.
                                    if (!string.IsNullOrEmpty(periodoFormatado) && perApu == periodoFormatado) continue; // Ignora o periodo corrente

                                    string origCred = campos[3].Trim();
                                    // A one-digit origin is padded ("1" becomes "01") so it
                                    // compares equal to the stored value when matching.
                                    if (origCred.Length == 1) origCred = "0" + origCred;
                                    string cnpjSuc = campos[4].Trim();
                                    // A blank credit code defaults to "101".
                                    string codCred = string.IsNullOrWhiteSpace(campos[5]) ? "101" : campos[5].Trim();
                                    double vlCredApu = ParseDoubleSafe(campos[6]);
                                    double vlCredExtApu = ParseDoubleSafe(campos[7]);
                                    double vlTotCredApu = ParseDoubleSafe(campos[8]);
                                    // When the total field is zero but the base credit is
                                    // positive, the total takes the base credit's value.
                                    if (vlTotCredApu == 0 && vlCredApu > 0) vlTotCredApu = vlCredApu;

                                    // Each prior-period figure adds two columns: 9 with 13, 10
                                    // with 14 and 11 with 15. For example "100,00" in 9 and
                                    // "50,00" in 13 give 150.
                                    double vlCredDescPaAnt = ParseDoubleSafe(campos[9]) + ParseDoubleSafe(campos[13]);
                                    double vlCredPerPaAnt = ParseDoubleSafe(campos[10]) + ParseDoubleSafe(campos[14]);
                                    double vlCredDcompPaAnt = ParseDoubleSafe(campos[11]) + ParseDoubleSafe(campos[15]);
                                    // The remaining final balance becomes both the opening
                                    // available balance and the closing balance of the stored row.
                                    double vlCredDisp = vlSaldoCredAntFim;

                                    // Procurar existente por PerApuCred, CodCred, OrigCred, CnpjSuc
                                    var itemExistente = existentes1100.FirstOrDefault(x => 
                                        x.PerApuCred == perApu && x.CodCred == codCred && x.OrigCred == origCred && x.CnpjSuc == cnpjSuc);

                                    if (itemExistente != null)
                                    {
                                        // An update overwrites the imported values and clears
                                        // VlCredDescEfd, but VlCredPerEfd, VlCredDcompEfd,
                                        // VlCredTrans and VlCredOut keep whatever the row already
                                        // held.
                                        itemExistente.VlCredApu = vlCredApu;
                                        itemExistente.VlCredExtApu = vlCredExtApu;
                                        itemExistente.VlTotCredApu = vlTotCredApu;
                                        itemExistente.VlCredDescPaAnt = vlCredDescPaAnt;
                                        itemExistente.VlCredPerPaAnt = vlCredPerPaAnt;
                                        itemExistente.VlCredDcompPaAnt = vlCredDcompPaAnt;
                                        itemExistente.SdCredDispEfd = vlCredDisp;
                                        itemExistente.VlCredDescEfd = 0;
                                        itemExistente.SldCredFim = vlCredDisp;
                                    }
                                    else
                                    {
                                        // New rows take the next id in steps of 10, belong to the
                                        // current period and its 1001 parent, and start with every
                                        // EFD movement at zero, so SldCredFim equals
                                        // SdCredDispEfd.
                                        idMax += 10;
                                        existentes1100.Add(new ItemCreditoBloco1
                                        {
                                            IdSped = periodoAtual,
                                            IdRegistro = idMax.ToString(),
                                            IdPai = idNativo1001,
                                            Reg = "1100",
                                            PerApuCred = perApu,
                                            OrigCred = origCred,
                                            CnpjSuc = cnpjSuc,
                                            CodCred = codCred,
                                            VlCredApu = vlCredApu,
                                            VlCredExtApu = vlCredExtApu,
                                            VlTotCredApu = vlTotCredApu,
                                            VlCredDescPaAnt = vlCredDescPaAnt,
                                            VlCredPerPaAnt = vlCredPerPaAnt,
                                            VlCredDcompPaAnt = vlCredDcompPaAnt,
                                            SdCredDispEfd = vlCredDisp,
                                            VlCredDescEfd = 0,
                                            VlCredPerEfd = 0,
                                            VlCredDcompEfd = 0,
                                            VlCredTrans = 0,
                                            VlCredOut = 0,
                                            SldCredFim = vlCredDisp
                                        });
                                    }

                                    // Counted even when the line only updated an existing row, so
                                    // the count can exceed the number of rows actually added.
                                    pisCount++;
                                    totalPIS += vlCredDisp;
                                }
                            }
                            else if (linha.StartsWith("|1500|"))
                            {
                                string[] campos = linha.Split('|');
                                // The Cofins branch repeats the PIS branch with the same field
                                // positions, defaults and thresholds; only the target list and the
                                // counters differ.
                                if (campos.Length >= 19)
                                {
                                    double vlSaldoCredAntFim = 0;
                                    if (campos.Length >= 19)
                                    {
                                        vlSaldoCredAntFim = ParseDoubleSafe(campos[18]);
                                    }

                                    // Ajuste de seguranca caso o leiaute tenha campos ligeiramente deslocados
                                    if (vlSaldoCredAntFim <= 0.001)
                                    {
                                        for (int i = campos.Length - 1; i >= 6; i--)
                                        {
                                            if (!string.IsNullOrWhiteSpace(campos[i]))
                                            {
                                                vlSaldoCredAntFim = ParseDoubleSafe(campos[i]);
                                                break;
                                            }
                                        }
                                    }

                                    if (vlSaldoCredAntFim <= 0.001) continue; // Somente saldos remanescentes positivos

                                    string perApu = campos[2].Trim();
                                    if (perApu.Length == 5) perApu = "0" + perApu; // normaliza DMyyyy -> MMyyyy
                                    if (!string.IsNullOrEmpty(periodoFormatado) && perApu == periodoFormatado) continue; // Ignora o periodo corrente

                                    string origCred = campos[3].Trim();
                                    if (origCred.Length == 1) origCred = "0" + origCred;
                                    string cnpjSuc = campos[4].Trim();
                                    string codCred = string.IsNullOrWhiteSpace(campos[5]) ? "101" : campos[5].Trim();
                                    double vlCredApu = ParseDoubleSafe(campos[6]);
                                    double vlCredExtApu = ParseDoubleSafe(campos[7]);
                                    double vlTotCredApu = ParseDoubleSafe(campos[8]);
                                    if (vlTotCredApu == 0 && vlCredApu > 0) vlTotCredApu = vlCredApu;

                                    double vlCredDescPaAnt = ParseDoubleSafe(campos[9]) + ParseDoubleSafe(campos[13]);
                                    double vlCredPerPaAnt = ParseDoubleSafe(campos[10]) + ParseDoubleSafe(campos[14]);
                                    double vlCredDcompPaAnt = ParseDoubleSafe(campos[11]) + ParseDoubleSafe(campos[15]);
                                    double vlCredDisp = vlSaldoCredAntFim;

                                    // Matching here uses only the 1500 rows, so a PIS and a Cofins
                                    // credit with the same keys never touch each other.
                                    var itemExistente = existentes1500.FirstOrDefault(x => 
                                        x.PerApuCred == perApu && x.CodCred == codCred && x.OrigCred == origCred && x.CnpjSuc == cnpjSuc);

                                    if (itemExistente != null)
                                    {
                                        itemExistente.VlCredApu = vlCredApu;
                                        itemExistente.VlCredExtApu = vlCredExtApu;
                                        itemExistente.VlTotCredApu = vlTotCredApu;
                                        itemExistente.VlCredDescPaAnt = vlCredDescPaAnt;
                                        itemExistente.VlCredPerPaAnt = vlCredPerPaAnt;
                                        itemExistente.VlCredDcompPaAnt = vlCredDcompPaAnt;
                                        itemExistente.SdCredDispEfd = vlCredDisp;
                                        itemExistente.VlCredDescEfd = 0;
                                        itemExistente.SldCredFim = vlCredDisp;
                                    }
                                    else
                                    {
                                        // idMax is shared with the 1100 branch, so ids given out
                                        // in this run are unique across both sheets.
                                        idMax += 10;
                                        existentes1500.Add(new ItemCreditoBloco1
                                        {
                                            IdSped = periodoAtual,
                                            IdRegistro = idMax.ToString(),
                                            IdPai = idNativo1001,
                                            Reg = "1500",
                                            PerApuCred = perApu,
                                            OrigCred = origCred,
                                            CnpjSuc = cnpjSuc,
                                            CodCred = codCred,
                                            VlCredApu = vlCredApu,
                                            VlCredExtApu = vlCredExtApu,
                                            VlTotCredApu = vlTotCredApu,
                                            VlCredDescPaAnt = vlCredDescPaAnt,
                                            VlCredPerPaAnt = vlCredPerPaAnt,
                                            VlCredDcompPaAnt = vlCredDcompPaAnt,
                                            SdCredDispEfd = vlCredDisp,
                                            VlCredDescEfd = 0,
                                            VlCredPerEfd = 0,
                                            VlCredDcompEfd = 0,
                                            VlCredTrans = 0,
                                            VlCredOut = 0,
                                            SldCredFim = vlCredDisp
                                        });
                                    }

                                    // Same counting rule as for PIS: every accepted line is
                                    // counted, updates included.
                                    cofinsCount++;
                                    totalCOFINS += vlCredDisp;
                                }
                            }
                        }
                    }
                }

                // If no line was accepted, nothing is written; the return still passes through the
                // finally block, which restores screen updating and calculation.
                if (pisCount == 0 && cofinsCount == 0)
                {
                    MessageBox.Show("Nenhum saldo credor remanescente (SLD_CRED_FIM > 0) foi encontrado nos registros 1100 e 1500 do arquivo selecionado.", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 4. Filtrar listas finais para conter apenas registros com saldo positivo de fato
                existentes1100 = existentes1100.Where(x => x.SdCredDispEfd > 0.001 || x.SldCredFim > 0.001).ToList();
                existentes1500 = existentes1500.Where(x => x.SdCredDispEfd > 0.001 || x.SldCredFim > 0.001).ToList();

                // 5. Converter Lists em Datasets para escrita na planilha
                var data1100 = existentes1100.Select(ConverterParaLinhaBloco1).ToList();
                var data1500 = existentes1500.Select(ConverterParaLinhaBloco1).ToList();

                // 6. Gravar na planilha
                GravarAba(wbAtivo, "Reg_1100", ObterCabecalho1100(), data1100);
                GravarAba(wbAtivo, "Reg_1500", ObterCabecalho1500(), data1500);

                // Executar algoritmo de reconciliação/composição completo para pareamento de créditos (Composição vs. Nativos)
                Auditorias.ApuradorBloco1.ExecutarApuracaoBloco1EmMemoria(wbAtivo, exibirMensagem: false);

                // The period suffix is added only when at least one 0000 header supplied a period.
                string strPeriodoAnt = string.IsNullOrEmpty(periodoAnteriorStr) ? "" : $" (Competência anterior: {periodoAnteriorStr})";
                // Totals use the N2 format of the current culture, showing two decimal places.
                MessageBox.Show($"Saldos do SPED Anterior importados com sucesso!{strPeriodoAnt}\n\n" +
                                $"• PIS/PASEP (Reg. 1100): {pisCount} créditos importados\n" +
                                $"   - Saldo Disponível Inicial: R$ {totalPIS:N2}\n\n" +
                                $"• COFINS (Reg. 1500): {cofinsCount} créditos importados\n" +
                                $"   - Saldo Disponível Inicial: R$ {totalCOFINS:N2}\n\n" +
                                $"Os saldos foram transportados para as abas Reg_1100 e Reg_1500 e já foram reconciliados com o Bloco M.",
                                "Importação de Saldos Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure after the dialog is logged and shown to the user; the finally block
                // still runs.
                Logger.LogError(ex, "Erro ao importar saldos do SPED anterior para o Bloco 1.");
                MessageBox.Show("Erro ao importar saldos do SPED anterior: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Restores the settings saved before the try, whether the import succeeded,
                // returned early or failed.
                app.ScreenUpdating = screenUpdatingOriginal;
                app.Calculation = calculationOriginal;
            }
        }
    }
}
