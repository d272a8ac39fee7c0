/*
 * Recalculates the PIS and COFINS figures of an open workbook and rewrites the Reg_M100 to
 * Reg_M610 sheets from them. ExecutarApuracaoEmMemoria reads the IDs from Reg_0000 and a per-ID
 * value from Reg_0110, then hands the source sheets to the Processar helpers, which share four
 * ItemTributo lists. For each ID it calls ApurarTributo twice, PIS first and COFINS second, both
 * drawing on one record-ID counter passed by reference, and then links the M110 or M510 rows to
 * the parent row just produced. The eight row lists are written only after every ID is done, and
 * the Bloco 1 routine runs after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        /// <summary>
        /// wbAtivo is used late-bound through dynamic. exibirMensagem only controls the closing
        /// summary box, and Bloco 1 is always called with its own message turned off.
        /// </summary>
        public static void ExecutarApuracaoEmMemoria(dynamic wbAtivo, bool exibirMensagem = false)
        {
            // 0. Coleta os IDs SPED presentes na aba Reg_0000
            var idsReferenciadosNas0120 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object[,] dados0120 = ObterDadosAba(wbAtivo, "Reg_0000");
            if (dados0120 != null)
            {
                // The loop bounds treat the array as 1-based: row 1 is the header and is skipped,
                // and column 1 holds the ID.
                for (int i = 2; i <= dados0120.GetLength(0); i++)
                {
                    // Empty cells and whitespace-only IDs are dropped. The set ignores case, so
                    // "a1" and "A1" count as one ID.
                    string idSped = dados0120[i, 1]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(idSped))
                    {
                        idsReferenciadosNas0120.Add(idSped);
                    }
                }
            }

            // Parser do Registro_0110 para descobrir o tipo de apuração por IdSped
            Dictionary<string, string> tiposDeApuracaoPorId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Column 5 is kept for each ID, and a later row with the same ID overwrites an earlier
            // one.
            object[,] plano0110 = ObterDadosAba(wbAtivo, "Reg_0110");
            if (plano0110 != null)
            {
                for (int j = 2; j <= plano0110.GetLength(0); j++)
                {
                    string idSpedCod0110 = plano0110[j, 1]?.ToString()?.Trim() ?? "";
                    // Falls back to "1" when the sheet has fewer than 5 columns or the cell is
                    // empty. A cell holding only spaces yields "" after Trim, not "1".
                    string tipoApuracao0110 = plano0110.GetLength(1) >= 5 ? (plano0110[j, 5]?.ToString()?.Trim() ?? "1") : "1";
                    if (!string.IsNullOrEmpty(idSpedCod0110))
                    {
                        tiposDeApuracaoPorId[idSpedCod0110] = tipoApuracao0110;
                    }
                }
            }

            // Each dictionary is built from its own parent sheet and passed only to the matching
            // Processar call below.
            var abaC100 = BuildIndOperDict(wbAtivo, "Reg_C100");
            var abaA100 = BuildIndOperDict(wbAtivo, "Reg_A100");
            var abaD100 = BuildIndOperDict(wbAtivo, "Reg_D100");

            // Every Processar call below appends to these lists, and the per-ID loop later filters
            // them by IdSped.
            var listaPisC = new List<ItemTributo>();
            var listaCofC = new List<ItemTributo>();
            var listaPisN = new List<ItemTributo>();
            var listaCofN = new List<ItemTributo>();

            // C170, A170 and F100 receive both sets. C175 and F550 receive only the second set.
            // D101/D105, C501/C505 and F120/F130 receive only the first.
            var cstPisCofSaida = new HashSet<string> { "50", "51", "52", "53", "54", "55", "56", "60", "61", "62", "63", "64", "65", "66" };
            var cstPisCofEntrada = new HashSet<string> { "01", "02", "03", "05" };

            var tipoItemPorId = ObterTipoItemDict(wbAtivo);

            // These calls see the ID set as it stands now, before the default "1" is added below,
            // so an empty Reg_0000 gives them an empty set.
            ProcessarC170(wbAtivo, abaC100, tipoItemPorId, cstPisCofSaida, cstPisCofEntrada, listaPisC, listaCofC, listaPisN, listaCofN, idsReferenciadosNas0120);
            ProcessarC175(wbAtivo, cstPisCofEntrada, listaPisN, listaCofN, idsReferenciadosNas0120);
            ProcessarA170(wbAtivo, abaA100, cstPisCofSaida, cstPisCofEntrada, listaPisC, listaCofC, listaPisN, listaCofN, idsReferenciadosNas0120);
            ProcessarD101_D105(wbAtivo, abaD100, cstPisCofSaida, listaPisC, listaCofC, idsReferenciadosNas0120);
            ProcessarC501_C505(wbAtivo, cstPisCofSaida, listaPisC, listaCofC, idsReferenciadosNas0120);
            ProcessarF100(wbAtivo, cstPisCofSaida, cstPisCofEntrada, listaPisC, listaCofC, listaPisN, listaCofN, idsReferenciadosNas0120);
            ProcessarF120_F130(wbAtivo, cstPisCofSaida, listaPisC, listaCofC, idsReferenciadosNas0120);
            ProcessarF550(wbAtivo, cstPisCofEntrada, listaPisN, listaCofN, idsReferenciadosNas0120);

            // 3.1 Coletar valores pai provenientes e Ajustes Bloco M
            var allF600 = ColetarValoresAba(wbAtivo, "Reg_F600", 12);
            // Columns 12 of F600 and 7 of F700 feed the PIS call, while columns 13 and 8 feed
            // COFINS. Column 7 of M200 goes to PIS and column 7 of M600 goes to COFINS.
            var allF600_2 = ColetarValoresAba(wbAtivo, "Reg_F600", 13);
            var allF700 = ColetarValoresAba(wbAtivo, "Reg_F700", 7);
            var allF700_2 = ColetarValoresAba(wbAtivo, "Reg_F700", 8);
            var allM110 = ColetarAjustes(wbAtivo, "Reg_M110");
            var allM510 = ColetarAjustes(wbAtivo, "Reg_M510");
            var allM200Val = ColetarValoresAba(wbAtivo, "Reg_M200", 7);
            var allM600Val = ColetarValoresAba(wbAtivo, "Reg_M600", 7);

            // With no ID found, the per-ID loop still runs once under ID "1", the same default
            // that empresa and infBase fall back to below.
            if (idsReferenciadosNas0120.Count == 0)
            {
                idsReferenciadosNas0120.Add("1");
            }

            // The counter starts at no less than 600000: a highest ID of 1200 becomes 600000,
            // while 700000 is kept. It is shared by ref with ObterM001Dict and then with each
            // ApurarTributo call in order, so reordering those calls changes the IDs they can
            // receive.
            int maxId = ObterMaxIdRegistro(wbAtivo);
            if (maxId < 600000) maxId = 600000;

            var pisInfo = ObterM001Dict(wbAtivo, idsReferenciadosNas0120, ref maxId);

            double tPisD = 0;
            double tPisC = 0;
            double tPisDesc = 0;
            double sPisRem = 0;
            double tPisRec = 0;

            List<object[]> m100Data = new List<object[]>();
            List<object[]> m105Data = new List<object[]>();
            List<object[]> m200Data = new List<object[]>();
            List<object[]> m210Data = new List<object[]>();

            double tCofD = 0;
            double tCofC = 0;
            double tCofDesc = 0;
            double sCofRem = 0;
            double tCofRec = 0;

            List<object[]> m500Data = new List<object[]>();
            List<object[]> m505Data = new List<object[]>();
            List<object[]> m600Data = new List<object[]>();
            List<object[]> m610Data = new List<object[]>();

            foreach (string idSped in idsReferenciadosNas0120)
            {
                // IDs missing from the M001 data or from Reg_0110 fall back to "1".
                string empresa = pisInfo.ContainsKey(idSped) ? pisInfo[idSped] : "1";
                string infBase = tiposDeApuracaoPorId.ContainsKey(idSped) ? tiposDeApuracaoPorId[idSped] : "1";

                // The true flag selects PIS. The five out values are summed into the totals that
                // the summary labels as debits, credits, credits deducted, remaining balance and
                // amount payable.
                ApurarTributo(idSped, empresa, infBase, true,
                    listaPisC.Where(x => x.IdSped == idSped).ToList(),
                    listaPisN.Where(x => x.IdSped == idSped).ToList(),
                    allM110.ContainsKey(idSped) ? allM110[idSped] : new List<AjusteBlocoM>(),
                    allF600.ContainsKey(idSped) ? allF600[idSped] : 0,
                    allF700.ContainsKey(idSped) ? allF700[idSped] : 0,
                    allM200Val.ContainsKey(idSped) ? allM200Val[idSped] : 0,
                    ref maxId, m100Data, m105Data, m200Data, m210Data,
                    out double tD, out double tC, out double cD, out double sR, out double pR);

                // Totals add up across IDs: with two IDs whose debits are 100 and 50, tPisD ends
                // at 150.
                tPisD += tD;
                tPisC += tC;
                tPisDesc += cD;
                sPisRem += sR;
                tPisRec += pR;

                // m100Data holds the rows of every ID handled so far. The lookup therefore matches
                // column 0 against this ID and takes column 1 as the parent ID, and with no match
                // nothing is updated.
                string parentM100 = m100Data.FirstOrDefault(x => x[0]?.ToString() == idSped)?[1]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(parentM100))
                {
                    AtualizarIdPaiAjustes(wbAtivo, "Reg_M110", idSped, parentM100);
                }

                // Repeats the PIS steps for COFINS with false, the M510 adjustments, F600 column
                // 13, F700 column 8 and M600 column 7, filling the M500 to M610 lists.
                ApurarTributo(idSped, empresa, infBase, false,
                    listaCofC.Where(x => x.IdSped == idSped).ToList(),
                    listaCofN.Where(x => x.IdSped == idSped).ToList(),
                    allM510.ContainsKey(idSped) ? allM510[idSped] : new List<AjusteBlocoM>(),
                    allF600_2.ContainsKey(idSped) ? allF600_2[idSped] : 0,
                    allF700_2.ContainsKey(idSped) ? allF700_2[idSped] : 0,
                    allM600Val.ContainsKey(idSped) ? allM600Val[idSped] : 0,
                    ref maxId, m500Data, m505Data, m600Data, m610Data,
                    out double tDCof, out double tCCof, out double cDCof, out double sRCof, out double cR);

                tCofD += tDCof;
                tCofC += tCCof;
                tCofDesc += cDCof;
                sCofRem += sRCof;
                tCofRec += cR;

                // Mirrors the M100 lookup, linking this ID's M510 rows to its M500 row.
                string parentM500 = m500Data.FirstOrDefault(x => x[0]?.ToString() == idSped)?[1]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(parentM500))
                {
                    AtualizarIdPaiAjustes(wbAtivo, "Reg_M510", idSped, parentM500);
                }
            }

            // Gravar abas detalhadas do Bloco M
            GravarAba(wbAtivo, "Reg_M100", ObterCabecalhoM100(), m100Data);
            // Writing starts only after the loop, so each sheet receives the rows of all IDs in
            // loop order, each under the header its Obter method supplies.
            GravarAba(wbAtivo, "Reg_M105", ObterCabecalhoM105(), m105Data);
            GravarAba(wbAtivo, "Reg_M200", ObterCabecalhoM200(), m200Data);
            GravarAba(wbAtivo, "Reg_M210", ObterCabecalhoM210(), m210Data);
            GravarAba(wbAtivo, "Reg_M500", ObterCabecalhoM500(), m500Data);
            GravarAba(wbAtivo, "Reg_M505", ObterCabecalhoM505(), m505Data);
            GravarAba(wbAtivo, "Reg_M600", ObterCabecalhoM600(), m600Data);
            GravarAba(wbAtivo, "Reg_M610", ObterCabecalhoM610(), m610Data);

            // Delegar a apuração do Bloco 1 à rotina central em Memória!
            ApuradorBloco1.ExecutarApuracaoBloco1EmMemoria(wbAtivo, exibirMensagem: false);

            // Logged whether or not the box is shown. The log leaves out credits deducted and
            // amounts payable, which only the box displays.
            LorleNia.Utils.Logger.LogInfo($"Apuração Bloco M concluída com sucesso: PIS Déb={tPisD:N2}, Créd={tPisC:N2}, Sobra={sPisRem:N2} | COFINS Déb={tCofD:N2}, Créd={tCofC:N2}, Sobra={sCofRem:N2}");

            // Off by default, so callers get the silent recalculation unless they ask for the
            // summary.
            if (exibirMensagem)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Apuração do Bloco M recalculada com sucesso!\n\n" +
                    "=== RESUMO DA APURAÇÃO ===\n" +
                    $"• PIS/PASEP:\n" +
                    $"   - Débitos do Mês: R$ {tPisD:N2}\n" +
                    $"   - Créditos do Mês: R$ {tPisC:N2}\n" +
                    $"   - Créditos Descontados no Mês: R$ {tPisDesc:N2}\n" +
                    $"   - Saldo Credor Remanescente (Sobra p/ Bloco 1): R$ {sPisRem:N2}\n" +
                    $"   - PIS a Recolher (DARF): R$ {tPisRec:N2}\n\n" +
                    $"• COFINS:\n" +
                    $"   - Débitos do Mês: R$ {tCofD:N2}\n" +
                    $"   - Créditos do Mês: R$ {tCofC:N2}\n" +
                    $"   - Créditos Descontados no Mês: R$ {tCofDesc:N2}\n" +
                    $"   - Saldo Credor Remanescente (Sobra p/ Bloco 1): R$ {sCofRem:N2}\n" +
                    $"   - COFINS a Recolher (DARF): R$ {tCofRec:N2}\n\n" +
                    "As abas Reg_M100, Reg_M105, Reg_M200, Reg_M210, Reg_M500, Reg_M505, Reg_M600 e Reg_M610 foram atualizadas com sucesso.",
                    "Apuração Bloco M Concluída",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
    }
}
