/*
 * Audits the C170 item lines of the SPED Fiscal workbook open in Excel against a tax rule matrix
 * that the user picks from disk, and writes the results to a new workbook. Sheets Reg_0000,
 * Reg_0150, Reg_0200 and Reg_C100 are first loaded into dictionaries keyed by CNPJ, participant,
 * item and parent-document codes. Each C170 row then resolves its parent C100, its item data and
 * its participant data, and collects candidate rules by NCM, by product code and as wildcards. It
 * then either records the comparison with the first matching rule or records a deduplicated "no
 * rule" suggestion. Inbound lines whose rule asks for ST or anticipation also get a calculation
 * row. The three result lists feed the sheet generators in a fixed order, and they share one
 * insertion counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacao
    {
        public static void ExecutarAuditoria()
        {
            try
            {
                // The Excel application is reached through ExcelDna and late-bound with dynamic,
                // so member errors only surface at run time and end up in the outer catch.
                dynamic excel = ExcelDnaUtil.Application;
                dynamic wb = excel.ActiveWorkbook;
                
                // With no workbook open there is nothing to audit, so the run stops before the
                // file dialog is shown.
                if (wb == null)
                {
                    MessageBox.Show("Abra primeiro o SPED Fiscal (planilha atual) antes de rodar a auditoria.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 1. Solicitar Matriz de Tributação
                string pathMatriz = "";
                // The using block disposes the dialog whatever the outcome; only the chosen path
                // is kept.
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Arquivos Excel (*.xlsx;*.xls)|*.xlsx;*.xls";
                    ofd.Title = "Selecione a Planilha da Matriz de Tributação (De/Para)";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        pathMatriz = ofd.FileName;
                    }
                    else
                    {
                        // Cancelling ends the run before anything is logged or read.
                        return; // Usuário cancelou
                    }
                }

                Logger.LogInfo("Iniciando auditoria C170 contra Matriz.");

                // 2. Ler Matriz de Tributação
                List<RegraTributaria> regras = LerRegras(excel, pathMatriz);
                // An empty rule list makes every line a "no rule" case, so the run stops here
                // instead of producing only suggestions.
                if (regras.Count == 0)
                {
                    MessageBox.Show("Nenhuma regra válida encontrada na matriz selecionada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 3. Ler abas do SPED
                object[,] dt0000 = ObterDadosAba(wb, "Reg_0000");
                // Sheets 0000, 0150 and 0200 are optional and their maps just stay empty when
                // null; C100 and C170 are required and checked below.
                object[,] dt0150 = ObterDadosAba(wb, "Reg_0150");
                object[,] dt0200 = ObterDadosAba(wb, "Reg_0200");
                object[,] dtC100 = ObterDadosAba(wb, "Reg_C100");
                object[,] dtC170 = ObterDadosAba(wb, "Reg_C170");

                if (dtC100 == null || dtC170 == null)
                {
                    MessageBox.Show("Registros C100 e C170 não encontrados na planilha atual.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // 4. Construir dicionários de suporte
                var mapPlanilhaVsCnpj = new Dictionary<string, string>(); // Guarda qual CNPJ pertence a cada planilha
                if (dt0000 != null)
                {
                    // Loops start at row 2 and run to GetLength inclusive, which assumes 1-based
                    // arrays with row 1 as a header.
                    for (int i = 2; i <= dt0000.GetLength(0); i++)
                    {
                        string pl = dt0000[i, 1]?.ToString() ?? ""; 
                        string cnpj = "";
                        // Scans from column 4 and keeps the first trimmed cell of exactly 14
                        // digits; if none is found the key still maps to "", so later lookups get
                        // an empty value rather than a miss.
                        for (int j = 4; j <= dt0000.GetLength(1); j++)
                        {
                            string val = dt0000[i, j]?.ToString()?.Trim() ?? "";
                            if (val.Length == 14 && val.All(char.IsDigit))
                            {
                                cnpj = val; break;
                            }
                        }
                        // Keys come from column 1 and a later row with the same key overwrites an
                        // earlier one.
                        if(!string.IsNullOrEmpty(pl)) mapPlanilhaVsCnpj[pl] = cnpj;
                    }
                }

                // Mapear UFs
                var mapUfEntrada = new Dictionary<string, string>();
                var mapRaizReg = new Dictionary<string, string>();
                var mapIERef = new Dictionary<string, string>();

                if (dt0150 != null)
                {
                    for (int i = 2; i <= dt0150.GetLength(0); i++)
                    {
                        // Each column read is guarded by the sheet width, so a narrower sheet
                        // yields "" instead of an index error; with only 9 columns, for example,
                        // IE and municipality code both become "".
                        string codPart = dt0150.GetLength(1) < 5 ? "" : dt0150[i, 5]?.ToString()?.Trim() ?? "";
                        string ie = dt0150.GetLength(1) < 10 ? "" : dt0150[i, 10]?.ToString()?.Trim() ?? "";
                        string cnpj = dt0150.GetLength(1) < 8 ? "" : dt0150[i, 8]?.ToString()?.Trim() ?? "";
                        string cpf = dt0150.GetLength(1) < 9 ? "" : dt0150[i, 9]?.ToString()?.Trim() ?? "";
                        string codMun = dt0150.GetLength(1) < 11 ? "" : dt0150[i, 11]?.ToString()?.Trim() ?? "";
                        
                        // The UF comes from the municipality code, which is "" whenever column 11
                        // is absent.
                        string uf = ObterUfPorIbge(codMun);
                        // Prioridade para a coluna 8; sem ela, usa a coluna 9
                        string regVal = string.IsNullOrEmpty(cnpj) ? cpf : cnpj;
                        
                        // Rows without a participant code are dropped, and all three maps are
                        // written together, so they always hold the same keys.
                        if (!string.IsNullOrEmpty(codPart))
                        {
                            mapUfEntrada[codPart] = uf;
                            mapRaizReg[codPart] = regVal;
                            mapIERef[codPart] = ie;
                        }
                    }
                }

                var mapNCMRef = new Dictionary<string, string>();
                var mapCFOPRef = new Dictionary<string, string>();
                var mapCSTRef = new Dictionary<string, string>();

                if (dt0200 != null)
                {
                    for (int i = 2; i <= dt0200.GetLength(0); i++)
                    {
                        string cod = dt0200.GetLength(1) < 5 ? "" : dt0200[i, 5]?.ToString()?.Trim() ?? "";
                        string col = dt0200.GetLength(1) < 6 ? "" : dt0200[i, 6]?.ToString()?.Trim() ?? "";
                        string cst = dt0200.GetLength(1) < 7 ? "" : dt0200[i, 7]?.ToString()?.Trim() ?? "";
                        string cta = dt0200.GetLength(1) < 11 ? "" : dt0200[i, 11]?.ToString()?.Trim() ?? "";
                        
                        // The three item maps share keys in the same way, and column 11 is what
                        // later serves as the line's NCM.
                        if (!string.IsNullOrEmpty(cod))
                        {
                            mapNCMRef[cod] = cta;
                            mapCFOPRef[cod] = col;
                            mapCSTRef[cod] = cst;
                        }
                    }
                }

                // Mapeia o C100 pela coluna 2, que é referenciada pela coluna 3 do C170
                Dictionary<string, (string TipoOpNotaImport, string Cliente, string Num, string Chave)> mapC100 = new Dictionary<string, (string, string, string, string)>();
                for (int i = 2; i <= dtC100.GetLength(0); i++) {
                    string idRegistro = dtC100[i, 2]?.ToString()?.Trim() ?? "";
                    string emp = dtC100.GetLength(1) < 5 ? "" : dtC100[i, 5]?.ToString()?.Trim() ?? "";
                    string codPart = dtC100.GetLength(1) < 7 ? "" : dtC100[i, 7]?.ToString()?.Trim() ?? "";
                    string numDoc = dtC100.GetLength(1) < 11 ? "" : dtC100[i, 11]?.ToString()?.Trim() ?? "";
                    string chv = dtC100.GetLength(1) < 12 ? "" : dtC100[i, 12]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(idRegistro)) {
                        // Column 5 equal to "0" marks the document as ENTRADA; any other value,
                        // including a blank one, is treated as SAIDA.
                        mapC100[idRegistro] = (emp == "0" ? "ENTRADA" : "SAIDA", codPart, numDoc, chv);
                    }
                }

                var divC170 = new List<object[]>();
                var metSemRegraC170 = new List<object[]>();
                var vistosSemRegraC170 = new HashSet<string>();

                var calcList = new List<object[]>();

                int countSemCadastroPlanilha = 0;
                int countProcessados = 0;

                // Every rule lands in exactly one group: those with an NCM go here, those with
                // only a product code go to codLookup, and those with neither become wildcards
                // that apply to every line.
                var ncmLookup = regras.Where(r => !string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.NCM);
                var codLookup = regras.Where(r => !string.IsNullOrEmpty(r.CodigoProduto) && string.IsNullOrEmpty(r.NCM)).ToLookup(r => r.CodigoProduto);
                var curingaRegras = regras.Where(r => string.IsNullOrEmpty(r.NCM) && string.IsNullOrEmpty(r.CodigoProduto)).ToList();

                for (int i = 2; i <= dtC170.GetLength(0); i++)
                {
                    // Column 1 is later used as the key into the Reg_0000 CNPJ map.
                    string idSped = dtC170[i, 1]?.ToString()?.Trim() ?? "";
                    string key = dtC170[i, 2]?.ToString()?.Trim() ?? "";
                    string idPai = dtC170[i, 3]?.ToString()?.Trim() ?? "";

                    // Only rows where both key and parent id are blank count as empty; a row with
                    // a key but no matching parent is counted below instead.
                    if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(idPai)) 
                        continue; // Pula linha vazia

                    // Lines whose parent id has no C100 row are counted and skipped, so they never
                    // appear in any output.
                    if (!mapC100.ContainsKey(idPai)) {
                        countSemCadastroPlanilha++;
                        continue;
                    }

                    countProcessados++;

                    // Despite the name, mesRef holds the CNPJ found for this row's column 1 value,
                    // or "".
                    string mesRef = mapPlanilhaVsCnpj.ContainsKey(idSped) ? mapPlanilhaVsCnpj[idSped] : "";
                    // Pega info do C100 associado
                    var c100Data = mapC100[idPai];

                    string codItem = dtC170.GetLength(1) < 6 ? "" : dtC170[i, 6]?.ToString()?.Trim() ?? "";
                    string cstNota = dtC170.GetLength(1) < 13 ? "" : dtC170[i, 13]?.ToString()?.Trim() ?? "";
                    string cfopNota = dtC170.GetLength(1) < 14 ? "" : dtC170[i, 14]?.ToString()?.Trim() ?? "";
                    string aliqNfe = dtC170.GetLength(1) < 17 ? "" : dtC170[i, 17]?.ToString()?.Trim() ?? "";

                    // Busca dados do item (0200) e do participante (0150)
                    string ncmReg = mapNCMRef.ContainsKey(codItem) ? mapNCMRef[codItem] : "";
                    // When the item is missing from 0200, cfopRef falls back to the item code
                    // itself rather than to "".
                    string cfopRef = mapCFOPRef.ContainsKey(codItem) ? mapCFOPRef[codItem] : codItem;
                    string cstRef = mapCSTRef.ContainsKey(codItem) ? mapCSTRef[codItem] : "";
                    string complemento = "";
                    string raizRegClass = mapRaizReg.ContainsKey(c100Data.Cliente) ? mapRaizReg[c100Data.Cliente] : "";
                    string ieRef = mapIERef.ContainsKey(c100Data.Cliente) ? mapIERef[c100Data.Cliente] : "";
                    string ufCliente = mapUfEntrada.ContainsKey(c100Data.Cliente) ? mapUfEntrada[c100Data.Cliente] : "";

                    // Missing columns parse the literal "0", so short sheets give zero values.
                    double vItem = ParseDouble(dtC170.GetLength(1) >= 10 ? dtC170[i, 10]?.ToString() : "0");
                    double vBcIcms = ParseDouble(dtC170.GetLength(1) >= 16 ? dtC170[i, 16]?.ToString() : "0");
                    double vIcms = ParseDouble(dtC170.GetLength(1) >= 18 ? dtC170[i, 18]?.ToString() : "0");
                    // A positive ICMS base wins; a zero or negative base falls back to the item
                    // value, e.g. base 0 and item 500 gives 500.
                    double vBaseOp = vBcIcms > 0 ? vBcIcms : vItem;

                    // Tenta achar a regra compativel
                    List<RegraTributaria> regrasAtivas = new List<RegraTributaria>();
                    // Candidates are appended in a fixed order (NCM matches, then code matches,
                    // then wildcards), and that order carries into EncontrarRegras and the First()
                    // calls below.
                    if (!string.IsNullOrEmpty(ncmReg) && ncmLookup.Contains(ncmReg))
                        regrasAtivas.AddRange(ncmLookup[ncmReg]);
                    if (!string.IsNullOrEmpty(codItem) && codLookup.Contains(codItem))
                        regrasAtivas.AddRange(codLookup[codItem]);
                    regrasAtivas.AddRange(curingaRegras);

                    var regrasEncontradas = EncontrarRegras(regrasAtivas, ncmReg, codItem, raizRegClass, c100Data.TipoOpNotaImport, ufCliente, cfopNota);

                    if (regrasEncontradas.Count > 0)
                    {
                        // A rule with no CFOP accepts any CFOP; otherwise the line's CFOP has to
                        // match it exactly.
                        var regrasCfop = regrasEncontradas.Where(r => string.IsNullOrEmpty(r.CFOP) || r.CFOP == cfopNota).ToList();

                        if (regrasCfop.Count == 0)
                        {
                            // Rules matched on everything except CFOP: their distinct non-empty
                            // notes are joined with " / " for the divergence row.
                            string obs = string.Join(" / ", regrasEncontradas.Select(r => r.Observacao).Where(o => !string.IsNullOrEmpty(o)).Distinct());

                            divC170.Add(new object[] { mesRef, key, c100Data.Num, c100Data.Chave, c100Data.TipoOpNotaImport, ieRef, raizRegClass, ncmReg, codItem, cfopRef, cstRef, cfopNota, "", cstNota, "", aliqNfe, "", vIcms, "", "CFOP sem parâmetro", obs });
                            
                            // The key joins NCM, item, registration, operation type, CFOP and CST,
                            // so each combination yields only one suggestion row however many
                            // lines share it.
                            string avisoKey = $"{ncmReg}|{codItem}|{raizRegClass}|{c100Data.TipoOpNotaImport}|{cfopNota}|{cstNota}";
                            if (!vistosSemRegraC170.Contains(avisoKey)) {
                                vistosSemRegraC170.Add(avisoKey);
                                // The first found rule serves as the template for the suggested
                                // columns; the divergence row itself still has blanks for the
                                // expected values.
                                var regRef = regrasEncontradas.FirstOrDefault();
                                metSemRegraC170.Add(new object[] { ncmReg, complemento, codItem, cfopRef, cstRef, raizRegClass, c100Data.TipoOpNotaImport, "", cfopNota, regRef?.CFOP_Padrao ?? "", cstNota, aliqNfe, regRef?.Aliquota_MVA_ST ?? "", regRef?.Reducao_BC ?? "", regRef?.CST_IPI ?? "", regRef?.Aliquota_IPI ?? "", regRef != null ? "Sugestão baseada em NCM similar" : "", regRef?.Calcular_ST ?? "", regRef?.Calcular_Antecipacao ?? "", regRef?.Aliquota_Interna ?? "" });
                            }
                        }
                        else
                        {
                            // Only the first CFOP-compatible rule is compared, so the candidate
                            // order decides which rule wins.
                            RegraTributaria r = regrasCfop.First();
                            string obs = "";
                            
                            double aliqEsp = ParseDouble(r.Aliquota_ICMS);
                            // Expected ICMS is base times rate, e.g. 1000 at 18 gives 180.
                            double vlIcmsOp = vBaseOp * (aliqEsp / 100.0);
                            
                            // Com 3 dígitos, o CST é comparado sem o primeiro dígito
                            string aux_orig = cstNota.Length == 3 ? cstNota.Substring(1) : cstNota;
                            // A 3-digit CST is compared without its first digit, so "100" from the
                            // note and "00" from the rule count as equal.
                            string aux_reg = (r.CST_ICMS ?? "").Length == 3 ? r.CST_ICMS.Substring(1) : (r.CST_ICMS ?? "");
                            
                            // Each check runs only when the rule fills that field, and each
                            // failure appends one "; "-terminated text, so several mismatches pile
                            // up in one cell.
                            if (!string.IsNullOrEmpty(r.CFOP_Padrao) && cfopNota != r.CFOP_Padrao) obs += $"CFOP ({cfopNota} vs Esperado: {r.CFOP_Padrao}); ";
                            if (!string.IsNullOrEmpty(r.CST_ICMS) && aux_orig != aux_reg) obs += $"CST ({cstNota} vs Esperado: {r.CST_ICMS}); ";
                            // The rate check compares parsed numbers, not the raw text.
                            if (!string.IsNullOrEmpty(r.Aliquota_ICMS) && ParseDouble(aliqNfe) != ParseDouble(r.Aliquota_ICMS)) obs += $"Alíq ICMS ({ParseDouble(aliqNfe)}% vs Esperada: {ParseDouble(r.Aliquota_ICMS)}%); ";
                            
                            // Matched lines are added whether they diverge or not; only the status
                            // column changes between the diverging text and "OK".
                            if (obs.Length > 0)
                            {
                                divC170.Add(new object[] { mesRef, key, c100Data.Num, c100Data.Chave, c100Data.TipoOpNotaImport, ieRef, raizRegClass, ncmReg, codItem, cfopRef, cstRef, cfopNota, !string.IsNullOrEmpty(r.CFOP_Padrao) ? r.CFOP_Padrao : r.CFOP, cstNota, r.CST_ICMS, aliqNfe, r.Aliquota_ICMS, vIcms, vlIcmsOp, obs, r.Observacao });
                            }
                            else
                            {
                                divC170.Add(new object[] { mesRef, key, c100Data.Num, c100Data.Chave, c100Data.TipoOpNotaImport, ieRef, raizRegClass, ncmReg, codItem, cfopRef, cstRef, cfopNota, !string.IsNullOrEmpty(r.CFOP_Padrao) ? r.CFOP_Padrao : r.CFOP, cstNota, r.CST_ICMS, aliqNfe, r.Aliquota_ICMS, vIcms, vlIcmsOp, "OK", r.Observacao });
                            }
                        }

                        // MEMÓRIA C - Cálculos de ST e Antecipação
                        if (c100Data.TipoOpNotaImport == "ENTRADA") 
                        {
                            // When no rule matched the CFOP, the first found rule is still used,
                            // so a line flagged "CFOP sem parâmetro" can still get an ST
                            // calculation.
                            RegraTributaria regraUsada = regrasCfop.Count > 0 ? regrasCfop.First() : regrasEncontradas.First();
                            // The flags are matched against "SIM" ignoring case; any other value
                            // turns the calculation off.
                            bool sim_ST = regraUsada.Calcular_ST.Equals("SIM", StringComparison.OrdinalIgnoreCase);
                            bool sim_Antecipa = regraUsada.Calcular_Antecipacao.Equals("SIM", StringComparison.OrdinalIgnoreCase);

                            if (sim_ST || sim_Antecipa)
                            {
                                // Product value, discount, freight, IPI and note value come from
                                // columns 10, 11, 27, 18 and 16, and missing columns count as
                                // zero.
                                double vProd = ParseDouble(dtC170.GetLength(1) >= 10 ? dtC170[i, 10]?.ToString() : "0");
                                double vDesc = ParseDouble(dtC170.GetLength(1) >= 11 ? dtC170[i, 11]?.ToString() : "0");
                                double vFrete = ParseDouble(dtC170.GetLength(1) >= 27 ? dtC170[i, 27]?.ToString() : "0");
                                double vIpi = ParseDouble(dtC170.GetLength(1) >= 18 ? dtC170[i, 18]?.ToString() : "0");
                                double vNota = ParseDouble(dtC170.GetLength(1) >= 16 ? dtC170[i, 16]?.ToString() : "0");

                                double baseSt = vNota;
                                // A note value of zero or less is rebuilt from its parts, e.g.
                                // product 1000 plus freight 50 minus discount 20 gives 1030.
                                if (baseSt <= 0) baseSt = (vProd + vFrete - vDesc);

                                double aliqMvaSt = ParseDouble(regraUsada.Aliquota_MVA_ST);
                                double aliqInt = ParseDouble(regraUsada.Aliquota_Interna);
                                double redBc = ParseDouble(regraUsada.Reducao_BC);
                                
                                // MVA raises the base, and any reduction then cuts it, e.g. 1000
                                // with 40 MVA gives 1400, and a 10 reduction brings it to 1260.
                                double valCalcBase = baseSt * (1.0 + (aliqMvaSt / 100.0));
                                if (redBc > 0) valCalcBase = valCalcBase * (1.0 - (redBc / 100.0));

                                double vlSt = 0;
                                double vlAntec = 0;

                                if (sim_ST)
                                {
                                    // At an internal rate of 18, a base of 1260 gives 226.8 minus
                                    // IPI, and any negative result is clamped to zero.
                                    vlSt = (valCalcBase * (aliqInt / 100.0)) - vIpi;
                                    if (vlSt < 0) vlSt = 0;
                                }
                                if (sim_Antecipa)
                                {
                                    // Se calculou ST, usa a mesma base ST p/ antecipacao a nao ser q nao tenha MVA.
                                    vlAntec = ((aliqMvaSt > 0 ? valCalcBase : baseSt) * (aliqInt / 100.0)) - vIpi;
                                    // Same zero floor as ST; with MVA zero the unadjusted baseSt
                                    // is used, so no base reduction applies.
                                    if (vlAntec < 0) vlAntec = 0;
                                }
                                
                                // Column order has to match what GerarAbaCalculoST expects; the
                                // literal 0 fills the fourteenth position.
                                calcList.Add(new object[] {
                                    mesRef, raizRegClass, ieRef, c100Data.Num, c100Data.Chave,
                                    ufCliente, codItem, cfopRef, ncmReg, cfopNota, cstNota,
                                    vProd, vFrete, 0, vDesc, vNota, ParseDouble(aliqNfe), vIpi,
                                    aliqMvaSt, aliqInt, redBc,
                                    valCalcBase, vlSt, vlAntec
                                });
                            }
                        }
                    }
                    else
                    {
                        // Shares its set with the CFOP case, so a combination already reported
                        // there is not repeated here.
                        string avisoKey2 = $"{ncmReg}|{codItem}|{raizRegClass}|{c100Data.TipoOpNotaImport}|{cfopNota}|{cstNota}";
                        if (!vistosSemRegraC170.Contains(avisoKey2))
                        {
                             vistosSemRegraC170.Add(avisoKey2);
                             // The suggestion draws on the full rule list, matching NCM and CFOP
                             // exactly, and leaves its columns blank when nothing matches.
                             var regRef = regras.FirstOrDefault(r => r.NCM == ncmReg && r.CFOP == cfopNota);
                             metSemRegraC170.Add(new object[] { ncmReg, complemento, codItem, cfopRef, cstRef, raizRegClass, c100Data.TipoOpNotaImport, "", cfopNota, regRef?.CFOP_Padrao ?? "", cstNota, aliqNfe, regRef?.Aliquota_MVA_ST ?? "", regRef?.Reducao_BC ?? "", regRef?.CST_IPI ?? "", regRef?.Aliquota_IPI ?? "", regRef != null ? "Sugestão baseada em NCM/CFOP similar" : "", regRef?.Calcular_ST ?? "", regRef?.Calcular_Antecipacao ?? "", regRef?.Aliquota_Interna ?? "" });
                        }
                    }
                }

                // Every line with a found rule adds to divC170, so a calculation row never exists
                // without one; if both lists are empty, calcList is empty too.
                if (divC170.Count == 0 && metSemRegraC170.Count == 0)
                {
                    MessageBox.Show("Auditoria concluída! Nenhuma divergência e nenhum item sem cadastro.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The output workbook is created only when there is something to report.
                dynamic newWb = excel.Workbooks.Add(); 
                // The counter is passed by ref, so each generator starts from the value the
                // previous one left, in the order divergences, new variations, calculations.
                int insCount = 1;

                if (divC170.Count > 0) GerarAbaAuditoriaC170(newWb, divC170, ref insCount);
                if (metSemRegraC170.Count > 0) GerarAbaNovasVariacoes(newWb, metSemRegraC170, ref insCount);
                if (calcList.Count > 0) GerarAbaCalculoST(newWb, calcList, ref insCount);

                // A failure to activate the first sheet is ignored, since the results are already
                // written.
                try { newWb.Sheets[1].Activate(); }
                catch { }

                // The divergence count includes the lines marked "OK", because every matched line
                // adds a row.
                MessageBox.Show($"Auditoria concluída!\n\nDivergências encontradas: {divC170.Count}\nNovas Variações (Sem Regra): {metSemRegraC170.Count}\nCálculos Realizados (ST/Antecip): {calcList.Count}", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends the run here, is logged, and its message
                // is shown; a workbook already created stays open.
                Logger.LogError(ex, "Erro no ExecutarAuditoria.");
                MessageBox.Show("Erro ao auditar tributação: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
