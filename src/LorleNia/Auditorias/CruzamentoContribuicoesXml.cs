/*
 * Cross-checks PIS and COFINS item by item between the SPED tabs and the NF-e import tabs of an
 * Excel workbook. MapearSped links each C170 item row to its parent C100 access key. MapearXml
 * collects entry and exit NF-e items, finding their columns by header text. RealizarCruzamento
 * then matches each XML item to a SPED item through the same "key|item" string and compares CST,
 * base and values. It returns one result row per XML item, with divergent and unmatched rows
 * listed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoContribuicoesXml
    {
        /// <summary>
        /// Builds a lookup of SPED items keyed by "access key|item number without leading zeros".
        /// If either tab is missing it returns an empty dictionary. The loops run from 2 to
        /// GetLength(0) inclusive, which presumes a 1-based array with headers in row 1.
        /// </summary>
        private static Dictionary<string, ItemSped> MapearSped(dynamic workbook)
        {
            Dictionary<string, ItemSped> result = new Dictionary<string, ItemSped>();
            
            // Lê C100 para pegar a chave de cada NF
            object[,] dadosC100 = ObterDadosAba(workbook, "Reg_C100");
            // Lê C170 para os itens
            object[,] dadosC170 = ObterDadosAba(workbook, "Reg_C170");

            if (dadosC100 == null || dadosC170 == null) return result;

            // 1. Mapear REG_C100 (NumDoc -> Chave)
            Dictionary<string, string> mapC100 = new Dictionary<string, string>(); // Key: NumDoc, Value: Chave
            // Rows with a blank key column are skipped. When the column-2 value repeats, the last
            // row's key wins.
            for(int i = 2; i <= dadosC100.GetLength(0); i++)
            {
                // Col 2 = ID_Registro (B), Col 12 = CHV_NFE (L)
                string num_doc = Convert.ToString(dadosC100[i, 2]);
                string chave = Convert.ToString(dadosC100[i, 12]);
                if (!string.IsNullOrEmpty(chave))
                {
                    mapC100[num_doc] = chave;
                }
            }

            // 2. Mapear REG_C170
            // ID_Pai(3), NUM_ITEM(5), ... CST_PIS(28), VL_BC_PIS(29), ALIQ_PIS(30), VL_PIS(33)
            // CST_COFINS(34), VL_BC_COFINS(35), ALIQ_COFINS(36), VL_COFINS(39)
            int rows = dadosC170.GetLength(0);
            // The column count guards the trailing tax columns. When a sheet is narrower, a CST
            // becomes "" and a numeric field becomes the string "0" before parsing.
            int cols = dadosC170.GetLength(1);

            for (int i = 2; i <= rows; i++)
            {
                string num_doc = Convert.ToString(dadosC170[i, 3]);
                
                // C170 rows whose column-3 value has no C100 entry with a key are dropped and
                // never reach the comparison.
                if (mapC100.ContainsKey(num_doc))
                {
                    string chave = mapC100[num_doc];
                    string num_item = Convert.ToString(dadosC170[i, 5]);
                    
                    string cst_pis = cols >= 28? Convert.ToString(dadosC170[i, 28]) : "";
                    string vl_bc_pis = cols >= 29 ? Convert.ToString(dadosC170[i, 29]) : "0";
                    string aliq_pis = cols >= 30 ? Convert.ToString(dadosC170[i, 30]) : "0";
                    string vl_pis = cols >= 33 ? Convert.ToString(dadosC170[i, 33]) : "0";

                    string cst_cofins = cols >= 34 ? Convert.ToString(dadosC170[i, 34]) : "";
                    string vl_bc_cof = cols >= 35 ? Convert.ToString(dadosC170[i, 35]) : "0";
                    string aliq_cof = cols >= 36 ? Convert.ToString(dadosC170[i, 36]) : "0";
                    string vl_cof = cols >= 39 ? Convert.ToString(dadosC170[i, 39]) : "0";

                    ItemSped isped = new ItemSped
                    {
                        Chave = chave,
                        NumItem = num_item,
                        CST_PIS = cst_pis,
                        CST_COFINS = cst_cofins,
                        BasePIS = ParseDoubleSafe(vl_bc_pis),
                        AliqPIS = ParseDoubleSafe(aliq_pis),
                        ValorPIS = ParseDoubleSafe(vl_pis),
                        BaseCOFINS = ParseDoubleSafe(vl_bc_cof),
                        AliqCOFINS = ParseDoubleSafe(aliq_cof),
                        ValorCOFINS = ParseDoubleSafe(vl_cof)
                    };

                    // Trimming leading zeros makes item "001" and item "1" both give "key|1". This
                    // must stay in step with the key built in RealizarCruzamento. A repeated key
                    // overwrites the earlier item.
                    string idKey = chave + "|" + num_item.TrimStart('0');
                    result[idKey] = isped;
                }
            }

            return result;
        }

        /// <summary>
        /// Entry rows are added before exit rows, and each row is tagged "Entrada" or "Saida" by
        /// the tab it came from.
        /// </summary>
        private static List<ItemXml> MapearXml(dynamic workbook)
        {
            List<ItemXml> result = new List<ItemXml>();
            LerAbaXml(workbook, "NFe_Entradas", "Entrada", result);
            LerAbaXml(workbook, "NFe_Saidas", "Saida", result);
            return result;
        }

        /// <summary>
        /// Appends one ItemXml per data row of the named tab. Columns are located by their
        /// lowercased header text rather than by fixed positions.
        /// </summary>
        private static void LerAbaXml(dynamic workbook, string nomeAba, string entradaSaida, List<ItemXml> list)
        {
            object[,] dados = ObterDadosAba(workbook, nomeAba);
            if (dados == null) return;

            int rows = dados.GetLength(0);
            int cols = dados.GetLength(1);

            // Colunas localizadas pelo cabeçalho da aba de importação de NF-e
            int colChave = -1, colNF = -1, colNumItem = -1, colDesc = -1, colVlIcms = -1;
            int colCstPis = -1, colBcPis = -1, colAliqPis = -1, colVlPis = -1;
            int colCstCof = -1, colBcCof = -1, colAliqCof = -1, colVlCof = -1;

            for (int c = 1; c <= cols; c++)
            {
                // In the else-if chain, each header can set at most one column index. If two
                // headers match the same test, the later column wins. The ICMS value column skips
                // headers containing "st" or "deson", so ST and relieved ICMS are not picked up.
                string h = Convert.ToString(dados[1, c])?.ToLower() ?? "";
                if (h.Contains("chave nfe")) colChave = c;
                else if (h == "número") colNF = c;
                else if (h.Contains("item. sequencial")) colNumItem = c;
                else if (h.Contains("item. descri")) colDesc = c;
                else if (h.Contains("icms. vicms") && !h.Contains("st") && !h.Contains("deson")) colVlIcms = c;
                
                else if (h.Contains("pis. cst")) colCstPis = c;
                else if (h.Contains("pis. vbc")) colBcPis = c;
                else if (h.Contains("pis. ppis")) colAliqPis = c;
                else if (h.Contains("pis. vpis")) colVlPis = c;

                else if (h.Contains("cofins. cst")) colCstCof = c;
                else if (h.Contains("cofins. vbc")) colBcCof = c;
                else if (h.Contains("cofins. pcofins")) colAliqCof = c;
                else if (h.Contains("cofins. vcofins")) colVlCof = c;
            }

            // Without a key column or an item-sequence column, the tab contributes no items.
            if (colChave == -1 || colNumItem == -1) return;

            for (int i = 2; i <= rows; i++)
            {
                string chave = Convert.ToString(dados[i, colChave]);
                // Rows with an empty access key are treated as blank and skipped.
                if (string.IsNullOrEmpty(chave)) continue;

                ItemXml item = new ItemXml
                {
                    Chave = chave,
                    NF = colNF > 0 && colNF <= cols ? Convert.ToString(dados[i, colNF]) : "",
                    NumItem = Convert.ToString(dados[i, colNumItem]),
                    Descricao = colDesc > 0 && colDesc <= cols ? Convert.ToString(dados[i, colDesc]) : "",
                    EntradaSaida = entradaSaida,
                    ValorICMS = colVlIcms > 0 && colVlIcms <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colVlIcms])) : 0,
                    
                    CST_PIS = colCstPis > 0 && colCstPis <= cols ? Convert.ToString(dados[i, colCstPis]) : "",
                    BasePIS = colBcPis > 0 && colBcPis <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colBcPis])) : 0,
                    AliqPIS = colAliqPis > 0 && colAliqPis <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colAliqPis])) : 0,
                    ValorPIS = colVlPis > 0 && colVlPis <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colVlPis])) : 0,

                    CST_COFINS = colCstCof > 0 && colCstCof <= cols ? Convert.ToString(dados[i, colCstCof]) : "",
                    BaseCOFINS = colBcCof > 0 && colBcCof <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colBcCof])) : 0,
                    AliqCOFINS = colAliqCof > 0 && colAliqCof <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colAliqCof])) : 0,
                    ValorCOFINS = colVlCof > 0 && colVlCof <= cols ? ParseDoubleSafe(Convert.ToString(dados[i, colVlCof])) : 0
                };

                list.Add(item);
            }
        }

        /// <summary>
        /// Produces one result per XML item. SPED items that no XML item refers to produce no row.
        /// </summary>
        private static List<ResultadoCruzamento> RealizarCruzamento(Dictionary<string, ItemSped> dictSped, List<ItemXml> listXml)
        {
            List<ResultadoCruzamento> res = new List<ResultadoCruzamento>();

            foreach (var itemXml in listXml)
            {
                // Uses the same trimmed-item key form as MapearSped, so "0003" in the XML matches
                // item "3" in C170.
                string idKey = itemXml.Chave + "|" + itemXml.NumItem.TrimStart('0');
                ResultadoCruzamento ress = new ResultadoCruzamento
                {
                    Chave = itemXml.Chave,
                    NF = itemXml.NF,
                    NumItem = itemXml.NumItem,
                    EntradaSaida = itemXml.EntradaSaida,
                    
                    CST_PIS_Xml = itemXml.CST_PIS,
                    BasePIS_Xml = itemXml.BasePIS,
                    ValorPIS_Xml = itemXml.ValorPIS,
                    
                    CST_COFINS_Xml = itemXml.CST_COFINS,
                    BaseCOFINS_Xml = itemXml.BaseCOFINS,
                    ValorCOFINS_Xml = itemXml.ValorCOFINS
                };

                // Only matched items get the SPED values, the validations and a status of OK or
                // divergent.
                if (dictSped.ContainsKey(idKey))
                {
                    var isped = dictSped[idKey];
                    ress.CST_PIS_Sped = isped.CST_PIS;
                    ress.BasePIS_Sped = isped.BasePIS;
                    ress.ValorPIS_Sped = isped.ValorPIS;
                    
                    ress.CST_COFINS_Sped = isped.CST_COFINS;
                    ress.BaseCOFINS_Sped = isped.BaseCOFINS;
                    ress.ValorCOFINS_Sped = isped.ValorCOFINS;

                    // Validação
                    List<string> erros = new List<string>();
                    // CSTs are compared as exact strings, so differently formatted codes such as
                    // "1" and "01" count as divergent.
                    if (ress.CST_PIS_Sped != ress.CST_PIS_Xml) erros.Add("CST PIS");
                    if (ress.CST_COFINS_Sped != ress.CST_COFINS_Xml) erros.Add("CST COFINS");
                    
                    // Calcula exclusão teórica base
                    double baseXmlMenosIcms = Math.Round(itemXml.BasePIS - itemXml.ValorICMS, 2);
                    double baseSped = Math.Round(isped.BasePIS, 2);

                    if (baseSped > 0 && Math.Abs(baseSped - baseXmlMenosIcms) <= 0.05)
                    {
                        ress.ExclusaoIcmsAplicada = "Sim";
                    }
                    else if (baseSped > 0 && Math.Abs(baseSped - itemXml.BasePIS) <= 0.05)
                    {
                        ress.ExclusaoIcmsAplicada = "Não";
                    }
                    else if (baseSped != itemXml.BasePIS)
                    {
                        erros.Add("Base PIS/COF Diferente");
                    }

                    // PIS and COFINS values allow an absolute tolerance of 0.05, so 10.00 against
                    // 10.05 passes but 10.06 does not.
                    if (Math.Abs(isped.ValorPIS - itemXml.ValorPIS) > 0.05) erros.Add("Valor PIS");
                    if (Math.Abs(isped.ValorCOFINS - itemXml.ValorCOFINS) > 0.05) erros.Add("Valor COF");

                    if (erros.Count > 0)
                        ress.Status = "Divergente: " + string.Join(", ", erros);
                    else
                        ress.Status = "OK";
                }
                else
                {
                    // The SPED fields stay at their defaults for XML items without a matching C170
                    // row.
                    ress.Status = "XML não escriturado no C170 do SPED";
                }

                res.Add(ress);
            }

            // Non-OK rows get sort key 0, so divergent and unmatched rows come before OK ones.
            // Within each group, rows are ordered by NF compared as text, so "10" sorts before
            // "9".
            return res.OrderBy(x => x.Status == "OK" ? 1 : 0).ThenBy(x => x.NF).ToList();
        }
    }
}
