/*
 * Cross-checks outgoing invoices between the SPED records and the NF-e XML data in the active
 * workbook and writes the differences to a report sheet. The sheets "NFe_Saidas", "Reg_C100",
 * "Reg_C190" and "Reg_0000" are read into row dictionaries first. The C100 outgoing documents then
 * drive the comparison: their C190 rows are found by parent id and their XML items by access key.
 * Both sides are summed into groups of CFOP plus rate, and the groups are paired so that every
 * group on either side produces one report row. Matched pairs carry the first tax difference
 * found, and unmatched groups are flagged as missing on the other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaSaidas
    {
        /// <summary>
        /// Runs the whole audit in one pass and reports every outcome through a message box, so the
        /// caller gets nothing back; any exception is logged and shown rather than rethrown.
        /// </summary>
        public static void ExecutarAuditoriaSaidas()
        {
            try
            {
                Logger.LogInfo("Iniciando auditoria: Saídas e Divergências (Cruzamento C190 x XML sem CST).");
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                // Without an active workbook there is nothing to read, so the method stops here
                // after warning the user.
                if (wb == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // An empty XML, C100 or C190 sheet ends the audit silently, with no message and no
                // report; "Reg_0000" is the only sheet allowed to be missing or empty.
                dynamic nfeData = LerDadosAba(wb, "NFe_Saidas");
                if (nfeData.Count == 0) return;

                dynamic regC100 = LerDadosAba(wb, "Reg_C100");
                if (regC100.Count == 0) return;

                dynamic regC190 = LerDadosAba(wb, "Reg_C190");
                if (regC190.Count == 0) return;

                dynamic reg0000 = LerDadosAba(wb, "Reg_0000");
                
                // Maps the value in a row's first column to the value in its tenth column, by
                // position in the row's key order. Rows with fewer than 10 columns or an empty
                // first value are skipped, and a repeated code keeps the last row's value.
                Dictionary<string, string> mapCods = new Dictionary<string, string>();
                if (reg0000 != null) {
                    foreach(var r in reg0000) {
                        if (r.Keys.Count >= 10) {
                            string cod = r[Enumerable.ElementAt(r.Keys, 0)];
                            string ncm = r[Enumerable.ElementAt(r.Keys, 9)];
                            if (!string.IsNullOrEmpty(cod)) mapCods[cod] = ncm;
                        }
                    }
                }

                // Holds one entry per C100 register id with the access key, document number and
                // looked-up NCM that are repeated on every report row of that document.
                Dictionary<string, (string ChNFe, string NumDoc, string Ncm)> spedC100Info = new Dictionary<string, (string, string, string)>();
                foreach (var r in regC100)
                {
                    // Only rows whose IND_OPER is exactly "1" pass; any other value, including an
                    // empty one, drops the row.
                    if (GetVal(r, new[] { "IND_OPER" }) != "1") continue; // Apenas Saída
                    
                    string idReg = GetVal(r, new[] { "IdReg", "ID_REG", "ID_Registro" });
                    string chNFe = GetVal(r, new[] { "CHV_NFE" });
                    string docNum = GetVal(r, new[] { "NUM_DOC" });
                    
                    // A document needs both a register id and an access key, because the id links
                    // it to C190 and the key links it to the XML; a repeated id overwrites the
                    // earlier document.
                    if (!string.IsNullOrEmpty(idReg) && !string.IsNullOrEmpty(chNFe)) {
                        // The NCM is looked up with this row's first-column value in the map built
                        // above, and is left empty when there is no entry.
                        string codItem = r.Keys.Count > 0 ? r[Enumerable.ElementAt(r.Keys, 0)] : "";
                        string ncm = mapCods.ContainsKey(codItem) ? mapCods[codItem] : "";
                        spedC100Info[idReg] = (chNFe, docNum, ncm);
                    }
                }

                // XML item rows are bucketed by access key so that each C100 document can fetch
                // all of its items at once; rows with no key are dropped.
                Dictionary<string, List<Dictionary<string, string>>> xmlAgrupado = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var r in nfeData)
                {
                    string chNFe = GetVal(r, new[] { "Chave NFe", "chNFe" });
                    if (string.IsNullOrEmpty(chNFe)) continue;
                    if (!xmlAgrupado.ContainsKey(chNFe)) xmlAgrupado[chNFe] = new List<Dictionary<string, string>>();
                    xmlAgrupado[chNFe].Add(r);
                }

                Dictionary<string, List<Dictionary<string, string>>> spedC190Agrupado = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var r in regC190)
                {
                    string idPai = GetVal(r, new[] { "IdPai", "ID_PAI" });
                    if (string.IsNullOrEmpty(idPai)) continue;
                    if (!spedC190Agrupado.ContainsKey(idPai)) spedC190Agrupado[idPai] = new List<Dictionary<string, string>>();
                    spedC190Agrupado[idPai].Add(r);
                }

                List<object[]> resultado = new List<object[]>();

                foreach (var kvp in spedC100Info)
                {
                    string idReg = kvp.Key;
                    string chNFe = kvp.Value.ChNFe;
                    string numDoc = kvp.Value.NumDoc;
                    string sedNcm = kvp.Value.Ncm;

                    // A missing side becomes an empty list rather than null, so the grouping loops
                    // below simply add nothing for it.
                    List<Dictionary<string, string>> spedItens = spedC190Agrupado.ContainsKey(idReg) ? spedC190Agrupado[idReg] : new List<Dictionary<string, string>>();
                    List<Dictionary<string, string>> xmlItens = xmlAgrupado.ContainsKey(chNFe) ? xmlAgrupado[chNFe] : new List<Dictionary<string, string>>();

                    // A document with neither C190 rows nor XML items produces no report row at
                    // all.
                    if (spedItens.Count == 0 && xmlItens.Count == 0) continue;

                    // The invoice status comes from the first XML item only, and is "-" when the
                    // document has no XML.
                    string xmlSituacaoNfe = (xmlItens.Count > 0) ? GetVal(xmlItens[0], new[] { "Situação NF", "Situação", "Situação da NFe" }) : "-";

                    // --- AGRUPA O XML POR CFOP + ALÍQUOTA ---
                    List<DataGroup> xmlGroups = new List<DataGroup>();
                    foreach (var i in xmlItens)
                    {
                        string cfop = GetVal(i, new[] { "Item. CFOP", "cfop" });
                        string aliq = GetVal(i, new[] { "ICMS. pICMS", "icmsPICMS" });

                        string vProd = GetVal(i, new[] { "Item. vProd", "vProd" });
                        string vFrete = GetVal(i, new[] { "Item. vFrete", "vFrete" });
                        string vSeg = GetVal(i, new[] { "Item. vSeg", "vSeg" });
                        string vOutro = GetVal(i, new[] { "Item. vOutro", "vOutro" });
                        string vDesc = GetVal(i, new[] { "Item. vDesc", "vDesc" });
                        
                        double vBC = ParseDoubleV(GetVal(i, new[] { "ICMS. vBC", "icmsVBC" }));
                        double vIcms = ParseDoubleV(GetVal(i, new[] { "ICMS. vICMS", "icmsVICMS" }));
                        double vBCST = ParseDoubleV(GetVal(i, new[] { "ICMS. vBCST", "icmsVBCST" }));
                        double vIcmsST = ParseDoubleV(GetVal(i, new[] { "ICMS. vICMSST", "icmsVICMSST" }));
                        double vIpi = ParseDoubleV(GetVal(i, new[] { "IPI. vIPI", "ipiVIPI" }));

                        // Rebuilds an operation value comparable to C190 VL_OPR, e.g. vProd 100 +
                        // frete 10 + ST 5 + IPI 2 − desc 3 = 114.
                        double nProd = ParseDoubleV(vProd) + ParseDoubleV(vFrete) + ParseDoubleV(vSeg) + ParseDoubleV(vOutro) + vIcmsST + vIpi - ParseDoubleV(vDesc);

                        // An empty rate is treated as "0", so these items fall into the zero-rate
                        // group for their CFOP.
                        if (string.IsNullOrEmpty(aliq)) aliq = "0";

                        // Rates within 0.01 count as equal, so 18 and 18.005 share one group; the
                        // first group created keeps its own rate.
                        var g = xmlGroups.FirstOrDefault(gr => gr.Cfop == cfop && Math.Abs(gr.Aliq - ParseDoubleV(aliq)) < 0.01);
                        if (g == null) { g = new DataGroup { Cfop = cfop, Aliq = ParseDoubleV(aliq) }; xmlGroups.Add(g); }

                        g.VlOpr += nProd;
                        g.VlBcIcms += vBC;
                        g.VlIcms += vIcms;
                        g.VlBcIcmsSt += vBCST;
                        g.VlIcmsSt += vIcmsST;
                        g.VlIpi += vIpi;
                    }

                    // --- AGRUPA O SPED POR CFOP + ALÍQUOTA ---
                    List<DataGroup> spedGroups = new List<DataGroup>();
                    foreach (var i in spedItens)
                    {
                        string cfopSped = GetVal(i, new[] { "CFOP" });
                        string ind = GetVal(i, new[] { "ALIQ_ICMS" });
                        // The rate is parsed once here and reused both for the group match and for
                        // the new group's rate.
                        double aliqSped = ParseDoubleV(ind);
                        
                        double vOpr = ParseDoubleV(GetVal(i, new[] { "VL_OPR" }));
                        double vBC = ParseDoubleV(GetVal(i, new[] { "VL_BC_ICMS" }));
                        double vIcms = ParseDoubleV(GetVal(i, new[] { "VL_ICMS" }));
                        double vBCST = ParseDoubleV(GetVal(i, new[] { "VL_BC_ICMS_ST" }));
                        double vIcmsST = ParseDoubleV(GetVal(i, new[] { "VL_ICMS_ST" }));
                        double vIpi = ParseDoubleV(GetVal(i, new[] { "VL_IPI" }));

                        var g = spedGroups.FirstOrDefault(gr => gr.Cfop == cfopSped && Math.Abs(gr.Aliq - aliqSped) < 0.01);
                        if (g == null) { g = new DataGroup { Cfop = cfopSped, Aliq = aliqSped }; spedGroups.Add(g); }

                        g.VlOpr += vOpr;
                        g.VlBcIcms += vBC;
                        g.VlIcms += vIcms;
                        g.VlBcIcmsSt += vBCST;
                        g.VlIcmsSt += vIcmsST;
                        g.VlIpi += vIpi;
                    }

                    // --- COMPARA SPED COM XML (MAPEAMENTO DO DE/PARA) ---
                    foreach (var gSped in spedGroups)
                    {
                        // Matches on CFOP and rate first; if no XML group has the same rate, it
                        // falls back to any XML group with the same CFOP, so a rate mismatch is
                        // still paired and shows both rates.
                        var gXml = xmlGroups.FirstOrDefault(g => g.Cfop == gSped.Cfop && Math.Abs(g.Aliq - gSped.Aliq) < 0.01);
                        if (gXml == null) gXml = xmlGroups.FirstOrDefault(g => g.Cfop == gSped.Cfop);

                        if (gXml != null)
                        {
                            string divergencia = "";
                            // Only the first difference above 0.1 is reported, checked in the
                            // order ICMS, ICMS ST, IPI, operation value, BC ICMS. ST base gaps are
                            // never named, and an empty text means everything agrees.
                            if (Math.Abs(gSped.VlIcms - gXml.VlIcms) > 0.1) divergencia = "Diferença ICMS";
                            else if (Math.Abs(gSped.VlIcmsSt - gXml.VlIcmsSt) > 0.1) divergencia = "Diferença ICMS ST";
                            else if (Math.Abs(gSped.VlIpi - gXml.VlIpi) > 0.1) divergencia = "Diferença IPI";
                            else if (Math.Abs(gSped.VlOpr - gXml.VlOpr) > 0.1) divergencia = "Diferença Vlr Operação";
                            else if (Math.Abs(gSped.VlBcIcms - gXml.VlBcIcms) > 0.1) divergencia = "Diferença BC ICMS";

                            // Row layout: key, number, status, NCM, then SPED/XML CFOP and rate,
                            // then SPED/XML pairs for operation value, BC ICMS, ICMS, BC ST, ICMS
                            // ST and IPI, then the presence flags for SPED and XML and the
                            // divergence text.
                            resultado.Add(new object[] {
                                chNFe, numDoc, xmlSituacaoNfe, sedNcm, gSped.Cfop, gXml.Cfop, gSped.Aliq, gXml.Aliq,
                                gSped.VlOpr, gXml.VlOpr,
                                gSped.VlBcIcms, gXml.VlBcIcms,
                                gSped.VlIcms, gXml.VlIcms,
                                gSped.VlBcIcmsSt, gXml.VlBcIcmsSt,
                                gSped.VlIcmsSt, gXml.VlIcmsSt,
                                gSped.VlIpi, gXml.VlIpi,
                                "SIM", "SIM", divergencia
                            });
                            
                            // Removing the matched XML group stops it from pairing with a second
                            // SPED group and leaves only unpaired groups for the loop below.
                            xmlGroups.Remove(gXml);
                        }
                        else
                        {
                            // The XML columns are filled with "-" and zeros so the row keeps the
                            // same 23-column layout as matched rows.
                            resultado.Add(new object[] {
                                chNFe, numDoc, xmlSituacaoNfe, sedNcm, gSped.Cfop, "-", gSped.Aliq, 0.0,
                                gSped.VlOpr, 0.0,
                                gSped.VlBcIcms, 0.0,
                                gSped.VlIcms, 0.0,
                                gSped.VlBcIcmsSt, 0.0,
                                gSped.VlIcmsSt, 0.0,
                                gSped.VlIpi, 0.0,
                                "SIM", "NÃO", "SPED sem correspondente no XML"
                            });
                        }
                    }

                    // --- O QUE SOBROU NO XML (NÃO ESTÁ NO SPED) ---
                    foreach (var gXmlRest in xmlGroups)
                    {
                        // Whatever XML groups are still in the list found no SPED group, so they
                        // are reported with zeroed SPED columns.
                        resultado.Add(new object[] {
                            chNFe, numDoc, xmlSituacaoNfe, sedNcm, "-", gXmlRest.Cfop, 0.0, gXmlRest.Aliq,
                            0.0, gXmlRest.VlOpr,
                            0.0, gXmlRest.VlBcIcms,
                            0.0, gXmlRest.VlIcms,
                            0.0, gXmlRest.VlBcIcmsSt,
                            0.0, gXmlRest.VlIcmsSt,
                            0.0, gXmlRest.VlIpi,
                            "NÃO", "SIM", "XML sem correspondente no SPED"
                        });
                    }
                }

                // With no rows to write, no report sheet is created and the user is only told that
                // nothing matched.
                if (resultado.Count == 0)
                {
                    MessageBox.Show("Nenhuma saída encontrada com correspondência válida.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                // The report is written to the workbook under "Auditoria_Saidas_C190" before the
                // success message, so the message only appears once the report has been written.
                GerarRelatorioAuditoria(wb, resultado, "Auditoria_Saidas_C190");
                MessageBox.Show("Cruzamento de Saídas concluído com sucesso.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Any failure in reading, comparing or writing lands here, so a partial report may
                // already exist when the error is shown.
                Logger.LogError(ex, "Erro ao executar auditoria de Saídas (Cruzamento XML).");
                MessageBox.Show("Ocorreu um erro ao realizar a auditoria. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
