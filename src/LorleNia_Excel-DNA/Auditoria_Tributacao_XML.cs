/*
 * Audits the tax fields of each NFe item row in the active workbook's "NFe_Saidas" sheet against a
 * rule matrix taken from an Excel file the user picks, and writes the results to a new workbook.
 * The public entry point checks the license and then hands off to the licensed routine. That
 * routine reads the rules with LerRegras and the sheet with ObterDadosAba, then maps header text
 * to column indexes. For each row it narrows the candidate rules and calls EncontrarRegras,
 * producing a divergence or OK line, an ST/anticipation calculation for qualifying entries, or a
 * suggestion for combinations without a rule. The three result lists then feed the sheet
 * generators, which share a running counter passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class AuditoriaTributacaoXml
    {
        /// <summary>
        /// Returns silently, doing nothing, when LicenseManager.PodeExecutar reports that execution
        /// is not allowed.
        /// </summary>
        public static void ExecutarAuditoriaXml()
        {
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarAuditoriaXmlLicenciado();
        }

        /// <summary>
        /// Runs the audit without the license check. Any exception inside is logged and reported
        /// through one error message box instead of reaching Excel.
        /// </summary>
        internal static void ExecutarAuditoriaXmlLicenciado()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                if (app.ActiveWorkbook == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                string planilhaMatriz = "";
                // Cancelling this dialog ends the audit before anything is logged or read.
                using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Arquivos Excel (*.xlsx;*.xls)|*.xlsx;*.xls", Title = "Selecione a Planilha da Matriz de Tributação (De/Para)" })
                {
                    if (ofd.ShowDialog() == DialogResult.OK) planilhaMatriz = ofd.FileName;
                    else return;
                }

                Logger.LogInfo("Iniciando auditoria XML contra Matriz.");

                // An empty rule list stops the audit before the NFe sheet is read.
                List<AuditoriaTributacao.RegraTributaria> regras = LerRegras(app, planilhaMatriz);
                if (regras.Count == 0) { MessageBox.Show("Nenhuma regra válida encontrada na matriz selecionada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // A null result is treated as the sheet being absent from the active workbook.
                object[,] dadosXml = ObterDadosAba(app.ActiveWorkbook, "NFe_Saidas");
                if (dadosXml == null) { MessageBox.Show("Aba 'NFe_Saidas' não encontrada na planilha atual. Tem certeza que os XMLs foram importados?", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // Row 1 holds the headers, and the array is indexed from 1. Names are trimmed and
                // matched ignoring case, and when a header repeats, its last column wins.
                Dictionary<string, int> colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int c = 1; c <= dadosXml.GetLength(1); c++)
                {
                    string colName = dadosXml[1, c]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(colName)) colMap[colName] = c;
                }
                // Returns "" when the column is missing or the cell is null, otherwise the trimmed
                // text. A misspelled header therefore yields empty values rather than an error.
                string Get(string col, int r) => colMap.ContainsKey(col) && dadosXml[r, colMap[col]] != null ? dadosXml[r, colMap[col]].ToString()?.Trim() ?? "" : "";

                var divergencias = new List<object[]>();
                var variacoes = new List<object[]>();
                var preenchimentos = new List<object[]>();
                // Keys of the combinations already suggested. Both branches that add to variacoes
                // share this set, so each NCM/product/counterpart/movement/CFOP/CST combination is
                // suggested at most once.
                HashSet<string> variacoesVistas = new HashSet<string>();
                int totalLinhas = dadosXml.GetLength(0);

                // Rules are bucketed by NCM, by product code only when their NCM is empty, and
                // rules with neither go to every row. A rule that has both NCM and product code is
                // indexed only under its NCM.
                var regrasNcm = regras.Where(r => !string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.NCM);
                var regrasProduto = regras.Where(r => !string.IsNullOrEmpty(r.CodigoProduto) && string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.CodigoProduto);
                var regrasVazias = regras.Where(r => string.IsNullOrEmpty(r.NCM) && string.IsNullOrEmpty(r.CodigoProduto)).ToList();

                // Starts at 2 to skip the header row. Rows without an access key are ignored.
                for (int i = 2; i <= totalLinhas; i++)
                {
                    string chaveNFe = Get("Chave NFe", i);
                    if (string.IsNullOrEmpty(chaveNFe)) continue;

                    string dataEmis = Get("Emissão", i);
                    string nNF = Get("Número", i);
                    string tipoNota = Get("Tipo NF", i);
                    // Punctuation is stripped from the document numbers, e.g. "12.345.678/0001-90"
                    // becomes "12345678000190".
                    string emitCnpj = Get("Emit. CNPJ/CPF", i).Replace(".", "").Replace("-", "").Replace("/", "");
                    string destCnpj = Get("Dest. CNPJ/CPF", i).Replace(".", "").Replace("-", "").Replace("/", "");
                    string codProd = Get("Item. Código", i);
                    string descProd = Get("Item. Descrição", i);
                    // Dots are removed from the NCM before it is used as the lookup key into
                    // regrasNcm.
                    string ncm = Get("Item. NCM", i).Replace(".", "");
                    string cfop_nota = Get("Item. CFOP", i);
                    // The origin digit is prefixed to the CST/CSOSN, e.g. origin "0" and CST "60"
                    // give "060".
                    string cstIcms = Get("ICMS. Origem", i) + Get("ICMS. CST/CSOSN", i);
                    string alqIcmsStr = Get("ICMS. pICMS", i);
                    string mvaNota = Get("ICMS. pMVAST", i);
                    string eanProd = Get("Item. EAN", i);
                    string cestProd = Get("Item. CEST", i);
                    string redBcNota = Get("ICMS. pRedBC", i);
                    string cstIpiNota = Get("IPI. CST", i);
                    string aliqIpiNota = Get("IPI. pIPI", i);
                    string cstPisNota = Get("PIS. CST", i);
                    string aliqPisNota = Get("PIS. pPIS", i);
                    string cstCofinsNota = Get("COFINS. CST", i);
                    string aliqCofinsNota = Get("COFINS. pCOFINS", i);

                    // A type starting with "0" or equal to "ENTRADA" counts as an entry, and
                    // anything else, including empty, counts as SAIDA. For entries the company is
                    // the recipient, while the counterpart and UF come from the issuer; for exits
                    // this is reversed.
                    string tipoMov = (tipoNota.StartsWith("0") || tipoNota.Equals("ENTRADA", StringComparison.OrdinalIgnoreCase)) ? "ENTRADA" : "SAIDA";
                    string cnpjRamo = tipoMov == "ENTRADA" ? destCnpj : emitCnpj;
                    string cnpjEi = tipoMov == "ENTRADA" ? emitCnpj : destCnpj;
                    string uf = tipoMov == "ENTRADA" ? Get("Emit. UF", i) : Get("Dest. UF", i);

                    double vProd = ParseDouble(Get("Item. vProd", i));
                    double vBcIcmsNota = ParseDouble(Get("ICMS. vBC", i));
                    double vIcmsNota = ParseDouble(Get("ICMS. vICMS", i));
                    // The ICMS base falls back to the product value when vBC parses to zero or
                    // less, e.g. vBC 0 and vProd 100 give 100.
                    double baseCalculoCorrigida = vBcIcmsNota > 0 ? vBcIcmsNota : vProd;

                    // Candidates are appended in this order: NCM rules, then product-code rules,
                    // then rules with neither.
                    List<AuditoriaTributacao.RegraTributaria> regrasFiltradas = new List<AuditoriaTributacao.RegraTributaria>();
                    if (!string.IsNullOrEmpty(ncm) && regrasNcm.Contains(ncm)) regrasFiltradas.AddRange(regrasNcm[ncm]);
                    if (!string.IsNullOrEmpty(codProd) && regrasProduto.Contains(codProd)) regrasFiltradas.AddRange(regrasProduto[codProd]);
                    regrasFiltradas.AddRange(regrasVazias);

                    // EncontrarRegras receives the counterpart, movement type and UF along with
                    // the candidates, and its result decides which branch below the row takes.
                    var regrasEncontradas = EncontrarRegras(regrasFiltradas, ncm, codProd, cnpjEi, tipoMov, uf);

                    if (regrasEncontradas.Count > 0)
                    {
                        // A rule with an empty CFOP accepts any CFOP on the note.
                        var regrasCfopOk = regrasEncontradas.Where(r => string.IsNullOrEmpty(r.CFOP) || r.CFOP == cfop_nota).ToList();

                        // Rules matched the item but none accepts its CFOP. The row is logged as
                        // "CFOP sem parâmetro" with the expected columns blank, and one suggestion
                        // built from the first matched rule is added.
                        if (regrasCfopOk.Count == 0)
                        {
                            string obsInfo = string.Join(" / ", regrasEncontradas.Select(r => r.Observacao).Where(o => !string.IsNullOrEmpty(o)).Distinct());
                            divergencias.Add(new object[] { cnpjRamo, chaveNFe, nNF, dataEmis, tipoMov, cnpjEi, ncm, codProd, descProd, cfop_nota, "", cstIcms, "", alqIcmsStr, "", vIcmsNota, "", cstPisNota, "", aliqPisNota, "", cstCofinsNota, "", aliqCofinsNota, "", "CFOP sem parâmetro", "", obsInfo });

                            string varKey = $"{ncm}|{codProd}|{cnpjEi}|{tipoMov}|{cfop_nota}|{cstIcms}";
                            if (!variacoesVistas.Contains(varKey))
                            {
                                variacoesVistas.Add(varKey);
                                var sugerida = regrasEncontradas.FirstOrDefault();
                                variacoes.Add(new object[] { ncm, cestProd, codProd, descProd, eanProd, cnpjEi, tipoMov, "", cfop_nota, sugerida?.CFOP_Padrao ?? "", cstIcms, alqIcmsStr, sugerida?.Aliquota_MVA_ST ?? "", sugerida?.Reducao_BC ?? "", sugerida?.CST_IPI ?? "", sugerida?.Aliquota_IPI ?? "", sugerida != null ? "Sugestão baseada em NCM similar" : "", sugerida?.Calcular_ST ?? "", sugerida?.Calcular_Antecipacao ?? "", sugerida?.Aliquota_Interna ?? "" });
                            }
                        }
                        else
                        {
                            // Only the first CFOP-compatible rule is compared, so rule order
                            // decides which expectations apply.
                            var regraFiltrada = regrasCfopOk.First();
                            double alqIcmsRegra = ParseDouble(regraFiltrada.Aliquota_ICMS);
                            // Expected ICMS is the base times the rule rate, e.g. base 1000 at 18
                            // gives 180.
                            double vIcmsRegraMsg = baseCalculoCorrigida * (alqIcmsRegra / 100.0);

                            string difIcms = "", difOutros = "";
                            // A three-character CST drops its origin digit on both sides, so only
                            // the CST part is compared. For example, note "060" against rule "160"
                            // compares "60" with "60" and reports no difference.
                            string cstIcmsCfg = cstIcms.Length == 3 ? cstIcms.Substring(1) : cstIcms;
                            string cstDestinoMap = (regraFiltrada.CST_ICMS?.Length == 3) ? regraFiltrada.CST_ICMS.Substring(1) : (regraFiltrada.CST_ICMS ?? "");

                            if (!string.IsNullOrEmpty(regraFiltrada.CFOP_Padrao) && cfop_nota != regraFiltrada.CFOP_Padrao) difIcms += $"CFOP ({cfop_nota} vs Esperado: {regraFiltrada.CFOP_Padrao}); ";
                            if (!string.IsNullOrEmpty(regraFiltrada.CST_ICMS) && cstIcmsCfg != cstDestinoMap) difIcms += $"CST ({cstIcms} vs Esperado: {regraFiltrada.CST_ICMS}); ";
                            // Rates are compared as parsed numbers with exact equality, not as
                            // text.
                            if (!string.IsNullOrEmpty(regraFiltrada.Aliquota_ICMS) && ParseDouble(alqIcmsStr) != ParseDouble(regraFiltrada.Aliquota_ICMS)) difIcms += $"Alíq ICMS ({ParseDouble(alqIcmsStr)}% vs Esperada: {ParseDouble(regraFiltrada.Aliquota_ICMS)}%); ";

                            // PIS and COFINS CSTs are compared as exact strings, without the
                            // origin trimming used for ICMS.
                            if (!string.IsNullOrEmpty(regraFiltrada.CST_PIS) && regraFiltrada.CST_PIS != cstPisNota) difOutros += $"CST PIS ({cstPisNota} vs Esperado: {regraFiltrada.CST_PIS}); ";
                            if (!string.IsNullOrEmpty(regraFiltrada.Aliquota_PIS) && ParseDouble(aliqPisNota) != ParseDouble(regraFiltrada.Aliquota_PIS)) difOutros += $"Alíq PIS ({ParseDouble(aliqPisNota)}% vs Esperada: {ParseDouble(regraFiltrada.Aliquota_PIS)}%); ";
                            if (!string.IsNullOrEmpty(regraFiltrada.CST_COFINS) && regraFiltrada.CST_COFINS != cstCofinsNota) difOutros += $"CST COFINS ({cstCofinsNota} vs Esperado: {regraFiltrada.CST_COFINS}); ";
                            if (!string.IsNullOrEmpty(regraFiltrada.Aliquota_COFINS) && ParseDouble(aliqCofinsNota) != ParseDouble(regraFiltrada.Aliquota_COFINS)) difOutros += $"Alíq COFINS ({ParseDouble(aliqCofinsNota)}% vs Esperada: {ParseDouble(regraFiltrada.Aliquota_COFINS)}%); ";

                            // ICMS differences and PIS/COFINS differences go into separate
                            // columns. The 28 values follow the same column order as the
                            // CFOP-missing row.
                            if (difIcms.Length > 0 || difOutros.Length > 0)
                            {
                                divergencias.Add(new object[]{
                                    cnpjRamo, chaveNFe, nNF, dataEmis, tipoMov, cnpjEi, ncm, codProd, descProd, cfop_nota,
                                    !string.IsNullOrEmpty(regraFiltrada.CFOP_Padrao) ? regraFiltrada.CFOP_Padrao : regraFiltrada.CFOP,
                                    cstIcms, regraFiltrada.CST_ICMS, alqIcmsStr, regraFiltrada.Aliquota_ICMS, vIcmsNota, vIcmsRegraMsg,
                                    cstPisNota, regraFiltrada.CST_PIS, aliqPisNota, regraFiltrada.Aliquota_PIS,
                                    cstCofinsNota, regraFiltrada.CST_COFINS, aliqCofinsNota, regraFiltrada.Aliquota_COFINS, difIcms, difOutros, regraFiltrada.Observacao
                                });
                            }
                            else
                            {
                                // Items that match their rule are still listed, marked "OK", so
                                // every item with a CFOP-compatible rule appears on the divergence
                                // sheet.
                                divergencias.Add(new object[] { cnpjRamo, chaveNFe, nNF, dataEmis, tipoMov, cnpjEi, ncm, codProd, descProd, cfop_nota, !string.IsNullOrEmpty(regraFiltrada.CFOP_Padrao) ? regraFiltrada.CFOP_Padrao : regraFiltrada.CFOP, cstIcms, regraFiltrada.CST_ICMS, alqIcmsStr, regraFiltrada.Aliquota_ICMS, vIcmsNota, vIcmsRegraMsg, cstPisNota, regraFiltrada.CST_PIS, aliqPisNota, regraFiltrada.Aliquota_PIS, cstCofinsNota, regraFiltrada.CST_COFINS, aliqCofinsNota, regraFiltrada.Aliquota_COFINS, "OK", "", regraFiltrada.Observacao });
                            }
                        }

                        // ST and anticipation are calculated only for entries. They use the
                        // CFOP-compatible rule when one exists and otherwise the first matched
                        // rule, so the calculation also runs for CFOP mismatches.
                        if (tipoMov == "ENTRADA")
                        {
                            var regraStDesc = regrasCfopOk.Count > 0 ? regrasCfopOk.First() : regrasEncontradas.First();
                            // The flags are enabled only by the text "SIM", compared ignoring
                            // case.
                            bool calcST = regraStDesc.Calcular_ST.Equals("SIM", StringComparison.OrdinalIgnoreCase);
                            bool calcAntec = regraStDesc.Calcular_Antecipacao.Equals("SIM", StringComparison.OrdinalIgnoreCase);

                            if (calcST || calcAntec)
                            {
                                double vProdNota = ParseDouble(Get("Item. vProd", i));
                                double vFreteNota = ParseDouble(Get("Item. vFrete", i));
                                double vSegNota = ParseDouble(Get("Item. vSeg", i));
                                double vOutrosNota = ParseDouble(Get("Item. vOutro", i));
                                double vDescNota = ParseDouble(Get("Item. vDesc", i));
                                double vIpiNota = ParseDouble(Get("IPI. vIPI", i));
                                double vIcmsPropNota = ParseDouble(Get("ICMS. vICMS", i));
                                double vBcIcmsPropNota = ParseDouble(Get("ICMS. vBC", i));

                                // The own-ICMS base is vBC when positive. Otherwise it is products
                                // plus freight, insurance, other charges and IPI, minus discount,
                                // e.g. 1000+50+0+0+100-30 = 1120.
                                double baseP = vBcIcmsPropNota > 0 ? vBcIcmsPropNota : ((vProdNota + vFreteNota + vSegNota + vOutrosNota + vIpiNota) - vDescNota);

                                double mvaRegra = ParseDouble(regraStDesc.Aliquota_MVA_ST);
                                double aliqInt = ParseDouble(regraStDesc.Aliquota_Interna);
                                double redBcReg = ParseDouble(regraStDesc.Reducao_BC);

                                // The MVA raises the base, and a positive reduction then lowers
                                // it, e.g. 1120 with MVA 40 gives 1568, and a 10 reduction turns
                                // that into 1411.2.
                                double baseSTCalc = baseP * (1 + (mvaRegra / 100.0));
                                if (redBcReg > 0) baseSTCalc *= (1 - (redBcReg / 100.0));

                                double difST = 0, difAntec = 0;
                                if (calcST)
                                {
                                    // The ST due is the ST base times the internal rate minus the
                                    // own ICMS, floored at zero, e.g. 1568 × 18% = 282.24, minus
                                    // 120, gives 162.24.
                                    difST = (baseSTCalc * (aliqInt / 100.0)) - vIcmsPropNota;
                                    if (difST < 0) difST = 0;
                                }
                                if (calcAntec)
                                {
                                    // Anticipation uses the MVA-adjusted base only when the rule's
                                    // MVA is positive, and otherwise uses the own-ICMS base
                                    // directly.
                                    double baseAntecCalc = mvaRegra > 0 ? baseSTCalc : baseP;
                                    difAntec = (baseAntecCalc * (aliqInt / 100.0)) - vIcmsPropNota;
                                    if (difAntec < 0) difAntec = 0;
                                }

                                // Freight, insurance and other charges are summed into one column,
                                // and the third column is left blank.
                                preenchimentos.Add(new object[] { cnpjRamo, cnpjEi, "", nNF, dataEmis, uf, codProd, descProd, ncm, cfop_nota, cstIcms, vProdNota, vIpiNota, (vFreteNota+vSegNota+vOutrosNota), vDescNota, vBcIcmsPropNota, ParseDouble(alqIcmsStr), vIcmsPropNota, mvaRegra, aliqInt, redBcReg, baseSTCalc, difST, difAntec });
                            }
                        }
                    }
                    else
                    {
                        // No rule matched at all. A suggestion is added once per key, filled from
                        // the first rule in the full list with the same NCM and exactly the same
                        // CFOP, if any.
                        string varKey = $"{ncm}|{codProd}|{cnpjEi}|{tipoMov}|{cfop_nota}|{cstIcms}";
                        if (!variacoesVistas.Contains(varKey))
                        {
                            variacoesVistas.Add(varKey);
                            var regraVaga = regras.FirstOrDefault(r => r.NCM == ncm && r.CFOP == cfop_nota);
                            variacoes.Add(new object[] { ncm, cestProd, codProd, descProd, eanProd, cnpjEi, tipoMov, "", cfop_nota, regraVaga?.CFOP_Padrao ?? "", cstIcms, alqIcmsStr, regraVaga?.Aliquota_MVA_ST ?? "", regraVaga?.Reducao_BC ?? "", regraVaga?.CST_IPI ?? "", regraVaga?.Aliquota_IPI ?? "", regraVaga != null ? "Sugestão baseada em NCM/CFOP similar" : "", regraVaga?.Calcular_ST ?? "", regraVaga?.Calcular_Antecipacao ?? "", regraVaga?.Aliquota_Interna ?? "" });
                        }
                    }
                }

                // Every row with matched rules adds a line to divergencias, and every first-seen
                // unmatched key adds to variacoes. Both lists are therefore empty only when no row
                // had an access key.
                if (divergencias.Count == 0 && variacoes.Count == 0)
                {
                    MessageBox.Show("Auditoria concluída! Nenhuma divergência e nenhum item sem cadastro.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Results always go to a new workbook, never into the audited one. The counter
                // starts at 1 and is passed by ref through each generator in turn: divergences,
                // then suggestions, then ST calculations.
                dynamic wbAtivo = app.Workbooks.Add();
                int escritos = 1;
                
                if (divergencias.Count > 0) GerarAbaAuditoriaXml(wbAtivo, divergencias, ref escritos);
                if (variacoes.Count > 0) GerarAbaNovasVariacoesXml(wbAtivo, variacoes, ref escritos);
                if (preenchimentos.Count > 0) GerarAbaCalculoStXml(wbAtivo, preenchimentos, ref escritos);

                // A failure to activate the first sheet is ignored so the summary still shows.
                try { wbAtivo.Sheets[1].Activate(); } catch { }

                MessageBox.Show($"Auditoria concluída com sucesso!\n\nDivergências encontradas: {divergencias.Count}\nNovas Variações (Sem Regra): {variacoes.Count}\nCálculos Realizados (ST/Antecip): {preenchimentos.Count}", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure, including one after the new workbook was created, is logged and
                // reported with a generic message that points to the log.
                Logger.LogError(ex, "Erro na Auditoria XML");
                MessageBox.Show("Ocorreu um erro ao auditar os XMLs. Verifique o log.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
