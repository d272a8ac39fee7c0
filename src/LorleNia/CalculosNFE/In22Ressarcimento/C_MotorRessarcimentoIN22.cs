/*
 * Computes the ST reimbursement annex by pairing outgoing NF-e items with earlier incoming items
 * that carried ICMS-ST, drawing quantity from those entries in order. Calcular first turns SPED ST
 * entries that have portal XML into entry lots, filtering by CFOP, CST, quantity and ST value and
 * matching each XML item to a C170 line. It then indexes the lots by De/Para internal code, SPED
 * item code and EAN. Eligible outputs are filtered and processed oldest first, each drawing on
 * matching lots through those layers, and any quantity left unplaced becomes a pending output with
 * a reason. All state lives in locals and in the shared LoteEntrada instances, so allocations made
 * for one output lower the balance seen by later outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace LorleNia.RessarcimentoIN22
{
    /// <summary>
    /// Stateless engine: every call builds its own lots, indexes and result, and the helpers below
    /// depend only on their arguments.
    /// </summary>
    internal static class MotorRessarcimentoIN22
    {
        /// <summary>
        /// Motor central de cálculo do Ressarcimento de ST (Anexo IN 22).
        /// Lógica: estoque anterior (entradas com ST cronologicamente anteriores)
        /// cruzado contra saídas em ordem cronológica, deduzindo consumo por ordem.
        /// </summary>
        public static ResultadoRessarcimentoIN22 Calcular(
            SpedExtracaoResultado sped,
            Dictionary<string, List<NfeItemPortal>> notasConsultadas,
            Dictionary<string, string> errosConsulta,
            Dictionary<(string, int), decimal> consumoAnterior,
            RessarcimentoConfig config,
            DeParaFornecedorMapa dePara = null,
            Action<string> onLog = null)
        {
            // The error dictionary is copied, so entries added to the result later do not alter
            // the caller's dictionary.
            var res = new ResultadoRessarcimentoIN22 { ErrosConsulta = new Dictionary<string, string>(errosConsulta) };

            // Every queried portal item, entry or output, is recorded here before any filter runs.
            foreach (var kv in notasConsultadas)
                res.ItensPortalConsultados.AddRange(kv.Value);

            // A) Pool de entradas com ST — C170 bruto, indexado por chave NF-e
            var mapaC170PorChave = sped.MapaItensC170.Values
                .GroupBy(x => x.ChaveNfe, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Lots are the shared mutable state: the indexes built below hold these same
            // instances, so quantity consumed through one index is visible through all of them.
            var lotes = new List<LoteEntrada>();

            foreach (var entradaSt in sped.EntradasSt)
            {
                // Entry notes with no portal XML contribute no lots at all.
                if (!notasConsultadas.TryGetValue(entradaSt.Key, out var itensXml)) continue;
                // listaC170Nota stays null when the note has no C170 lines;
                // LocalizarC170Correspondente returns null in that case.
                mapaC170PorChave.TryGetValue(entradaSt.Key, out var listaC170Nota);

                foreach (var itemXml in itensXml)
                {
                    var tokensXml = TokenizarDescricao(itemXml.ItemDescricao);
                    var eanXmlLimpo = NormalizarEan(itemXml.ItemEan);

                    // A null result means the item is judged only by its XML fields, and it then
                    // loses the C170 fallbacks for CST, quantity, EAN and SPED code.
                    var itemC170 = LocalizarC170Correspondente(itemXml, eanXmlLimpo, tokensXml, listaC170Nota);

                    // Rejeita CFOP fora da lista informada
                    if (itemC170 != null && config.CfopsEntrada.Count > 0
                        && !string.IsNullOrEmpty(itemC170.Cfop)
                        && !config.CfopsEntrada.Contains(itemC170.Cfop))
                    {
                        // The CFOP check only rejects when a C170 was found, CfopsEntrada is
                        // non-empty and the C170 CFOP is filled; in every other case the item is
                        // kept.
                        continue;
                    }

                    // CST: XML (2 dígitos) com fallback para C170 (3 dígitos)
                    var cstXml2  = itemXml.Cst2Digitos;
                    var cstC1702 = itemC170 != null ? ParseHelpers.ExtrairCst2Digitos(itemC170.CstIcms) : "";
                    // The item passes when either the XML CST or the C170 CST reduced to two
                    // digits is in CstsEntradaSt.
                    if (!config.CstsEntradaSt.Contains(cstXml2) && !config.CstsEntradaSt.Contains(cstC1702))
                    {
                        continue;
                    }

                    // Quantidade
                    var qtdeRecebida = itemXml.QComDecimal;
                    // The XML quantity wins; the C170 quantity is used only when the XML gives
                    // zero or less.
                    if (qtdeRecebida <= 0 && itemC170 != null)
                        qtdeRecebida = itemC170.Quantidade;
                    // Dropping non-positive quantities, together with a conversion factor that is
                    // always positive, keeps every lot's QtdeRecebida above zero.
                    if (qtdeRecebida <= 0)
                    {
                        continue;
                    }

                    var icmsVal    = itemXml.VIcmsDecimal;
                    // vICMSST is preferred, with retained ST taken only when vICMSST is zero or
                    // less.
                    var icmsStVal  = itemXml.VIcmsStDecimal > 0 ? itemXml.VIcmsStDecimal : itemXml.VIcmsStRetDecimal;
                    // Items with no positive ST value do not enter the pool.
                    if (icmsStVal <= 0)
                    {
                        continue;
                    }

                    var topPicms = ParseHelpers.ParseDecimalFlexivel(itemXml.IcmsPIcms);
                    // Own ICMS is zeroed when pICMS parses to zero or less and either ICMS equals
                    // the ST value or the CST is 60; for example, vICMS 12, vICMSST 12 and an
                    // unparsable pICMS give icmsVal 0.
                    if (icmsVal > 0 && topPicms <= 0 && (icmsVal == icmsStVal || cstXml2 == "60"))
                    {
                        icmsVal = 0;
                    }

                    // Quantity consumed in earlier runs is keyed by note key and item sequence;
                    // when the key is missing, consumido is 0.
                    consumoAnterior.TryGetValue((itemXml.ChaveNfe, itemXml.ItemSequencial), out decimal consumido);

                    // An entry with no date falls back to the SPED document date and then to
                    // DateTime.MinValue, so an undated entry passes every later date test against
                    // outputs.
                    var dtEmissao = itemXml.DataEmissaoParsed
                                  ?? entradaSt.Value.DataDoc
                                  ?? DateTime.MinValue;

                    // The EAN from the XML wins; otherwise the normalized C170 EAN is used, which
                    // may also be empty.
                    var eanLimpoc170 = !string.IsNullOrEmpty(eanXmlLimpo) ? eanXmlLimpo : NormalizarEan(itemC170?.Ean);

                    // The De/Para lookup uses the supplier CNPJ and the supplier's item code; with
                    // no map supplied, deParaReg is null.
                    var deParaReg = dePara?.Resolver(itemXml.EmitCnpjLimpo, itemXml.ItemCodigo);
                    var fator     = deParaReg != null && deParaReg.FatorConversao > 0 ? deParaReg.FatorConversao : 1m;
                    // Converts to the internal unit: 10 boxes with factor 12 give 120. The ICMS
                    // totals are not converted, so unit values later are per internal unit.
                    var qtdeInternal = qtdeRecebida * fator;

                    lotes.Add(new LoteEntrada
                    {
                        Item          = itemXml,
                        DataEmissao   = dtEmissao,
                        CodInternoDePara   = deParaReg?.CodigoInterno ?? "",
                        CodItemSped        = itemC170?.CodItem ?? "",
                        EanLimpo           = eanLimpoc170,
                        TokensDescricao    = tokensXml,
                        QtdeRecebida       = qtdeInternal,
                        ConsumidoAnterior  = consumido,
                        ConsumidoAtual     = 0,
                        IcmsValor          = icmsVal,
                        IcmsStValor        = icmsStVal,
                    });
                }
            }
            onLog?.Invoke($"Pool de entradas ST montado: {lotes.Count} item(ns) com ICMS/ICMS-ST.");

            // Índices por camada
            var indexPorCodInterno = lotes.Where(l => !string.IsNullOrEmpty(l.CodInternoDePara))
                .GroupBy(l => l.CodInternoDePara, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(x => x.DataEmissao)
                          .ThenByDescending(x => x.Item.Numero)
                          .ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Like the De/Para index above, this groups lots case-insensitively and sorts each
            // group newest first by date and then note number, so allocation begins with the most
            // recent eligible entry.
            var indexPorCodItemSped = lotes.Where(l => !string.IsNullOrEmpty(l.CodItemSped))
                .GroupBy(l => l.CodItemSped, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(x => x.DataEmissao)
                          .ThenByDescending(x => x.Item.Numero)
                          .ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Lots whose EAN normalized to empty are absent from this index.
            var indexPorEan = lotes.Where(l => !string.IsNullOrEmpty(l.EanLimpo))
                .GroupBy(l => l.EanLimpo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(x => x.DataEmissao)
                          .ThenByDescending(x => x.Item.Numero)
                          .ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // This is the full lot list in the same newest-first order, scanned only by the
            // description-similarity layer.
            var todosLotesOrdenados = lotes
                .OrderByDescending(x => x.DataEmissao)
                .ThenByDescending(x => x.Item.Numero)
                .ToList();

            // B) Pool de saídas elegíveis — filtro CFOP + janela + data
            var saidasElegiveis = new List<(NfeItemPortal item, DateTime dtEmissao)>();
            foreach (var notaSaida in sped.SaidasElegiveis)
            {
                // Outputs with no portal XML are skipped without creating a pending record.
                if (!notasConsultadas.TryGetValue(notaSaida.Key, out var itensXml)) continue;
                foreach (var itemXml in itensXml)
                {
                    var cfop = ParseHelpers.SomenteDigitos(itemXml.ItemCfop);
                    // Unlike the entry CFOP filter, an empty CfopsSaida rejects every output item.
                    if (!config.CfopsSaida.Contains(cfop)) continue;
                    if (itemXml.QComDecimal <= 0) continue;

                    // An undated output gets DateTime.MaxValue, which skips the date window, sorts
                    // last and admits lots of any date.
                    var dtEmissao = itemXml.DataEmissaoParsed ?? notaSaida.Value.DataDoc ?? DateTime.MaxValue;
                    if (dtEmissao != DateTime.MaxValue)
                    {
                        // Both bounds are inclusive and compare calendar dates only.
                        if (config.DataSaidaInicio.HasValue && dtEmissao.Date < config.DataSaidaInicio.Value.Date) continue;
                        if (config.DataSaidaFim.HasValue && dtEmissao.Date > config.DataSaidaFim.Value.Date) continue;
                    }

                    saidasElegiveis.Add((itemXml, dtEmissao));
                }
            }
            // Oldest outputs consume lots first, and note number and item sequence break ties so
            // the allocation is repeatable.
            saidasElegiveis = saidasElegiveis.OrderBy(x => x.dtEmissao).ThenBy(x => x.item.Numero).ThenBy(x => x.item.ItemSequencial).ToList();
            onLog?.Invoke($"Cruzando {saidasElegiveis.Count} item(ns) de saída elegíveis contra o estoque de entradas ST...");

            // C) Vinculação saída × entrada (camadas: De/Para → Cód SPED → EAN → Similaridade)
            foreach (var (saida, dtSaida) in saidasElegiveis)
            {
                // The output quantity is compared directly with lot quantities, which are already
                // converted by the De/Para factor.
                decimal qtdeRestSaida = saida.QComDecimal;
                // The output's own product code is tried against both the De/Para internal code
                // and the raw SPED item code.
                var codSaida  = saida.ItemCodigo?.Trim() ?? "";
                var eanSaida  = NormalizarEan(saida.ItemEan);
                var tokensSaida = TokenizarDescricao(saida.ItemDescricao);

                var candidatos  = new List<(LoteEntrada lote, string nfe)>();
                // Each lot is listed once, under the first layer that reaches it, and only while
                // it predates the output and still has balance.
                var incluidos   = new HashSet<LoteEntrada>();

                // Camada 1: De/Para Fornecedor
                if (!string.IsNullOrEmpty(codSaida) && indexPorCodInterno.TryGetValue(codSaida, out var l1))
                    foreach (var l in l1)
                        if (l.DataEmissao <= dtSaida && l.SaldoDisponivel > 0 && incluidos.Add(l))
                            candidatos.Add((l, "De/Para"));

                // Camada 2: código bruto SPED
                if (!string.IsNullOrEmpty(codSaida) && indexPorCodItemSped.TryGetValue(codSaida, out var l2))
                    foreach (var l in l2)
                        if (l.DataEmissao <= dtSaida && l.SaldoDisponivel > 0 && incluidos.Add(l))
                            candidatos.Add((l, "Código SPED"));

                // Camada 3: EAN
                if (!string.IsNullOrEmpty(eanSaida) && indexPorEan.TryGetValue(eanSaida, out var l3))
                    foreach (var l in l3)
                        if (l.DataEmissao <= dtSaida && l.SaldoDisponivel > 0 && incluidos.Add(l))
                            candidatos.Add((l, "EAN"));

                // Camada 4: Similaridade de Descrição (Jaccard acima do limiar configurado)
                if (candidatos.Count == 0 && tokensSaida.Count > 0)
                {
                    // Description matching runs only when no code or EAN layer produced a usable
                    // lot, and it scans every lot newest first.
                    foreach (var l in todosLotesOrdenados)
                    {
                        if (l.DataEmissao > dtSaida) continue;
                        if (l.SaldoDisponivel <= 0) continue;

                        double jaccard = CalcularSimilaridadeJaccard(tokensSaida, l.TokensDescricao);
                        // The threshold is strict: {A,B,C} against {A,B,D} gives 2 common over a
                        // union of 4, which is 0.5 and is rejected at a threshold of 0.5.
                        if (jaccard > config.LimiarSimilaridadeDescricao)
                        {
                            if (incluidos.Add(l))
                                candidatos.Add((l, $"Similaridade Descrição ({jaccard:P0})"));
                        }
                    }
                }

                // Aloca qtdeRestSaida nas entradas anteriores em ordem
                bool foiParcial = false;

                // Candidates are consumed in layer order (all De/Para lots newest first, then SPED
                // code, then EAN), not in one global date order.
                foreach (var (lote, viaC) in candidatos)
                {
                    if (qtdeRestSaida <= 0) break;
                    decimal disponivel = lote.SaldoDisponivel;
                    // Balance is read again here because an earlier candidate in this loop may
                    // share nothing with this lot, yet its balance can still be zero.
                    if (disponivel <= 0) continue;

                    // For example, with 30 still needed and 20 available, the code takes 20 here
                    // and tries the next candidate for the remaining 10.
                    decimal qtdeConsumir = Math.Min(qtdeRestSaida, disponivel);
                    // This change lowers SaldoDisponivel for every later output that reaches the
                    // same lot.
                    lote.ConsumidoAtual += qtdeConsumir;
                    qtdeRestSaida -= qtdeConsumir;
                    // foiParcial means that something was allocated; it is read only when quantity
                    // is still left, and there it selects the partial-allocation reason.
                    foiParcial = true;

                    // Unit values divide lot totals by the converted quantity: ST 120 over 120
                    // units gives 1.0. The displayed unit values are rounded to 6 places, but the
                    // amounts below use the unrounded unit value times quantity, rounded to 4.
                    decimal unitIcms = lote.QtdeRecebida > 0 ? lote.IcmsValor   / lote.QtdeRecebida : 0;
                    decimal unitSt   = lote.QtdeRecebida > 0 ? lote.IcmsStValor / lote.QtdeRecebida : 0;

                    var cfopSaidaDigitos = ParseHelpers.SomenteDigitos(saida.ItemCfop);
                    // Outputs whose CFOP is in CfopsSemIcmsProprio recover no own ICMS but still
                    // get ST, and the criterion text records the CFOP.
                    bool reg = config.CfopsSemIcmsProprio.Contains(cfopSaidaDigitos);
                    
                    // One annex line is written for each output and lot pair that received
                    // quantity, so one output can produce several lines.
                    res.LinhasAnexo.Add(new LinhaRessarcimentoIN22
                    {
                        ChaveSaida            = saida.ChaveNfe,
                        DataSaida             = dtSaida == DateTime.MaxValue ? (DateTime?)null : dtSaida,
                        DescricaoMercadoria   = saida.ItemDescricao,
                        Unidade               = saida.ItemUnidade,
                        QtdeSaida             = qtdeConsumir,
                        NumNfeSaida           = saida.Numero,
                        NumItemSaida          = saida.ItemSequencial,
                        ChaveEntrada          = lote.Item.ChaveNfe,
                        CnpjFornecedor        = lote.Item.EmitCnpjLimpo,
                        NumNfeEntrada         = lote.Item.Numero,
                        NumItemEntrada        = lote.Item.ItemSequencial,
                        QtdeRecebida          = lote.QtdeRecebida,
                        IcmsEntrada           = lote.IcmsValor,
                        IcmsUnitario          = Math.Round(unitIcms, 6),
                        IcmsStEntrada         = lote.IcmsStValor,
                        IcmsStUnitario        = Math.Round(unitSt,   6),
                        IcmsNormalRecuperar   = reg ? 0m : Math.Round(unitIcms * qtdeConsumir, 4),
                        IcmsStRessarcir       = Math.Round(unitSt   * qtdeConsumir, 4),
                        CfopSaida             = saida.ItemCfop,
                        CstEntrada            = lote.Item.Cst2Digitos,
                        CriterioVinculo       = reg ? viaC + " | Sem ICMS Próprio (CFOP " + cfopSaidaDigitos + ")" : viaC,
                        BloquearIcmsProprio   = reg
                    });
                }

                // B.3) Saída sem NF-e de entrada identificavel
                if (qtdeRestSaida > 0)
                {
                    // This only checks whether the code or EAN key exists in an index, ignoring
                    // balance and dates; description matches do not count here.
                    bool algumaCamada = (!string.IsNullOrEmpty(codSaida) && (indexPorCodInterno.ContainsKey(codSaida) || indexPorCodItemSped.ContainsKey(codSaida)))
                                     || (!string.IsNullOrEmpty(eanSaida) && indexPorEan.ContainsKey(eanSaida));

                    string motivo;
                    // The reasons are checked in order: partial allocation first, then product
                    // known but unusable, then no link at all.
                    if (foiParcial)
                        motivo = "Saldo insuficiente nas entradas anteriores com ST (alocação parcial)";
                    else if (algumaCamada)
                        motivo = "Produto encontrado nas entradas ST, mas sem saldo disponível (ou apenas com data posterior à saída)";
                    else
                        motivo = "SEM VÍNCULO: produto não localizado nas entradas ST (verifique De/Para Fornecedor, EAN ou Descrição)";

                    // Only the unallocated remainder is recorded; the part already allocated
                    // appears in LinhasAnexo.
                    res.SaidasSemEntrada.Add(new SaidaSemEntrada
                    {
                        ChaveSaida     = saida.ChaveNfe,
                        DataSaida      = dtSaida == DateTime.MaxValue ? (DateTime?)null : dtSaida,
                        NumNfeSaida    = saida.Numero,
                        NumItemSaida   = saida.ItemSequencial,
                        CodigoProduto  = codSaida,
                        Ean            = saida.ItemEan,
                        Descricao      = saida.ItemDescricao,
                        Cfop           = saida.ItemCfop,
                        Cst            = saida.Cst2Digitos,
                        Unidade        = saida.ItemUnidade,
                        QtdePendente   = qtdeRestSaida,
                        Motivo         = motivo
                    });
                }
            }

            // D) Controle de Estoque — snapshot final
            foreach (var lote in lotes.OrderBy(x => x.DataEmissao).ThenBy(x => x.Item.Numero).ThenBy(x => x.Item.ItemSequencial))
            {
                // Every lot appears in the snapshot, oldest first, whether consumed or not, and
                // the MinValue placeholder date is reported as null.
                res.ControleEstoque.Add(new ControleEstoqueEntrada
                {
                    ChaveEntrada       = lote.Item.ChaveNfe,
                    DataEmissao        = lote.DataEmissao == DateTime.MinValue ? (DateTime?)null : lote.DataEmissao,
                    CnpjFornecedor     = lote.Item.EmitCnpjLimpo,
                    NumNfe             = lote.Item.Numero,
                    NumItem            = lote.Item.ItemSequencial,
                    CodFornecedorXml   = lote.Item.ItemCodigo,
                    CodInternoDePara   = lote.CodInternoDePara,
                    CodItemSped        = lote.CodItemSped,
                    Ean                = lote.EanLimpo,
                    Descricao          = lote.Item.ItemDescricao,
                    Cst                = lote.Item.Cst2Digitos,
                    Unidade            = lote.Item.ItemUnidade,
                    QtdeRecebida       = lote.QtdeRecebida,
                    ConsumidoAnterior  = lote.ConsumidoAnterior,
                    ConsumidoAtual     = lote.ConsumidoAtual,
                    SaldoRestante      = lote.SaldoDisponivel,
                    IcmsEntrada        = lote.IcmsValor,
                    IcmsStEntrada      = lote.IcmsStValor
                });
            }

            onLog?.Invoke($"Apuração concluída: {res.LinhasAnexo.Count} linha(s) no Anexo IN 22 | {res.SaidasSemEntrada.Count} saída(s) pendente(s).");
            return res;
        }

        // =====================================================================
        // HELPERS PRIVADOS
        // =====================================================================

        private static SpedItemInfo LocalizarC170Correspondente(
            NfeItemPortal itemXml, string eanXml, HashSet<string> tokensXml,
            List<SpedItemInfo> listaC170Nota)
        {
            // A note with no C170 lines yields no match.
            if (listaC170Nota == null || listaC170Nota.Count == 0) return null;

            // The C170 line with the same item number is accepted only if EhMesmoProduto confirms
            // it, which guards against differing item numbering.
            var candidato = listaC170Nota.FirstOrDefault(x => x.NumItem == itemXml.ItemSequencial);
            if (candidato != null && EhMesmoProduto(eanXml, tokensXml, candidato))
                return candidato;

            if (!string.IsNullOrEmpty(eanXml))
            {
                // The next attempt is an exact match on normalized EAN, taking the first line that
                // equals it.
                var porEan = listaC170Nota.FirstOrDefault(x =>
                    string.Equals(NormalizarEan(x.Ean), eanXml, StringComparison.OrdinalIgnoreCase));
                if (porEan != null) return porEan;
            }

            // The last resort is the line with the highest overlap of at least 0.5, where the
            // first line wins ties; {CABO,USB,2M} against {CABO,USB} scores 2/2 = 1.0.
            SpedItemInfo melhorMatch = null;
            double melhorSimilaridade = 0;
            foreach (var c170 in listaC170Nota)
            {
                var tokensC170 = TokenizarDescricao(c170.DescrItem);
                var sim = CalcularSimilaridade(tokensXml, tokensC170);
                if (sim >= 0.5 && sim > melhorSimilaridade)
                {
                    melhorSimilaridade = sim;
                    melhorMatch = c170;
                }
            }
            // Returns null when no line reaches 0.5.
            return melhorMatch;
        }

        /// <summary>
        /// The two match when both EANs are present and equal, or when the descriptions overlap by
        /// at least 0.5.
        /// </summary>
        private static bool EhMesmoProduto(string eanXml, HashSet<string> tokensXml, SpedItemInfo c170)
        {
            var eanC170 = NormalizarEan(c170.Ean);
            if (!string.IsNullOrEmpty(eanXml) && !string.IsNullOrEmpty(eanC170)
                && string.Equals(eanXml, eanC170, StringComparison.OrdinalIgnoreCase))
                return true;

            var tokensC170 = TokenizarDescricao(c170.DescrItem);
            return CalcularSimilaridade(tokensXml, tokensC170) >= 0.5;
        }

        private static string NormalizarEan(string ean)
        {
            var digits = ParseHelpers.SomenteDigitos(ean);
            // Codes shorter than 8 digits or made only of zeros become empty, and callers treat
            // empty as having no EAN.
            if (digits.Length < 8 || digits.All(c => c == '0')) return "";
            return digits;
        }

        private static HashSet<string> TokenizarDescricao(string desc)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(desc)) return tokens;

            // Canonical decomposition followed by dropping nonspacing marks removes accents, so
            // "PEÇA" becomes "PECA" before upper-casing.
            var normalizado = desc.Normalize(System.Text.NormalizationForm.FormD);
            var sbSemAcento = new StringBuilder();
            foreach (var c in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sbSemAcento.Append(char.ToUpperInvariant(c));
            }

            var limpo = sbSemAcento.ToString();
            // Any run of characters that is not an upper-case letter or digit becomes a single
            // separator.
            limpo = Regex.Replace(limpo, @"[^A-Z0-9]+", " ");
            var partes = limpo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in partes)
            {
                // Leading zeros are removed, so "007" becomes "7"; a token made only of zeros is
                // kept as it was.
                var t = p.TrimStart('0');
                if (string.IsNullOrEmpty(t)) t = p;
                
                // Single-character tokens are dropped after zero stripping, so "07" disappears
                // while "100" stays.
                if (t.Length > 1)
                {
                    // A few abbreviations are folded into a single spelling, so "UN" and "UND"
                    // both match "UNIDADE".
                    if (t == "REG") t = "REGISTRO";
                    else if (t == "UN" || t == "UND") t = "UNIDADE";
                    else if (t == "CX") t = "CAIXA";
                    else if (t == "PC" || t == "PCA") t = "PECA";
                    
                    tokens.Add(t);
                }
            }
            return tokens;
        }

        /// <summary>
        /// This is the overlap coefficient, common tokens over the smaller set, so a short
        /// description fully contained in a longer one scores 1.0.
        /// </summary>
        private static double CalcularSimilaridade(HashSet<string> a, HashSet<string> b)
        {
            if (a.Count == 0 || b.Count == 0) return 0;
            int comuns = 0;
            foreach (var t in a) if (b.Contains(t)) comuns++;
            // The empty check above already rules out zero here.
            int menor = Math.Min(a.Count, b.Count);
            return menor == 0 ? 0 : (double)comuns / menor;
        }

        /// <summary>
        /// The Jaccard index divides common tokens by the union: {A,B} against {A,B,C,D} gives 2/4
        /// = 0.5, where the overlap coefficient would give 1.0.
        /// </summary>
        private static double CalcularSimilaridadeJaccard(HashSet<string> a, HashSet<string> b)
        {
            if (a.Count == 0 || b.Count == 0) return 0;
            int comuns = 0;
            foreach (var t in a) if (b.Contains(t)) comuns++;
            int uniao = a.Count + b.Count - comuns;
            return uniao == 0 ? 0 : (double)comuns / uniao;
        }

        /// <summary>
        /// One incoming ST item with its converted quantity, ICMS totals, match keys and running
        /// consumption.
        /// </summary>
        private class LoteEntrada
        {
            public NfeItemPortal Item { get; set; }
            public DateTime DataEmissao { get; set; }
            public decimal QtdeRecebida { get; set; }
            public decimal ConsumidoAnterior { get; set; }
            public decimal ConsumidoAtual { get; set; }
            /// <summary>
            /// The balance is clamped at zero: received 100, earlier 30 and current 80 give 0
            /// rather than -10.
            /// </summary>
            public decimal SaldoDisponivel => Math.Max(0, QtdeRecebida - ConsumidoAnterior - ConsumidoAtual);
            public decimal IcmsValor { get; set; }
            public decimal IcmsStValor { get; set; }
            public string CodInternoDePara { get; set; } = "";
            public string CodItemSped { get; set; } = "";
            public string EanLimpo { get; set; } = "";
            /// <summary>
            /// These are the XML description tokens, computed once and reused by every description
            /// comparison.
            /// </summary>
            public HashSet<string> TokensDescricao { get; set; } = new HashSet<string>();
        }
    }
}
