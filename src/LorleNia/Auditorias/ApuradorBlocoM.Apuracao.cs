/*
 * Turns spreadsheet rows from the C170, C175 and A170 tabs into tax items, then consolidates PIS
 * or COFINS credits and debits into SPED M-block rows. The three readers go through each tab,
 * collect every non-empty row id, and route each item into PIS or COFINS credit or debit lists by
 * its entry/exit indicator and CST. ApurarTributo then groups those items, spreads adjustments
 * over the credit groups, offsets debits against credits, and appends header and detail rows to
 * caller-owned lists. The caller's maxIdRegistro counter is shared by every row written, and each
 * new row advances it by 10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;


namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        /// <summary>
        /// Builds the credit headers (M100/M500) with their details (M105/M505) and the debit
        /// header (M200/M600) with its details (M210/M610). It returns the period totals through
        /// the out parameters. maxIdRegistro is passed by ref so row ids stay unique across calls
        /// and across both taxes.
        /// </summary>
        private static void ApurarTributo(
            string idSped, string idPaiM001,
            string codIncTrib, bool isPIS,
            List<ItemTributo> itensCred, List<ItemTributo> itensDeb,
            List<AjusteBlocoM> ajustesCred, double retencoes, double deducoes, double creditoAnt,
            ref int maxIdRegistro,
            List<object[]> listMHeaderCred, List<object[]> listMDetailCred,
            List<object[]> listMHeaderDeb, List<object[]> listMDetailDeb,
            out double debitoTotal, out double creditoTotal, out double creditoDescontado, out double saldoCredorFinal, out double valorRecolher)
        {
            // creditoTotal and saldoCredorFinal are built up with += further down, so every out
            // value must start at zero.
            debitoTotal = 0; creditoTotal = 0; creditoDescontado = 0; saldoCredorFinal = 0; valorRecolher = 0;

            string regHeaderCred = isPIS ? "M100" : "M500";
            string regDetailCred = isPIS ? "M105" : "M505";
            string regHeaderDeb = isPIS ? "M200" : "M600";
            string regDetailDeb = isPIS ? "M210" : "M610";

            // 1. ANÁLISE DE CRÉDITOS (Linha Macro M100/M500)
            var credGroups = itensCred.GroupBy(x => new
            {
                NatBc = string.IsNullOrEmpty(x.NatBcCred) ? "01" : x.NatBcCred,
                x.Cst,
                Aliq = Math.Round(x.Aliquota, 4),
                IsImport = (!string.IsNullOrEmpty(x.Cfop) && x.Cfop.StartsWith("3")) || x.IndOrigCred == "1"
            }).ToList();

            // Micro groups are keyed by credit code and alias rate. The sixth tuple slot is named
            // CodCred but actually receives the NatBc description from ObterDescricaoNatBc, and
            // that text ends up in the last column of each M105 row.
            var mapCredMicro = new Dictionary<string, List<(string NatBc, string Cst, double Aliq, double Base, double Credito, string CodCred)>>();

            foreach (var g in credGroups)
            {
                double bc = Math.Round(g.Sum(x => x.BaseCalculo), 2);
                // When the rate is positive, the credit is recomputed from the rounded base, for
                // example 1000.00 × 1.65 / 100 = 16.50. When the rate is zero, the item values are
                // summed as they are.
                double credGerado = g.Key.Aliq > 0 ? Math.Round(bc * g.Key.Aliq / 100.0, 2) : Math.Round(g.Sum(x => x.ValorTributo), 2);
                string codCred = DeterminarCodCred(g.Key.Cst, g.Key.Aliq, g.Key.IsImport, g.Key.NatBc, isPIS);

                // Agrupa pelo mesmo Cód. de Credito e Alíquota para unificar as linhas M105/M505
                string chaveMicro = $"{codCred}|{g.Key.Aliq:F4}";
                // Several NatBc/CST groups can share one credit code and rate. They become M105
                // children of a single M100 header.
                if (!mapCredMicro.ContainsKey(chaveMicro)) mapCredMicro[chaveMicro] = new List<(string, string, double, double, double, string)>();

                string descInciso = ObterDescricaoNatBc(g.Key.NatBc);
                mapCredMicro[chaveMicro].Add((g.Key.NatBc, g.Key.Cst, g.Key.Aliq, bc, credGerado, descInciso));
            }

            // 2. ANÁLISE DE DÉBITOS (Agrupados por CodCont + Alíquota)
            var debGroups = itensDeb.GroupBy(x => new
            {
                CodCont = DeterminarCodCont(x.Cst, x.Aliquota, codIncTrib),
                Aliq = Math.Round(x.Aliquota, 4)
            }).ToList();

            double totalDebitosNormais = 0;
            double totalDebitoPresumido = 0;

            // The M200 id is reserved before any M210 row is written, so every debit detail can
            // point to it even though the header itself is added at the very end.
            int idPaiM210 = maxIdRegistro += 10;
            string idPaiM210Str = idPaiM210.ToString();

            foreach (var g in debGroups)
            {
                int idMicroDeb = maxIdRegistro += 10;

                double rb = Math.Round(g.Sum(x => x.ReceitaBruta), 2);
                double bc = Math.Round(g.Sum(x => x.BaseCalculo), 2);
                double debGerado = g.Key.Aliq > 0 ? Math.Round(bc * g.Key.Aliq / 100.0, 2) : Math.Round(g.Sum(x => x.ValorTributo), 2);
                double val_det = debGerado;

                // Contribution codes 31, 32 and any code starting with 5 count as presumed debit.
                // That debit is kept out of debitoTotal and is never offset by credits.
                if (g.Key.CodCont == "31" || g.Key.CodCont == "32" || g.Key.CodCont.StartsWith("5"))
                {
                    totalDebitoPresumido += val_det;
                }
                else
                {
                    totalDebitosNormais += val_det;
                }

                // Only the base, rate, generated debit and final value are filled in. Every
                // adjustment column is written as "0,00", so val_det always equals debGerado.
                listMDetailDeb.Add(new object[] {
                    idSped, idMicroDeb.ToString(), idPaiM210Str, regDetailDeb, g.Key.CodCont,
                    FormatValor(rb), FormatValor(bc),
                    "0,00", "0,00", FormatValor(bc), FormatAliq(g.Key.Aliq), "", "", FormatValor(debGerado),
                    "0,00", "0,00", "0,00", "0,00", FormatValor(val_det)
                });
            }

            // debitoTotal holds normal debits only. The presumed amount is added back only when
            // valorRecolher is computed.
            debitoTotal = totalDebitosNormais;

            // 3. MONTAGEM DO BLOCO M100 / M500
            var pendenciasCredito = new List<(string DetailId, string Cst, double BaseTotal, double Aliq, double CredTotal, double Acrescimo, double Reducao, double Liquido, List<(string NatBc, string Cst, double Aliq, double Base, double Credito, string CodCred)> Detalhes)>();

            // Adjustments are split by indicator: "1" adds to credit and "0" reduces it. Any other
            // indicator is ignored.
            double acrescimoTotalRateado = ajustesCred.Where(x => x.IndicadorAjuste == "1").Sum(x => x.Valor);
            double reducaoTotalRateada = ajustesCred.Where(x => x.IndicadorAjuste == "0").Sum(x => x.Valor);
            bool isFirstGroup = true;

            foreach (var g in mapCredMicro)
            {
                int idMicroCred = maxIdRegistro += 10;
                string idPaiM100StrDinamico = idMicroCred.ToString();

                // The rate is recovered by parsing the F4 text stored in the key, not from a
                // stored number, so it has at most four decimals.
                var partes = g.Key.Split('|');
                string chaveCodCred = partes[0];
                double aliq = ParseDoubleSafe(partes[1]);

                // Consolida valores deste grupo para somar ao total de créditos
                double baseG = Math.Round(g.Value.Sum(x => x.Base), 2);
                // The group's credit is recomputed from its combined base, so it can differ by a
                // cent from the sum of the per-group credits computed earlier.
                double credG = aliq > 0 ? Math.Round(baseG * aliq / 100.0, 2) : Math.Round(g.Value.Sum(x => x.Credito), 2);

                // Apura Acréscimo/Redução (acréscimo somente no primeiro grupo; redução excedente segue para os grupos seguintes)
                double acrescimo = isFirstGroup ? acrescimoTotalRateado : 0;
                // Each reduction is capped at what the group holds, and the rest carries to the
                // next group. Example: reductions 50, first group credit 30 plus addition 10 gives
                // reduction 40 and net 0, leaving 10 for the second group. Any reduction still
                // left after the last group goes nowhere.
                double reducao = Math.Max(0.0, Math.Min(reducaoTotalRateada, Math.Round(credG + acrescimo, 2)));
                reducaoTotalRateada = Math.Round(reducaoTotalRateada - reducao, 2);
                isFirstGroup = false;

                // Líquido deste bloco não pode ser negativo
                double liquidoG = Math.Round(credG + acrescimo - reducao, 2);
                if (liquidoG < 0) liquidoG = 0;

                creditoTotal += liquidoG;

                // The Cst slot of the pending tuple actually carries the credit code taken from
                // the map key. That value is what fills the CST column of the M100 row.
                pendenciasCredito.Add((idPaiM100StrDinamico, chaveCodCred, baseG, aliq, credG, acrescimo, reducao, liquidoG, g.Value));
            }

            // 4. ABATIMENTO CASCATA (Anti-Desequilíbrio / Saldos Negativos)
            double debitoSobrando = debitoTotal;
            double creditoDisponivelParaCompensar = 0;

            // The credit used in the period is min(normal debit, total net credit). Whatever debit
            // remains stays in debitoSobrando for the earlier-period credit step.
            if (debitoSobrando >= creditoTotal)
            {
                creditoDisponivelParaCompensar = creditoTotal;
                debitoSobrando -= creditoTotal;
            }
            else
            {
                creditoDisponivelParaCompensar = debitoSobrando;
                debitoSobrando = 0;
            }

            creditoDescontado = creditoDisponivelParaCompensar;
            double compensarCursor = creditoDisponivelParaCompensar;

            // The used credit is spent on the groups in dictionary order. Example: debit 100
            // against nets 60 and 70 applies 60 then 40, leaving a carried balance of 30 on the
            // second group.
            foreach (var pend in pendenciasCredito)
            {
                double aplicar = 0;
                if (compensarCursor > 0)
                {
                    if (compensarCursor >= pend.Liquido)
                    {
                        aplicar = pend.Liquido;
                        compensarCursor -= pend.Liquido;
                    }
                    else
                    {
                        aplicar = compensarCursor;
                        compensarCursor = 0;
                    }
                }

                double sc = Math.Round(pend.Liquido - aplicar, 2);
                if (sc < 0) sc = 0; // Blindagem Anti-Negativo por alíquota
                saldoCredorFinal += sc;

                // Indicator "0" means the group's net credit was used in full; it is also "0" when
                // both amounts are zero. Any remaining balance gives "1".
                string ind = aplicar == pend.Liquido ? "0" : "1";

                // Grava o Cabecalho M100
                listMHeaderCred.Add(new object[] {
                    idSped, pend.DetailId, idPaiM001, regHeaderCred, pend.Cst, "0",
                    FormatValor(pend.BaseTotal), FormatAliq(pend.Aliq), "", "",
                    FormatValor(pend.CredTotal), FormatValor(pend.Acrescimo), FormatValor(pend.Reducao), "0,00",
                    FormatValor(pend.Liquido), ind, FormatValor(aplicar), FormatValor(sc)
                });

                // Grava os Detalhes M105 sobre o mesmo registro pai
                foreach (var d in pend.Detalhes)
                {
                    int idMicroFilho = maxIdRegistro += 10;
                    // The group base is repeated in three value columns, with zero in the column
                    // between them. Each child gets its own id from the shared counter.
                    listMDetailCred.Add(new object[] {
                        idSped, idMicroFilho.ToString(), pend.DetailId, regDetailCred, d.NatBc, d.Cst,
                        FormatValor(d.Base), "0,00", FormatValor(d.Base), FormatValor(d.Base), "", "", d.Item6
                    });
                }
            }

            // 5. APURAÇÃO DO DÉBITO (Fluxo de caixa real e hierarquia de abatimentos)
            double creditoAntAplicado = 0;
            // Credit from earlier periods covers only debit still left after this period's credit,
            // and never more than the available amount.
            if (debitoSobrando > 0 && creditoAnt > 0)
            {
                creditoAntAplicado = Math.Min(debitoSobrando, creditoAnt);
                debitoSobrando -= creditoAntAplicado;
            }

            // This matches debitoSobrando after the earlier-credit step, recomputed from the
            // totals and floored at zero.
            double debAposCreditos = Math.Max(0.0, (debitoTotal - creditoDescontado) - creditoAntAplicado);

            // Withholdings and deductions are taken off last, and the result is floored at zero.
            // Example: 40 − 25 − 20 gives 0, not −5.
            double pisDevido = Math.Max(0.0, debAposCreditos - retencoes - deducoes);
            double pisPresumido = Math.Max(0.0, totalDebitoPresumido);

            // Valor a Recolher = apenas o PIS/COFINS Devido + PIS/COFINS Presumido. (Zero se não gerar ônus financeiro)
            valorRecolher = Math.Round(pisDevido + pisPresumido, 2);

            // Mãe do M200 (Debito Apurado)
            listMHeaderDeb.Add(new object[] {
                idSped, idPaiM210Str, idPaiM001, regHeaderDeb,
                FormatValor(debitoTotal), FormatValor(creditoDescontado), FormatValor(creditoAntAplicado), FormatValor(debAposCreditos),
                FormatValor(retencoes), FormatValor(deducoes), FormatValor(pisDevido), FormatValor(totalDebitoPresumido),
                "0,00", "0,00", FormatValor(pisPresumido), FormatValor(valorRecolher)
            });
        }
        /// <summary>
        /// Reads the C170 item tab. For rows whose parent C100 is an entry it fills the credit
        /// lists, and for rows whose parent is an exit it fills the debit lists, separately for PIS
        /// and COFINS.
        /// </summary>
        private static void ProcessarC170(
            dynamic wbAtivo,
            Dictionary<string, string> c100Ind, Dictionary<string, string> dictTipoItem,
            HashSet<string> cstCred, HashSet<string> cstDeb,
            List<ItemTributo> credP, List<ItemTributo> credC,
            List<ItemTributo> debP, List<ItemTributo> debC,
            HashSet<string> idsSped)
        {
            // A null result, meaning no data from the tab, just leaves the lists unchanged.
            object[,] data = ObterDadosAba(wbAtivo, "Reg_C170");
            if (data == null) return;
            int r = data.GetLength(0), c = data.GetLength(1);

            // The array is read from index 1, and the loop starts at 2, so the first row is
            // skipped as a header.
            for (int i = 2; i <= r; i++)
            {
                // Every column read is guarded by the column count, so a short sheet yields empty
                // text or 0.0 instead of an index error.
                string idSped = c >= 1 ? data[i, 1]?.ToString()?.Trim() ?? "" : "";
                string idPaiC100 = c >= 3 ? data[i, 3]?.ToString()?.Trim() ?? "" : "";
                if (!string.IsNullOrEmpty(idSped))
                {
                    idsSped.Add(idSped);
                    // A parent not found in c100Ind defaults to "0", so its item is treated as an
                    // entry.
                    string entSaida = c100Ind.ContainsKey(idPaiC100) ? c100Ind[idPaiC100] : "0";

                    string cod_item = c >= 6 ? data[i, 6]?.ToString()?.Trim() ?? "" : "";
                    string cfop = c >= 14 ? data[i, 14]?.ToString()?.Trim() ?? "" : "";
                    double vlr_item = c >= 10 ? ParseDoubleSafe(data[i, 10]?.ToString()) : 0.0;

                    // Columns 28 to 33 hold the PIS fields and 34 to 39 the COFINS fields. The
                    // columns in between are not read.
                    string cstP = c >= 28 ? data[i, 28]?.ToString()?.Trim() ?? "" : "";
                    double bcP = c >= 29 ? ParseDoubleSafe(data[i, 29]?.ToString()) : 0.0;
                    double alqP = c >= 30 ? ParseDoubleSafe(data[i, 30]?.ToString()) : 0.0;
                    double valP = c >= 33 ? ParseDoubleSafe(data[i, 33]?.ToString()) : 0.0;

                    string cstC = c >= 34 ? data[i, 34]?.ToString()?.Trim() ?? "" : "";
                    double bcC = c >= 35 ? ParseDoubleSafe(data[i, 35]?.ToString()) : 0.0;
                    double alqC = c >= 36 ? ParseDoubleSafe(data[i, 36]?.ToString()) : 0.0;
                    double valC = c >= 39 ? ParseDoubleSafe(data[i, 39]?.ToString()) : 0.0;

                    string natBcCred = DeterminarNatBcCred(cfop, cod_item, dictTipoItem);
                    string cfopLimpo = string.IsNullOrEmpty(cfop) ? "" : cfop.Trim().Replace(".", "");
                    // The CFOP is cleaned of dots before the first-digit test, so "3.102" and
                    // "3102" both mark the origin as "1".
                    string indOrigCred = (!string.IsNullOrEmpty(cfopLimpo) && cfopLimpo.StartsWith("3")) ? "1" : "0";

                    // Indicators other than "0" or "1" produce no item, but the row id is still
                    // collected in idsSped.
                    if (entSaida == "0")
                    {
                        // An item is kept only if its CST is in the allowed set and its base is
                        // positive. PIS and COFINS are checked independently, so one row can feed
                        // both lists.
                        if (cstCred.Contains(cstP) && bcP > 0)
                            credP.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cstP, Aliquota = alqP, BaseCalculo = bcP, ValorTributo = valP, Cfop = cfop, IndOrigCred = indOrigCred });
                        if (cstCred.Contains(cstC) && bcC > 0)
                            credC.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cstC, Aliquota = alqC, BaseCalculo = bcC, ValorTributo = valC, Cfop = cfop, IndOrigCred = indOrigCred });
                    }
                    else if (entSaida == "1")
                    {
                        // Debit items carry the item value as gross revenue but no credit nature.
                        // They keep the CFOP, which the debit grouping does not use.
                        if (cstDeb.Contains(cstP) && bcP > 0)
                            debP.Add(new ItemTributo { IdSped = idSped, Cst = cstP, Aliquota = alqP, ReceitaBruta = vlr_item, BaseCalculo = bcP, ValorTributo = valP, Cfop = cfop });
                        if (cstDeb.Contains(cstC) && bcC > 0)
                            debC.Add(new ItemTributo { IdSped = idSped, Cst = cstC, Aliquota = alqC, ReceitaBruta = vlr_item, BaseCalculo = bcC, ValorTributo = valC, Cfop = cfop });
                    }
                }
            }
        }

        /// <summary>
        /// Reads the C175 tab as exit-only rows. There is no parent lookup, and items go only to
        /// the PIS or COFINS debit lists.
        /// </summary>
        private static void ProcessarC175(
            dynamic wbAtivo,
            HashSet<string> cstDeb,
            List<ItemTributo> debP, List<ItemTributo> debC,
            HashSet<string> idsSped)
        {
            object[,] data = ObterDadosAba(wbAtivo, "Reg_C175");
            if (data == null) return;
            int r = data.GetLength(0), c = data.GetLength(1);

            for (int i = 2; i <= r; i++)
            {
                string idSped = c >= 1 ? data[i, 1]?.ToString()?.Trim() ?? "" : "";
                if (!string.IsNullOrEmpty(idSped))
                {
                    idsSped.Add(idSped);

                    // Column 6 becomes the gross revenue. PIS fields are read from columns 8 to 13
                    // and COFINS from 14 to 19.
                    double vlr_item = c >= 6 ? ParseDoubleSafe(data[i, 6]?.ToString()) : 0.0;
                    string cstP = c >= 8 ? data[i, 8]?.ToString()?.Trim() ?? "" : "";
                    double bcP = c >= 9 ? ParseDoubleSafe(data[i, 9]?.ToString()) : 0.0;
                    double alqP = c >= 10 ? ParseDoubleSafe(data[i, 10]?.ToString()) : 0.0;
                    double valP = c >= 13 ? ParseDoubleSafe(data[i, 13]?.ToString()) : 0.0;

                    string cstC = c >= 14 ? data[i, 14]?.ToString()?.Trim() ?? "" : "";
                    double bcC = c >= 15 ? ParseDoubleSafe(data[i, 15]?.ToString()) : 0.0;
                    double alqC = c >= 16 ? ParseDoubleSafe(data[i, 16]?.ToString()) : 0.0;
                    double valC = c >= 19 ? ParseDoubleSafe(data[i, 19]?.ToString()) : 0.0;

                    // These items carry no CFOP, unlike the C170 debits.
                    if (cstDeb.Contains(cstP) && bcP > 0)
                        debP.Add(new ItemTributo { IdSped = idSped, Cst = cstP, Aliquota = alqP, ReceitaBruta = vlr_item, BaseCalculo = bcP, ValorTributo = valP });
                    if (cstDeb.Contains(cstC) && bcC > 0)
                        debC.Add(new ItemTributo { IdSped = idSped, Cst = cstC, Aliquota = alqC, ReceitaBruta = vlr_item, BaseCalculo = bcC, ValorTributo = valC });
                }
            }
        }
        /// <summary>
        /// Reads the A170 tab the same way as C170, using a100Ind to split entries and exits. The
        /// credit nature comes from the sheet rather than being derived from the CFOP.
        /// </summary>
        private static void ProcessarA170(
            dynamic wbAtivo,
            Dictionary<string, string> a100Ind,
            HashSet<string> cstCred, HashSet<string> cstDeb,
            List<ItemTributo> credP, List<ItemTributo> credC,
            List<ItemTributo> debP, List<ItemTributo> debC,
            HashSet<string> idsSped)
        {
            object[,] data = ObterDadosAba(wbAtivo, "Reg_A170");
            if (data == null) return;
            int r = data.GetLength(0), c = data.GetLength(1);

            for (int i = 2; i <= r; i++)
            {
                string idSped = c >= 1 ? data[i, 1]?.ToString()?.Trim() ?? "" : "";
                string idPaiA100 = c >= 3 ? data[i, 3]?.ToString()?.Trim() ?? "" : "";

                if (!string.IsNullOrEmpty(idSped))
                {
                    idsSped.Add(idSped);
                    // A missing parent again defaults to entry.
                    string entSaida = a100Ind.ContainsKey(idPaiA100) ? a100Ind[idPaiA100] : "0";

                    double vlr_item = c >= 8 ? ParseDoubleSafe(data[i, 8]?.ToString()) : 0.0;
                    // "03" is used only when the column is absent or the cell is null. An empty
                    // cell gives "", which ApurarTributo then groups as "01".
                    string natBc = c >= 10 ? data[i, 10]?.ToString()?.Trim() ?? "03" : "03"; // Mapeamento Serviços
                    string cstP = c >= 12 ? data[i, 12]?.ToString()?.Trim() ?? "" : "";
                    double bcP = c >= 13 ? ParseDoubleSafe(data[i, 13]?.ToString()) : 0.0;
                    double alqP = c >= 14 ? ParseDoubleSafe(data[i, 14]?.ToString()) : 0.0;
                    double valP = c >= 15 ? ParseDoubleSafe(data[i, 15]?.ToString()) : 0.0;

                    string cstC = c >= 16 ? data[i, 16]?.ToString()?.Trim() ?? "" : "";
                    double bcC = c >= 17 ? ParseDoubleSafe(data[i, 17]?.ToString()) : 0.0;
                    double alqC = c >= 18 ? ParseDoubleSafe(data[i, 18]?.ToString()) : 0.0;
                    double valC = c >= 19 ? ParseDoubleSafe(data[i, 19]?.ToString()) : 0.0;

                    // Credits built here have no CFOP or origin indicator, so ApurarTributo never
                    // treats them as imports.
                    if (entSaida == "0")
                    {
                        if (cstCred.Contains(cstP) && bcP > 0)
                            credP.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBc, Cst = cstP, Aliquota = alqP, BaseCalculo = bcP, ValorTributo = valP });
                        if (cstCred.Contains(cstC) && bcC > 0)
                            credC.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBc, Cst = cstC, Aliquota = alqC, BaseCalculo = bcC, ValorTributo = valC });
                    }
                    else if (entSaida == "1")
                    {
                        if (cstDeb.Contains(cstP) && bcP > 0)
                            debP.Add(new ItemTributo { IdSped = idSped, Cst = cstP, Aliquota = alqP, ReceitaBruta = vlr_item, BaseCalculo = bcP, ValorTributo = valP });
                        if (cstDeb.Contains(cstC) && bcC > 0)
                            debC.Add(new ItemTributo { IdSped = idSped, Cst = cstC, Aliquota = alqC, ReceitaBruta = vlr_item, BaseCalculo = bcC, ValorTributo = valC });
                    }
                }
            }
        }
    }
}
