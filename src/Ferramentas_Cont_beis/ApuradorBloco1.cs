/*
 * Builds the PIS/COFINS credit-control block (records 1001, 1100, 1500 and 1990) in memory from a
 * workbook and writes each record type back to its own sheet. Periods come from Reg0000, or from
 * column 1 of Reg_M100, or default to "1". For each period, credits from earlier periods with a
 * remaining balance are reused after being adjusted by the totals in column 7 of Reg_M200 (PIS) or
 * Reg_M600 (COFINS), and new rows are added from the Reg_M100 and Reg_M500 summaries. One ID
 * counter, passed by ref and advanced in steps of 10, numbers the 1001, new 1100/1500 and 1990
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorleNia.Utils;

// =========================================================
// APURADOR BLOCO 1 - CONTROLE DE CREDITOS (PIS/COFINS)
// =========================================================

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBloco1
    {
        /// <summary>
        /// Rows for every period are collected into four lists, and each sheet is written once,
        /// after the loop over periods ends.
        /// </summary>
        public static void ExecutarApuracaoBloco1EmMemoria(dynamic wbAtivo, bool exibirMensagem = false)
        {
            Dictionary<string, string> mapPeriodos = ObterPeriodosReg0000(wbAtivo);
            // The period set ignores case, so IDs that differ only in letter case are treated as
            // one period.
            var periodos = new System.Collections.Generic.HashSet<string>(mapPeriodos.Keys, StringComparer.OrdinalIgnoreCase);

            // The counter never starts below 700000. For example, a current maximum ID of 650000
            // becomes 700000, so the first new 1100 row gets 700010.
            int contadorIDGlobal = ObterMaxIdRegistro(wbAtivo);
            if (contadorIDGlobal < 700000) {
                contadorIDGlobal = 700000;
            }

            Dictionary<string, double> totaisPis = ColetarValoresAba(wbAtivo, "Reg_M200", 7);
            Dictionary<string, double> totaisCofins = ColetarValoresAba(wbAtivo, "Reg_M600", 7);

            // These arrays are read with indexes starting at 1, and row 1 is skipped as the
            // header, so data starts at row 2.
            object[,] d1100Dados = ObterDadosAba(wbAtivo, "Reg_M100");
            object[,] d1500Dados = ObterDadosAba(wbAtivo, "Reg_M500");

            // When Reg0000 yields no periods, the distinct non-blank IDs in column 1 of Reg_M100
            // are used, and "1" is used if none exist.
            if (periodos.Count == 0)
            {
                if (d1100Dados != null && d1100Dados.GetLength(0) >= 2)
                {
                    for (int linha = 2; linha <= d1100Dados.GetLength(0); linha++)
                    {
                        string idSped = d1100Dados[linha, 1]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(idSped))
                            periodos.Add(idSped);
                    }
                }
                if (periodos.Count == 0)
                    periodos.Add("1");
            }

            List<ItemCreditoBloco1> itens1100Existentes = ColetarItensBloco1Existentes(wbAtivo, "Reg_1100");
            List<ItemCreditoBloco1> itens1500Existentes = ColetarItensBloco1Existentes(wbAtivo, "Reg_1500");

            // This call may take IDs from the counter, so the new 1100/1500 IDs assigned later
            // continue after whatever it used.
            Dictionary<string, string> iteradorIdSped100 = ObterOuCriar1001Dict(wbAtivo, periodos, ref contadorIDGlobal);

            var linhas1001 = new System.Collections.Generic.List<object[]>();
            var linhas1100 = new System.Collections.Generic.List<object[]>();
            var linhas1500 = new System.Collections.Generic.List<object[]>();
            var linhas1990 = new System.Collections.Generic.List<object[]>();

            double somaPisApu = 0, somaPisDesc = 0, somaPisSldFim = 0;
            double somaCofApu = 0, somaCofDesc = 0, somaCofSldFim = 0;

            foreach (string idSpedLocal in periodos)
            {
                // The period is resolved in this order: the Reg0000 value for this ID, then the
                // first Reg0000 value, then text parsed from the ID itself, then the current month
                // as MMyyyy.
                string perAtualLocal = "";
                if (mapPeriodos.ContainsKey(idSpedLocal))
                {
                    perAtualLocal = mapPeriodos[idSpedLocal];
                }
                else if (mapPeriodos.Count > 0)
                {
                    perAtualLocal = mapPeriodos.Values.FirstOrDefault() ?? "";
                }
                if (string.IsNullOrEmpty(perAtualLocal)) perAtualLocal = ExtrairMMyyyyDeTexto(idSpedLocal);
                if (string.IsNullOrEmpty(perAtualLocal)) perAtualLocal = DateTime.Now.ToString("MMyyyy");

                // The constant "700010" is the parent ID used when no 1001 ID exists for this
                // period.
                string idPaiLocal = iteradorIdSped100.ContainsKey(idSpedLocal) ? iteradorIdSped100[idSpedLocal] : "700010";
                linhas1001.Add(new object[] { idSpedLocal, idPaiLocal, "0", "1001", "0" });

                // --- TRATAR REGISTRO 1100 (PIS) ---

                // 1. Trazer os créditos de períodos anteriores
                double pisCarry = totaisPis.ContainsKey(idSpedLocal) ? totaisPis[idSpedLocal] : 0.0;
                // Only earlier-period credits for this ID are kept, and only when the available
                // balance or the final balance exceeds 0.001. Current-period rows are dropped here
                // because the M100 summary below rebuilds them.
                var itens1100 = itens1100Existentes
                    .Where(x => x.IdSped == idSpedLocal && x.PerApuCred != perAtualLocal && (x.SdCredDispEfd > 0.001 || x.SldCredFim > 0.001))
                    .ToList();

                // The Reg_M200 total for this period is passed together with the kept items before
                // they are turned into rows, so the final balances summed below are the values
                // after this call.
                ProcessarCreditosAnteriores(itens1100, pisCarry);

                foreach (var item in itens1100)
                {
                    // Carried items with no parent are attached to this period's 1001 row.
                    if (string.IsNullOrEmpty(item.IdPai))
                        item.IdPai = idPaiLocal;
                    
                    linhas1100.Add(ConverterParaLinhaBloco1(item));
                    somaPisSldFim += item.SldCredFim;
                }

                // 2. Lançamentos da Apuração Atual (M100)
                var resumoM100 = ExtrairResumoM100(d1100Dados, idSpedLocal);
                // Each summary entry becomes one new 1100 row with its own ID. Apu, Ficha and
                // Saldo feed the available, discounted and final-balance fields.
                foreach (var trib in resumoM100)
                {
                    // Pular rubrica totalmente neutra para evitar blocos vazios inúteis
                    if (trib.Apu <= 0.001 && trib.Ficha <= 0.001 && trib.Saldo <= 0.001)
                        continue;

                    // Each new row takes the next ID step. For example, with the counter at
                    // 700000, the rows get 700010, 700020 and so on.
                    contadorIDGlobal += 10;
                    string idReg = contadorIDGlobal.ToString();
                    
                    double apu = trib.Apu, desc = trib.Ficha, fim = trib.Saldo;
                    
                    somaPisApu += apu;
                    somaPisDesc += desc;
                    somaPisSldFim += fim;

                    // The origin is "02" when CodProc is "1" and "01" otherwise. The credit
                    // available in the EFD starts equal to the credit computed for the period,
                    // with no amount from earlier periods.
                    var novoItemPis = new ItemCreditoBloco1
                    {
                        IdSped = idSpedLocal,
                        IdRegistro = idReg,
                        IdPai = idPaiLocal,
                        Reg = "1100",
                        PerApuCred = perAtualLocal,
                        OrigCred = (trib.CodProc == "1" ? "02" : "01"),
                        CnpjSuc = "",
                        CodCred = trib.NatRet,
                        VlCredApu = apu,
                        VlCredExtApu = 0,
                        VlTotCredApu = apu,
                        VlCredDescPaAnt = 0,
                        VlCredPerPaAnt = 0,
                        VlCredDcompPaAnt = 0,
                        SdCredDispEfd = apu,
                        VlCredDescEfd = desc,
                        VlCredPerEfd = 0,
                        VlCredDcompEfd = 0,
                        VlCredTrans = 0,
                        VlCredOut = 0,
                        SldCredFim = fim
                    };
                    linhas1100.Add(ConverterParaLinhaBloco1(novoItemPis));
                }

                // --- TRATAR REGISTRO 1500 (COFINS) ---

                // 1. Trazer os créditos de períodos anteriores
                double cofinsCarry = totaisCofins.ContainsKey(idSpedLocal) ? totaisCofins[idSpedLocal] : 0.0;
                // COFINS uses the same rule as PIS: earlier-period credits for this ID with a
                // balance above 0.001.
                var itens1500 = itens1500Existentes
                    .Where(x => x.IdSped == idSpedLocal && x.PerApuCred != perAtualLocal && (x.SdCredDispEfd > 0.001 || x.SldCredFim > 0.001))
                    .ToList();

                // The Reg_M600 total for this period is passed the same way the Reg_M200 total is
                // for PIS.
                ProcessarCreditosAnteriores(itens1500, cofinsCarry);

                foreach (var item in itens1500)
                {
                    if (string.IsNullOrEmpty(item.IdPai))
                        item.IdPai = idPaiLocal;
                    
                    linhas1500.Add(ConverterParaLinhaBloco1(item));
                    somaCofSldFim += item.SldCredFim;
                }

                // 2. Lançamentos da Apuração Atual (M500)
                var resumoM500 = ExtrairResumoM100(d1500Dados, idSpedLocal);
                // COFINS rows are built from Reg_M500 data using the same summary extractor as
                // Reg_M100, so both sheets must share one column layout.
                foreach (var trib in resumoM500)
                {
                    // Pular rubrica totalmente neutra para evitar blocos vazios inúteis
                    if (trib.Apu <= 0.001 && trib.Ficha <= 0.001 && trib.Saldo <= 0.001)
                        continue;

                    contadorIDGlobal += 10;
                    string idReg = contadorIDGlobal.ToString();

                    double apu = trib.Apu, desc = trib.Ficha, fim = trib.Saldo;
                    
                    somaCofApu += apu;
                    somaCofDesc += desc;
                    somaCofSldFim += fim;

                    var novoItemCofins = new ItemCreditoBloco1
                    {
                        IdSped = idSpedLocal,
                        IdRegistro = idReg,
                        IdPai = idPaiLocal,
                        Reg = "1500",
                        PerApuCred = perAtualLocal,
                        OrigCred = (trib.CodProc == "1" ? "02" : "01"),
                        CnpjSuc = "",
                        CodCred = trib.NatRet,
                        VlCredApu = apu,
                        VlCredExtApu = 0,
                        VlTotCredApu = apu,
                        VlCredDescPaAnt = 0,
                        VlCredPerPaAnt = 0,
                        VlCredDcompPaAnt = 0,
                        SdCredDispEfd = apu,
                        VlCredDescEfd = desc,
                        VlCredPerEfd = 0,
                        VlCredDcompEfd = 0,
                        VlCredTrans = 0,
                        VlCredOut = 0,
                        SldCredFim = fim
                    };
                    linhas1500.Add(ConverterParaLinhaBloco1(novoItemCofins));
                }

                // Qtd de linhas do bloco: Reg1001 + Reg1100 + Reg1500 + Reg1990
                int qtdLinhasFatoBloco = 1 + linhas1100.Count(x => x[0]?.ToString() == idSpedLocal) + linhas1500.Count(x => x[0]?.ToString() == idSpedLocal) + 1;

                // The 1990 count adds 1 for the 1001 row, this period's 1100 and 1500 rows
                // (filtered by column 0 because the lists build up across periods), and 1 for 1990
                // itself. For example, two 1100 rows and one 1500 row give 1+2+1+1 = 5.
                contadorIDGlobal += 10;
                linhas1990.Add(new object[] { idSpedLocal, contadorIDGlobal.ToString(), "0", "1990", qtdLinhasFatoBloco.ToString() });
            }

            // Each sheet receives all periods' rows in a single call, with its own header.
            GravarAba(wbAtivo, "Reg_1001", ObterCabecalho1001(), linhas1001);
            GravarAba(wbAtivo, "Reg_1100", ObterCabecalho1100(), linhas1100);
            GravarAba(wbAtivo, "Reg_1500", ObterCabecalho1500(), linhas1500);
            GravarAba(wbAtivo, "Reg_1990", ObterCabecalho1990(), linhas1990);

            // The logged sums cover every period. The final balances include both carried and new
            // credits, while the computed and discounted sums come from new rows only.
            LorleNia.Utils.Logger.LogInfo($"Bloco 1 apurado com sucesso: PIS Apu={somaPisApu:N2}, Desc={somaPisDesc:N2}, SldFim={somaPisSldFim:N2} | COFINS Apu={somaCofApu:N2}, Desc={somaCofDesc:N2}, SldFim={somaCofSldFim:N2}");

            // The summary dialog is shown only when requested. The sheets are already written at
            // this point, whatever the flag's value.
            if (exibirMensagem)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Bloco 1 (Registros 1100 e 1500 - Controle de Créditos) gerado com sucesso!\n\n" +
                    "=== RESUMO DO BLOCO 1 ===\n" +
                    $"• PIS/PASEP (Registro 1100):\n" +
                    $"   - Crédito Disponível no Mês: R$ {somaPisApu:N2}\n" +
                    $"   - Crédito Descontado no Mês: R$ {somaPisDesc:N2}\n" +
                    $"   - Saldo de Crédito a Transportar: R$ {somaPisSldFim:N2}\n\n" +
                    $"• COFINS (Registro 1500):\n" +
                    $"   - Crédito Disponível no Mês: R$ {somaCofApu:N2}\n" +
                    $"   - Crédito Descontado no Mês: R$ {somaCofDesc:N2}\n" +
                    $"   - Saldo de Crédito a Transportar: R$ {somaCofSldFim:N2}\n\n" +
                    "As abas Reg_1001, Reg_1100, Reg_1500 e Reg_1990 foram atualizadas com sucesso.",
                    "Bloco 1 Concluído",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
        }
    }
}
