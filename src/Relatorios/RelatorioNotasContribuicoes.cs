/*
 * Rewrites the PIS/COFINS fields of note items in place from mapping rules and returns report rows
 * for the items no rule matched. Items whose type starts with "M", equals "0000", or is a
 * debit/credit adjustment are skipped. For each remaining item, the incoming CST, rate and value
 * are first copied into the "_Orig" fields if those are empty. A CFOP exception then wins
 * outright. Otherwise, candidate rules from the NCM, SKU and global groups go through
 * EncontrarRegras, and the first rule returned is applied.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;



namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Mutates the items passed in. The returned list holds one 14-column row per distinct
        /// unmatched combination, and is empty when every processed item matched.
        /// </summary>
        private static List<object[]> AplicarRegrasDePara(
            List<NotaItem> itens,
            List<LorleNia.Auditorias.AuditoriaTributacao.RegraTributaria> regras)
        {
            var naoCasadas = new List<object[]>();
            var jaAdicionadosNaoCasadas = new HashSet<string>();

            // Indexar regras
            var dictNcm = regras.Where(r => !string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.NCM!);
            // The SKU group takes only rules without an NCM, and the global group takes rules with
            // neither field, so each rule lands in exactly one group and the same rule is never
            // gathered twice for an item.
            var dictSku = regras.Where(r => !string.IsNullOrEmpty(r.CodigoProduto) && string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.CodigoProduto!);
            var globais = regras.Where(r => string.IsNullOrEmpty(r.NCM) && string.IsNullOrEmpty(r.CodigoProduto)).ToList();

            foreach (var item in itens)
            {
                if (item.Tipo.StartsWith("M") || item.Tipo == "0000") continue;

                // Uppercasing and replacing "Í" turns "Saída" into "SAIDA", so later comparisons
                // see one spelling. A null direction becomes "".
                string tipo = item.EntradaSaida?.ToUpper().Replace("Í", "I") ?? "";
                if (tipo == "AJUSTE DEBITO" || tipo == "AJUSTE CREDITO") continue; // Ignorar ajustes globais que nao tem CFOP basico

                // Considerar o que está vindo no SPED como o original caso seja nulo
                if (string.IsNullOrEmpty(item.CST_PIS_Orig)) item.CST_PIS_Orig = item.CST_PIS;
                // The "_Orig" fields are filled only while empty, so running this again on the
                // same items keeps the first snapshot instead of overwriting it with values a rule
                // already changed.
                if (string.IsNullOrEmpty(item.Aliquota_PIS_Orig)) item.Aliquota_PIS_Orig = item.Aliquota_PIS;
                if (string.IsNullOrEmpty(item.Valor_PIS_Orig)) item.Valor_PIS_Orig = item.Valor_PIS;
                
                if (string.IsNullOrEmpty(item.CST_COFINS_Orig)) item.CST_COFINS_Orig = item.CST_COFINS;
                if (string.IsNullOrEmpty(item.Aliquota_COFINS_Orig)) item.Aliquota_COFINS_Orig = item.Aliquota_COFINS;
                if (string.IsNullOrEmpty(item.Valor_COFINS_Orig)) item.Valor_COFINS_Orig = item.Valor_COFINS;

                string origemBase = string.IsNullOrEmpty(item.OrigemDado) ? "SPED Contribuições" : item.OrigemDado;
                string origemDe = $"{origemBase}-DEPARA";

                // 1. EXCEÇÕES DE CFOP (sem aplicação de NCM/SKU) - Prioridade Máxima
                if (LorleNia.Auditorias.AuditoriaTributacao.ExcecoesCFOP.TryGetValue(item.CFOP ?? "", out var aplicarExcecao))
                {
                    item.OrigemDado = origemBase + "-DEPARA (EXCEÇÃO)";
                    if (!string.IsNullOrEmpty(aplicarExcecao.PIS_CST))
                    {
                        item.CST_PIS = aplicarExcecao.PIS_CST;
                        // The CST is replaced even when the exception rate fails to parse. In that
                        // case the item keeps its old rate and value. Example: base 1000 and rate
                        // 1.65 give value 16.50, with the rate stored at four decimals.
                        if (double.TryParse(aplicarExcecao.PIS_Aliq, out double parsedAliqPIS))
                        {
                            item.Aliquota_PIS = parsedAliqPIS.ToString("F4");
                            double baseP = ParseDoubleSafe(item.Base_PIS);
                            item.Valor_PIS = (baseP * parsedAliqPIS / 100.0).ToString("F2");
                        }
                    }
                    if (!string.IsNullOrEmpty(aplicarExcecao.COFINS_CST))
                    {
                        item.CST_COFINS = aplicarExcecao.COFINS_CST;
                        if (double.TryParse(aplicarExcecao.COFINS_Aliq, out double parsedAliqCOFINS))
                        {
                            item.Aliquota_COFINS = parsedAliqCOFINS.ToString("F4");
                            double baseC = ParseDoubleSafe(item.Base_COFINS);
                            item.Valor_COFINS = (baseC * parsedAliqCOFINS / 100.0).ToString("F2");
                        }
                    }
                    // An item caught by a CFOP exception never reaches the rule search and is
                    // never reported as unmatched.
                    continue;
                }

                // 2. REGRAS DE-PARA (NCM, SKU e globais)
                var encontradas = new List<LorleNia.Auditorias.AuditoriaTributacao.RegraTributaria>();

                // Candidates are gathered in the order NCM matches, SKU matches, then every global
                // rule, so the global rules are offered for every item.
                if (!string.IsNullOrEmpty(item.NCM) && dictNcm.Contains(item.NCM)) encontradas.AddRange(dictNcm[item.NCM]);
                if (!string.IsNullOrEmpty(item.CodigoProduto) && dictSku.Contains(item.CodigoProduto)) encontradas.AddRange(dictSku[item.CodigoProduto]);
                encontradas.AddRange(globais);
                
                // Only the digits of the CNPJ are passed, along with the normalised direction, not
                // the raw EntradaSaida.
                var usadas = LorleNia.Auditorias.AuditoriaTributacao.EncontrarRegras(
                    encontradas, item.NCM, item.CodigoProduto, new string((item.CNPJ ?? "").Where(char.IsDigit).ToArray()), tipo, "", item.CFOP);

                if (usadas.Count > 0)
                {
                    // Only the first rule returned by EncontrarRegras is applied, so which rule
                    // wins depends on how that method orders its results.
                    var r = usadas.First();
                    // A matched rule that carries no CST leaves the item, including OrigemDado,
                    // unchanged, yet still keeps the item out of the unmatched list.
                    if (!string.IsNullOrEmpty(r.CST_PIS) || !string.IsNullOrEmpty(r.CST_COFINS))
                    {
                        item.OrigemDado = origemDe;
                    }

                    if (!string.IsNullOrEmpty(r.CST_PIS))
                    {
                        item.CST_PIS = r.CST_PIS;
                        // With a CST but no rate, only the CST changes. The old rate and value
                        // stay, even though they may no longer fit the new CST.
                        if (!string.IsNullOrEmpty(r.Aliquota_PIS))
                        {
                            double aliq = ParseDoubleSafe(r.Aliquota_PIS);
                            item.Aliquota_PIS = aliq.ToString("F4");
                            double bp = ParseDoubleSafe(item.Base_PIS);
                            item.Valor_PIS = (bp * aliq / 100.0).ToString("F2");
                        }
                    }

                    if (!string.IsNullOrEmpty(r.CST_COFINS))
                    {
                        item.CST_COFINS = r.CST_COFINS;
                        if (!string.IsNullOrEmpty(r.Aliquota_COFINS))
                        {
                            double aliq = ParseDoubleSafe(r.Aliquota_COFINS);
                            item.Aliquota_COFINS = aliq.ToString("F4");
                            double bc = ParseDoubleSafe(item.Base_COFINS);
                            item.Valor_COFINS = (bc * aliq / 100.0).ToString("F2");
                        }
                    }
                }
                else
                {
                    // Caso Crítico: Itens Sem De-Para Encontrado
                    string key = $"{item.NCM}|{item.CodigoProduto}|{item.CNPJ}|{item.EntradaSaida}|{item.CFOP}";
                    // Items sharing the same NCM, SKU, CNPJ, direction and CFOP produce a single
                    // row. For example, ten identical unmatched lines across notes yield one row.
                    if (!jaAdicionadosNaoCasadas.Contains(key))
                    {
                        jaAdicionadosNaoCasadas.Add(key);
                        // The empty strings are placeholder columns, so the row keeps a fixed
                        // 14-column layout. The CST and rate values are the item's own, since no
                        // rule touched them.
                        naoCasadas.Add(new object[] {
                            item.NCM, "", item.CodigoProduto,
                            item.DescricaoProduto, "", item.CNPJ,
                            item.EntradaSaida, "", item.CFOP,
                            item.CST_PIS, item.Aliquota_PIS,
                            item.CST_COFINS, item.Aliquota_COFINS,
                            "Item sem DePara PIS/COFINS correspondente"
                        });
                    }
                }
            }

            return naoCasadas;
        }
    }
}
