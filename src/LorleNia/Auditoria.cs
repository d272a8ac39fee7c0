/*
 * Works out audited PIS and COFINS tax codes (CST), rates and amounts for each fiscal XML item by
 * matching it against tax rules. A CFOP exception table is checked first; if it has no entry, the
 * item's NCM, product code and general rules are collected and passed to
 * AuditoriaTributacao.EncontrarRegras. If no rule matches, the item's original values are kept.
 * Each path ends in CalcularValoresAuditados, which sets the base and amount fields from the
 * chosen CST and rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorleNia.Auditorias
{
    // ========================================================================
    // AUDITORIA DE TRIBUTAÇÃO XML PIS/COFINS
    // ========================================================================
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        /// <summary>
        /// Returns "" for null or blank input. Otherwise it decomposes to FormD, drops the
        /// non-spacing accent marks, upper-cases invariantly and trims, so " ação " becomes "ACAO".
        /// </summary>
        private static string NormalizarNome(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string normalized = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in normalized)
            {
                if (Char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().ToUpperInvariant().Trim();
        }

        private static void AplicarRegrasPadrao73(List<ItemXmlFiscal> itens, List<AuditoriaTributacao.RegraTributaria> regras, bool deduzirTributos)
        {
            // A rule that has both an NCM and a product code is indexed only by its NCM. The code
            // lookup below keeps only rules with no NCM.
            var dicNcm = regras.Where(r => !string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.NCM);
            var dicCodigo = regras.Where(r => !string.IsNullOrEmpty(r.CodigoProduto) && string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.CodigoProduto);
            // Rules with neither key are added to every item's candidate list.
            var regrasGerais = regras.Where(r => string.IsNullOrEmpty(r.NCM) && string.IsNullOrEmpty(r.CodigoProduto)).ToList();

            foreach (var item in itens)
            {
                string direcao = item.IsSaida ? "SAIDA" : "ENTRADA";

                // Empty original CSTs become "01" before any path copies them. This means
                // unmatched items still get a base computed later.
                if (string.IsNullOrEmpty(item.CstPisOriginal)) item.CstPisOriginal = "01";
                if (string.IsNullOrEmpty(item.CstCofinsOriginal)) item.CstCofinsOriginal = "01";

                // A null CFOP is looked up as "". A hit skips the rule matrix entirely.
                // Item1/Item2 are the PIS CST and rate, Item3/Item4 the COFINS ones. When a CST is
                // empty, that tax's audited fields are not assigned here.
                if (AuditoriaTributacao.ExcecoesCFOP.TryGetValue(item.Cfop ?? "", out var excecao))
                {
                    item.OrigemRegra = "De/Para (Exceção CFOP)";
                    if (!string.IsNullOrEmpty(excecao.Item1))
                    {
                        item.CstPisAuditado = FormatarCst(excecao.Item1);
                        if (!string.IsNullOrEmpty(excecao.Item2)) item.AliqPisAuditada = ParseAliquota(excecao.Item2);
                    }
                    if (!string.IsNullOrEmpty(excecao.Item3))
                    {
                        item.CstCofinsAuditado = FormatarCst(excecao.Item3);
                        if (!string.IsNullOrEmpty(excecao.Item4)) item.AliqCofinsAuditada = ParseAliquota(excecao.Item4);
                    }

                    CalcularValoresAuditados(item, deduzirTributos);
                    continue;
                }

                var regrasEncontradas = new List<AuditoriaTributacao.RegraTributaria>();
                if (!string.IsNullOrEmpty(item.Ncm) && dicNcm.Contains(item.Ncm)) regrasEncontradas.AddRange(dicNcm[item.Ncm]);
                if (!string.IsNullOrEmpty(item.Codigo) && dicCodigo.Contains(item.Codigo)) regrasEncontradas.AddRange(dicCodigo[item.Codigo]);
                regrasEncontradas.AddRange(regrasGerais);

                // Candidates are narrowed by NCM, code, party document, direction, UF and CFOP.
                var bestMatch = AuditoriaTributacao.EncontrarRegras(regrasEncontradas, item.Ncm, item.Codigo, item.CnpjCpf, direcao, item.Uf, item.Cfop);

                if (bestMatch.Count > 0)
                {
                    // Only the first returned rule is applied, in whatever order EncontrarRegras
                    // gives.
                    var rebirth = bestMatch.First();
                    item.OrigemRegra = "De/Para (Matriz)";

                    if (!string.IsNullOrEmpty(rebirth.CST_PIS))
                    {
                        item.CstPisAuditado = FormatarCst(rebirth.CST_PIS);
                        // A rule with a CST but an empty rate leaves the audited rate unassigned.
                        if (!string.IsNullOrEmpty(rebirth.Aliquota_PIS)) item.AliqPisAuditada = ParseAliquota(rebirth.Aliquota_PIS);
                    }
                    else
                    {
                        item.CstPisAuditado = item.CstPisOriginal;
                        item.AliqPisAuditada = item.AliqPisOriginal;
                    }

                    if (!string.IsNullOrEmpty(rebirth.CST_COFINS))
                    {
                        item.CstCofinsAuditado = FormatarCst(rebirth.CST_COFINS);
                        if (!string.IsNullOrEmpty(rebirth.Aliquota_COFINS)) item.AliqCofinsAuditada = ParseAliquota(rebirth.Aliquota_COFINS);
                    }
                    else
                    {
                        item.CstCofinsAuditado = item.CstCofinsOriginal;
                        item.AliqCofinsAuditada = item.AliqCofinsOriginal;
                    }
                    item.NaturezaReceita = rebirth.Observacao ?? "";
                }
                else
                {
                    // Without a matching rule, the audited values mirror the originals.
                    item.CstPisAuditado = item.CstPisOriginal;
                    item.AliqPisAuditada = item.AliqPisOriginal;
                    item.CstCofinsAuditado = item.CstCofinsOriginal;
                    item.AliqCofinsAuditada = item.AliqCofinsOriginal;
                    item.OrigemRegra = "Original (Sem De/Para)";
                    item.NaturezaReceita = "";
                }

                CalcularValoresAuditados(item, deduzirTributos);
            }
        }

        private static void CalcularValoresAuditados(ItemXmlFiscal item, bool deduzirTributos)
        {
            // Only CST "01" or "02" produces a base and an amount; any other CST zeroes both.
            bool isRetida = item.CstPisAuditado == "01" || item.CstPisAuditado == "02";
            bool isRetidaCof = item.CstCofinsAuditado == "01" || item.CstCofinsAuditado == "02";

            double baseCalc = item.VlItem;
            // With deduction, ICMS, retained ICMS-ST and DIFAL are subtracted, clamped at 0.
            // Example: item 1000, ICMS 180, DIFAL 20 gives a base of 800.
            if (deduzirTributos)
            {
                baseCalc = baseCalc - item.VlIcms - item.VlIcmsStRet - item.VlDifal;
                if (baseCalc < 0) baseCalc = 0;
            }

            item.VlBcPisAuditado = isRetida ? baseCalc : 0;
            // The rate is a percentage, rounded to cents. Example: 800 × 1.65/100 = 13.20 PIS, and
            // at 7.6 COFINS gives 60.80.
            item.VlPisAuditado = isRetida ? Math.Round(item.VlBcPisAuditado * (item.AliqPisAuditada / 100), 2) : 0;

            item.VlBcCofinsAuditado = isRetidaCof ? baseCalc : 0;
            item.VlCofinsAuditado = isRetidaCof ? Math.Round(item.VlBcCofinsAuditado * (item.AliqCofinsAuditada / 100), 2) : 0;
        }
    }
}
