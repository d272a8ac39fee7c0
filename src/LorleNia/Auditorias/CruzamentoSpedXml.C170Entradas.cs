/*
 * Cross-checks the SPED entry item records (C170, under C100 rows with IND_OPER "0") against NF-e
 * item rows read from sheets of the active Excel workbook, and writes one comparison row per item
 * to a new workbook. The sheets are first turned into lookup dictionaries: products, participants,
 * Reg_0000 documents, C100 headers, XML items grouped by access key and C170 items grouped by
 * parent id. For each C100, every C170 item is matched to one XML item through a cascade of
 * criteria, or to a group of XML items whose values add up to it. Leftover XML items are then
 * grouped onto unlinked SPED rows, added to a similar existing row, or emitted as XML-only rows.
 * Two final passes over the shared result list mark unlinked SPED rows and recompute the status of
 * linked ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        /// <summary>
        /// Entry point with no parameters; all input comes from the Excel application's active
        /// workbook and all output goes to a newly added workbook, with message boxes reporting
        /// missing data, no results, success or failure.
        /// </summary>
        public static void ExecutarAuditoriaC170Entradas()
        {
            // Any exception from reading, matching or writing is logged and shown in an error box
            // instead of propagating to Excel.
            try
            {
                Logger.LogInfo("Iniciando auditoria C170 Entradas x XML (Bidirecional).");
                // The Excel object model is reached late-bound through dynamic, so member names on
                // excelApp and wb are resolved only at run time.
                dynamic excelApp = ExcelDnaUtil.Application;
                dynamic wb = excelApp.ActiveWorkbook;
                if (wb == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                var linesNFe = LerDadosAba(wb, "NFe_Entradas");
                var linesC100 = LerDadosAba(wb, "Reg_C100");
                var linesC170 = LerDadosAba(wb, "Reg_C170");
                var line0200 = LerDadosAba(wb, "Reg_0200");
                var line0150 = LerDadosAba(wb, "Reg_0150");
                var line0000 = LerDadosAba(wb, "Reg_0000");

                // Reg_0200, Reg_0150 and Reg_0000 are optional: when empty, product, participant
                // and destination fields just stay blank, but the run stops if the XML, C100 or
                // C170 sheets are empty.
                if (linesNFe.Count == 0 || linesC170.Count == 0 || linesC100.Count == 0) { MessageBox.Show("Faltam dados essenciais (ImpNFe, C100 ou C170).", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Maps the value in the first column of each Reg_0000 row to the value in its
                // tenth column; rows with fewer than ten columns are skipped, and a later row with
                // the same key overwrites an earlier one.
                Dictionary<string, string> dict0000 = new Dictionary<string, string>();
                if (line0000 != null)
                {
                    foreach (var zRow in line0000)
                    {
                        if (zRow.Keys.Count >= 10)
                        {
                            string chave0000 = zRow[Enumerable.ElementAt(zRow.Keys, 0)];
                            string cnpj0000 = zRow[Enumerable.ElementAt(zRow.Keys, 9)];
                            if (!string.IsNullOrEmpty(chave0000)) dict0000[chave0000] = cnpj0000;
                        }
                    }
                }

                // Product master keyed by COD_ITEM; a repeated code keeps the last row's
                // description, barcode, NCM and CEST.
                Dictionary<string, (string Desc, string EAN, string NCM, string CEST)> dict0200 = new Dictionary<string, (string, string, string, string)>();
                foreach (var lRow in line0200)
                {
                    string cod = GetVal(lRow, "COD_ITEM"), desc = GetVal(lRow, "DESCR_ITEM"), cean = GetVal(lRow, "COD_BARRA"), cncm = GetVal(lRow, "COD_NCM"), ccest = GetVal(lRow, "CEST");
                    if (!string.IsNullOrEmpty(cod)) dict0200[cod] = (desc, cean, cncm, ccest);
                }

                // Participant document keyed by COD_PART, taking CNPJ when present and falling
                // back to CPF otherwise.
                Dictionary<string, string> dict0150 = new Dictionary<string, string>();
                foreach (var lRow in line0150)
                {
                    string id = GetVal(lRow, "COD_PART"), cnpj = GetVal(lRow, "CNPJ"), cpf = GetVal(lRow, "CPF");
                    if (!string.IsNullOrEmpty(id)) dict0150[id] = string.IsNullOrEmpty(cnpj) ? cpf : cnpj;
                }

                // C100 headers keyed by their register id, which is the same value C170 rows carry
                // as their parent id, so the two sheets can be joined at the item loop.
                Dictionary<string, (string Chave, string Num, string Participante, string EanDest)> dictC100 = new Dictionary<string, (string, string, string, string)>();
                foreach (var cRow in linesC100)
                {
                    string ind = GetVal(cRow, "IND_OPER");
                    // Only C100 rows with IND_OPER "0" (entries in the SPED layout) are kept; all
                    // others never reach the comparison.
                    if (ind == "0")
                    {
                        // Several header spellings are passed so the id is found whichever of
                        // these column names the sheet uses.
                        string idReg = GetVal(cRow, "IdReg", "ID_REG", "ID_Registro");
                        string chave = GetVal(cRow, "CHV_NFE");
                        string num = GetVal(cRow, "NUM_DOC");
                        string uf = GetVal(cRow, "COD_PART");
                        string ean = dict0150.ContainsKey(uf) ? dict0150[uf] : "";

                        // A C100 without register id or access key cannot be joined to C170 items
                        // or to XML items, so it is dropped.
                        if (!string.IsNullOrEmpty(idReg) && !string.IsNullOrEmpty(chave))
                        {
                            // The C100 row's first column is used as the key into the Reg_0000
                            // dictionary, giving the document stored as EanDest and later compared
                            // with each XML item's "Dest. CNPJ/CPF".
                            string chave0000 = cRow.Keys.Count > 0 ? cRow[Enumerable.ElementAt(cRow.Keys, 0)] : "";
                            string cnpjDest = dict0000.ContainsKey(chave0000) ? dict0000[chave0000] : "";
                            dictC100[idReg] = (chave, num, ean, cnpjDest);
                        }
                    }
                }

                // Each XML sheet row is one item, so rows are grouped by access key into a list
                // per note; rows without a key are ignored.
                Dictionary<string, List<Dictionary<string, string>>> dictXmlItems = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var nfeRow in linesNFe)
                {
                    string chv = GetVal(nfeRow, "Chave NFe", "chNFe");
                    if (!string.IsNullOrEmpty(chv))
                    {
                        if (!dictXmlItems.ContainsKey(chv)) dictXmlItems[chv] = new List<Dictionary<string, string>>();
                        dictXmlItems[chv].Add(nfeRow);
                    }
                }

                // C170 rows are grouped by parent id in sheet order; rows with no parent id are
                // ignored.
                Dictionary<string, List<Dictionary<string, string>>> dictC170Items = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var c170Row in linesC170)
                {
                    string pai = GetVal(c170Row, "IdPai", "ID_PAI");
                    if (!string.IsNullOrEmpty(pai))
                    {
                        if (!dictC170Items.ContainsKey(pai)) dictC170Items[pai] = new List<Dictionary<string, string>>();
                        dictC170Items[pai].Add(c170Row);
                    }
                }

                var resultados = new List<object[]>();

                // Notes are handled one at a time, and every row added to resultados for a note
                // carries its access key in column 0, which the later passes use to stay within
                // the same note.
                foreach (var c170Pai in dictC100)
                {
                    string idC100 = c170Pai.Key;
                    var c100Data = c170Pai.Value;
                    string chaveXml = c100Data.Chave;
                    string eanXmlDest = c100Data.EanDest;

                    // A C100 without C170 items produces no rows at all, even when its XML items
                    // exist.
                    List<Dictionary<string, string>> itensSped = dictC170Items.ContainsKey(idC100) ? dictC170Items[idC100] : new List<Dictionary<string, string>>();
                    if (itensSped.Count == 0) continue;

                    // This is the list object held in dictXmlItems, not a copy, so the removals
                    // below shrink it for the remaining SPED items of this note and for any other
                    // C100 that shares the same access key.
                    List<Dictionary<string, string>> itensXml = dictXmlItems.ContainsKey(chaveXml) ? dictXmlItems[chaveXml] : new List<Dictionary<string, string>>();

                    foreach (var rowSped in itensSped)
                    {
                        string seqSped = GetVal(rowSped, "NUM_ITEM");
                        string isSped = GetVal(rowSped, "COD_ITEM");
                        string qtdSped = GetVal(rowSped, "QTD");
                        string vlrItemSped = GetVal(rowSped, "VL_ITEM");
                        double vlrSped = ParseDoubleV(vlrItemSped);
                        string cfopSped = GetVal(rowSped, "CFOP");
                        string cstIcmsSped = GetVal(rowSped, "CST_ICMS");
                        string aliqIcmsSped = GetVal(rowSped, "ALIQ_ICMS");
                        string vlrIcmsSped = GetVal(rowSped, "VL_ICMS");
                        string vlrIcmsStSped = GetVal(rowSped, "VL_ICMS_ST");
                        string cstIpiSped = GetVal(rowSped, "CST_IPI");
                        string aliqIpiSped = GetVal(rowSped, "ALIQ_IPI");
                        string vlrIpiSped = GetVal(rowSped, "VL_IPI");

                        string descSped = "", eanSped = "", ncmSped = "", cestSped = "";
                        if (dict0200.ContainsKey(isSped))
                        {
                            var prod = dict0200[isSped];
                            descSped = prod.Desc;
                            eanSped = prod.EAN;
                            ncmSped = prod.NCM;
                            cestSped = prod.CEST;
                        }

                        Dictionary<string, string> itemXML = null;
                        // The generic-product flag relaxes the later status checks: EAN, NCM and
                        // CEST mismatches are not reported for such items.
                        bool ehGenericoSped = IsProdutoGenerico(isSped, descSped);

                        // Tenta match primeiro por EAN e já casando aproximadamente o valor — ideal para duplicados
                        itemXML = itensXml.Find(x => !string.IsNullOrEmpty(eanSped) && eanSped != "SEM GTIN" && GetVal(x, "Item. EAN", "cEAN") == eanSped && MatchValor(x, vlrSped));

                        // Each fallback is tried only when every earlier one found nothing, going
                        // from EAN plus value, through combinations of item number, NCM, value,
                        // quantity and a description similarity of at least 0.30, down to item
                        // number plus description; Find returns the first XML item satisfying the
                        // predicate.
                        if (itemXML == null)
                        {
                            // All three EAN-based steps require a SPED barcode that is neither
                            // empty nor "SEM GTIN", so items without a barcode fall straight
                            // through to the NCM and description steps.
                            itemXML = itensXml.Find(x => !string.IsNullOrEmpty(eanSped) && eanSped != "SEM GTIN" && GetVal(x, "Item. EAN", "cEAN") == eanSped && GetVal(x, "Item. Sequencial", "nItem") == seqSped);
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => !string.IsNullOrEmpty(eanSped) && eanSped != "SEM GTIN" && GetVal(x, "Item. EAN", "cEAN") == eanSped);
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. Sequencial", "nItem") == seqSped && GetVal(x, "Item. NCM", "ncm") == ncmSped && MatchValor(x, vlrSped) && SimilaridadeDesc(descSped, GetVal(x, "Item. Descrição", "xProd")) >= 0.30);
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. NCM", "ncm") == ncmSped && MatchValor(x, vlrSped) && SimilaridadeDesc(descSped, GetVal(x, "Item. Descrição", "xProd")) >= 0.30);
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. Sequencial", "nItem") == seqSped && GetVal(x, "Item. NCM", "ncm") == ncmSped && SimilaridadeDesc(descSped, GetVal(x, "Item. Descrição", "xProd")) >= 0.30);
                        }
                        if (itemXML == null)
                        {
                            double qtdSpedV = ParseDoubleV(qtdSped);
                            // Quantities are compared as parsed doubles with exact equality, so 10
                            // matches 10.0 but 9.9999 does not match 10.
                            itemXML = itensXml.Find(x => ParseDoubleV(GetVal(x, "Item. qCom", "qCom")) == qtdSpedV && MatchValor(x, vlrSped) && SimilaridadeDesc(descSped, GetVal(x, "Item. Descrição", "xProd")) >= 0.30);
                        }
                        if (itemXML == null)
                        {
                            double qtdSpedV = ParseDoubleV(qtdSped);
                            itemXML = itensXml.Find(x => GetVal(x, "Item. NCM", "ncm") == ncmSped && ParseDoubleV(GetVal(x, "Item. qCom", "qCom")) == qtdSpedV && MatchValor(x, vlrSped));
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. Sequencial", "nItem") == seqSped && GetVal(x, "Item. NCM", "ncm") == ncmSped);
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. NCM", "ncm") == ncmSped && MatchValor(x, vlrSped));
                        }
                        if (itemXML == null)
                        {
                            itemXML = itensXml.Find(x => GetVal(x, "Item. Sequencial", "nItem") == seqSped && SimilaridadeDesc(descSped, GetVal(x, "Item. Descrição", "xProd")) >= 0.30);
                        }

                        // When set, rawGroup holds several XML items consolidated into this single
                        // SPED item; itemXML and rawGroup are never both set, because the group
                        // search only runs when itemXML is still null.
                        List<Dictionary<string, string>> rawGroup = null;
                        // Se ainda não achou e possui NCM ou código genérico
                        if (itemXML == null && (!string.IsNullOrEmpty(ncmSped) || ehGenericoSped))
                        {
                            // With an NCM the candidates are the remaining XML items of the same
                            // NCM; a generic item without NCM considers every remaining XML item
                            // of the note.
                            var candidatos = !string.IsNullOrEmpty(ncmSped) ? itensXml.Where(x => GetVal(x, "Item. NCM", "ncm") == ncmSped).ToList() : itensXml.ToList();

                            if (candidatos.Count >= 2)
                            {
                                // Tenta consolidar a combinação que bate o vProd cheio: soma(itens XML) ≈ vProd do SPED
                                double sumAll = candidatos.Sum(c => ParseDoubleV(GetVal(c, "Item. vProd", "vProd")));
                                // A difference under 0.11 counts as equal; for example XML values
                                // 60.00 and 39.95 sum to 99.95, which is 0.05 from a SPED value of
                                // 100.00 and consolidates both items.
                                if (Math.Abs(sumAll - vlrSped) < 0.11)
                                {
                                    rawGroup = candidatos.ToList();
                                }
                                else if (candidatos.Count <= 10)
                                {
                                    // Sizes run from 2 to Count-1 because the full set was tested
                                    // just above, and the 10-candidate limit caps the work: ten
                                    // candidates give 1012 subsets; the first subset found,
                                    // smallest sizes first, wins.
                                    for (int r = 2; r <= candidatos.Count - 1; r++)
                                    {
                                        var idxs = Combinacoes(Enumerable.Range(0, candidatos.Count).ToArray(), r);
                                        foreach (var combo in idxs)
                                        {
                                            double sum = combo.Sum(i => ParseDoubleV(GetVal(candidatos[i], "Item. vProd", "vProd")));
                                            if (Math.Abs(sum - vlrSped) < 0.11)
                                            {
                                                rawGroup = combo.Select(i => candidatos[i]).ToList();
                                                break;
                                            }
                                        }
                                        if (rawGroup != null) break;
                                    }
                                }
                            }
                        }

                        // Last resorts: any remaining XML item whose value matches, then, for a
                        // note with exactly one SPED item and one remaining XML item, that item
                        // regardless of other fields.
                        if (itemXML == null && rawGroup == null)
                        {
                            itemXML = itensXml.Find(x => MatchValor(x, vlrSped));
                        }

                        if (itemXML == null && rawGroup == null && itensXml.Count == 1 && itensSped.Count == 1)
                        {
                            itemXML = itensXml[0];
                        }

                        // Consumed XML items are removed so no later SPED item can match them
                        // again and only unmatched items remain for the leftover handling after
                        // this loop.
                        if (itemXML != null) itensXml.Remove(itemXML);
                        else if (rawGroup != null) foreach (var x in rawGroup) itensXml.Remove(x);

                        // Every XML-side field starts empty so an unmatched SPED item still yields
                        // a full row with blank XML columns.
                        string xliSped = "", xSeqXml = "", xDescXml = "", xEanXml = "", xNcmXml = "", xCestXml = "", xQtdXml = "", xVprodXml = "", xCfopXml = "", xCstIcmsXml = "", xAliqIcmsXml = "", xVlrIcmsXml = "", xVlrIcmsStXml = "", xCstIpiXml = "", xAliqIpiXml = "", xVlrIpiXml = "", xDestEan = "";

                        if (itemXML != null)
                        {
                            xSeqXml = GetVal(itemXML, "Item. Sequencial", "nItem");
                            xliSped = GetVal(itemXML, "Item. Código", "cProd");
                            xDescXml = GetVal(itemXML, "Item. Descrição", "xProd");
                            xEanXml = GetVal(itemXML, "Item. EAN", "cEAN");
                            xNcmXml = GetVal(itemXML, "Item. NCM", "ncm");
                            xCestXml = GetVal(itemXML, "Item. CEST", "cest");
                            xQtdXml = GetVal(itemXML, "Item. qCom", "qCom");
                            // The XML value is taken net of additions and discount: vProd + vFrete
                            // + vSeg + vOutro - vDesc, e.g. 100 + 5 + 0 + 2 - 7 gives "100.00".
                            double vp = ParseDoubleV(GetVal(itemXML, "Item. vProd", "vProd")) + ParseDoubleV(GetVal(itemXML, "Item. vFrete", "vFrete")) + ParseDoubleV(GetVal(itemXML, "Item. vSeg", "vSeg")) + ParseDoubleV(GetVal(itemXML, "Item. vOutro", "vOutro")) - ParseDoubleV(GetVal(itemXML, "Item. vDesc", "vDesc"));
                            xVprodXml = vp.ToString("F2");
                            xCfopXml = GetVal(itemXML, "Item. CFOP", "cfop");
                            xCstIcmsXml = GetVal(itemXML, "ICMS. CST/CSOSN", "icmsCstCsosn");
                            xAliqIcmsXml = GetVal(itemXML, "ICMS. pICMS", "icmsPICMS");
                            xVlrIcmsXml = GetVal(itemXML, "ICMS. vICMS", "icmsVICMS");
                            xVlrIcmsStXml = GetVal(itemXML, "ICMS. vICMSST", "icmsVICMSST");
                            xCstIpiXml = GetVal(itemXML, "IPI. CST", "ipiCST");
                            xAliqIpiXml = GetVal(itemXML, "IPI. pIPI", "ipiPIPI");
                            xVlrIpiXml = GetVal(itemXML, "IPI. vIPI", "ipiVIPI");
                            xDestEan = GetVal(itemXML, "Dest. CNPJ/CPF");
                        }
                        else if (rawGroup != null)
                        {
                            // For a consolidated group, codes, descriptions, classifications,
                            // CFOP, CSTs and rates come from the first item only, while
                            // quantities, net values and tax amounts are summed over the group.
                            var firstOne = rawGroup[0];
                            // Item numbers of the group are joined, e.g. "2, 5, 7", so the row
                            // shows which XML items were consolidated.
                            xSeqXml = string.Join(", ", rawGroup.Select(x => GetVal(x, "Item. Sequencial", "nItem")));
                            xliSped = GetVal(firstOne, "Item. Código", "cProd");
                            xDescXml = GetVal(firstOne, "Item. Descrição", "xProd");
                            xEanXml = GetVal(firstOne, "Item. EAN", "cEAN");
                            xNcmXml = GetVal(firstOne, "Item. NCM", "ncm");
                            xCestXml = GetVal(firstOne, "Item. CEST", "cest");
                            double vQtdS = rawGroup.Sum(x => ParseDoubleV(GetVal(x, "Item. qCom", "qCom")));
                            xQtdXml = vQtdS.ToString("F4");
                            double vpS = rawGroup.Sum(x => ParseDoubleV(GetVal(x, "Item. vProd", "vProd")) + ParseDoubleV(GetVal(x, "Item. vFrete", "vFrete")) + ParseDoubleV(GetVal(x, "Item. vSeg", "vSeg")) + ParseDoubleV(GetVal(x, "Item. vOutro", "vOutro")) - ParseDoubleV(GetVal(x, "Item. vDesc", "vDesc")));
                            xVprodXml = vpS.ToString("F2");
                            xCfopXml = GetVal(firstOne, "Item. CFOP", "cfop");
                            xCstIcmsXml = GetVal(firstOne, "ICMS. CST/CSOSN", "icmsCstCsosn");
                            xAliqIcmsXml = GetVal(firstOne, "ICMS. pICMS", "icmsPICMS");
                            double vIcms = rawGroup.Sum(x => ParseDoubleV(GetVal(x, "ICMS. vICMS", "icmsVICMS")));
                            xVlrIcmsXml = vIcms.ToString("F2");
                            double vIcmsSt = rawGroup.Sum(x => ParseDoubleV(GetVal(x, "ICMS. vICMSST", "icmsVICMSST")));
                            xVlrIcmsStXml = vIcmsSt.ToString("F2");
                            xCstIpiXml = GetVal(firstOne, "IPI. CST", "ipiCST");
                            xAliqIpiXml = GetVal(firstOne, "IPI. pIPI", "ipiPIPI");
                            double vIpi = rawGroup.Sum(x => ParseDoubleV(GetVal(x, "IPI. vIPI", "ipiVIPI")));
                            xVlrIpiXml = vIpi.ToString("F2");
                            xDestEan = GetVal(firstOne, "Dest. CNPJ/CPF");
                        }

                        bool foundXml = (itemXML != null || rawGroup != null);
                        string status = "";
                        if (foundXml)
                        {
                            if (rawGroup != null)
                            {
                                // A consolidated match reports only a destination mismatch or the
                                // group size, e.g. "Consolidado 3:1 XML"; the tax checks are left
                                // to the post-processing pass at the end.
                                status = (!string.IsNullOrEmpty(eanXmlDest) && xDestEan != eanXmlDest) ? "CNPJ Destinatário" : $"Consolidado {rawGroup.Count}:1 XML";
                            }
                            else
                            {
                                // ICMS values are rounded to two decimals before the comparisons
                                // so that floating-point residue does not produce a difference.
                                double vIcms = Math.Round(ParseDoubleV(vlrIcmsSped), 2);
                                double vIcmsXml = Math.Round(ParseDoubleV(xVlrIcmsXml), 2);

                                // The checks are ordered and only the first that holds sets the
                                // status: destination document, EAN, NCM, CEST, an XML CST ending
                                // in 10, 30 or 70 with SPED ICMS above zero, SPED ICMS above XML
                                // ICMS, then XML ICMS above SPED ICMS where the SPED CST ends in
                                // 00 or 20.
                                if (!string.IsNullOrEmpty(eanXmlDest) && xDestEan != eanXmlDest)
                                {
                                    status = "CNPJ Destinatário";
                                }
                                else if (!ehGenericoSped && xEanXml != eanSped && !string.IsNullOrEmpty(eanSped) && eanSped != "SEM GTIN" && xEanXml != "SEM GTIN")
                                {
                                    status = "EAN Diferente";
                                }
                                else if (!ehGenericoSped && xNcmXml != ncmSped)
                                {
                                    status = "NCM Diferente";
                                }
                                else if (!ehGenericoSped && xCestXml != cestSped && !string.IsNullOrEmpty(cestSped) && !string.IsNullOrEmpty(xCestXml))
                                {
                                    status = "CEST Diferente";
                                }
                                else if ((xCstIcmsXml.EndsWith("10") || xCstIcmsXml.EndsWith("30") || xCstIcmsXml.EndsWith("70")) && vIcms > 0)
                                {
                                    status = "Crédito Indevido";
                                }
                                else if (vIcms > vIcmsXml)
                                {
                                    status = "Crédito Indevido";
                                }
                                else if (vIcmsXml > vIcms)
                                {
                                    // When the XML ICMS is higher but the SPED CST does not end in
                                    // 00 or 20, the status stays empty.
                                    if (cstIcmsSped.EndsWith("00") || cstIcmsSped.EndsWith("20"))
                                    {
                                        status = "Crédito a menor ou não aprop.";
                                    }
                                }
                            }

                            if (ehGenericoSped)
                            {
                                // A generic item with no other status gets "Cód. Genérico SPED", a
                                // consolidated one gets " (Cód. Genérico)" appended, and any other
                                // status is left as it is.
                                if (status == "" || status.StartsWith("Consolidado")) status = status == "" ? "Cód. Genérico SPED" : status + " (Cód. Genérico)";
                            }
                        }

                        // statusVinc in column 37 is the marker the leftover and final passes
                        // test: "SIM" linked, "NÃO" unlinked.
                        string statusVinc = foundXml ? "SIM" : "NÃO";

                        // Empty quantity, value, CFOP and tax fields on both sides are written as
                        // "0" so the output cells are never blank and later parsing of these
                        // columns sees a number.
                        if (string.IsNullOrEmpty(qtdSped)) qtdSped = "0";
                        if (string.IsNullOrEmpty(xQtdXml)) xQtdXml = "0";
                        if (string.IsNullOrEmpty(vlrItemSped)) vlrItemSped = "0";
                        if (string.IsNullOrEmpty(xVprodXml)) xVprodXml = "0";
                        if (string.IsNullOrEmpty(cfopSped)) cfopSped = "0";
                        if (string.IsNullOrEmpty(xCfopXml)) xCfopXml = "0";
                        if (string.IsNullOrEmpty(cstIcmsSped)) cstIcmsSped = "0";
                        if (string.IsNullOrEmpty(xCstIcmsXml)) xCstIcmsXml = "0";
                        if (string.IsNullOrEmpty(aliqIcmsSped)) aliqIcmsSped = "0";
                        if (string.IsNullOrEmpty(xAliqIcmsXml)) xAliqIcmsXml = "0";
                        if (string.IsNullOrEmpty(vlrIcmsSped)) vlrIcmsSped = "0";
                        if (string.IsNullOrEmpty(xVlrIcmsXml)) xVlrIcmsXml = "0";
                        if (string.IsNullOrEmpty(vlrIcmsStSped)) vlrIcmsStSped = "0";
                        if (string.IsNullOrEmpty(xVlrIcmsStXml)) xVlrIcmsStXml = "0";
                        if (string.IsNullOrEmpty(cstIpiSped)) cstIpiSped = "0";
                        if (string.IsNullOrEmpty(xCstIpiXml)) xCstIpiXml = "0";
                        if (string.IsNullOrEmpty(aliqIpiSped)) aliqIpiSped = "0";
                        if (string.IsNullOrEmpty(xAliqIpiXml)) xAliqIpiXml = "0";
                        if (string.IsNullOrEmpty(vlrIpiSped)) vlrIpiSped = "0";
                        if (string.IsNullOrEmpty(xVlrIpiXml)) xVlrIpiXml = "0";

                        // Row layout by index: 0 key, 1 number, 2 participant, 3 C100-side
                        // destination, 4 XML destination, then SPED/XML pairs for item number
                        // (5/6), code (7/8), description (9/10), EAN (11/12), NCM (13/14), CEST
                        // (15/16), quantity (17/18), value (19/20), CFOP (21/22), ICMS CST
                        // (23/24), rate (25/26), value (27/28), ST (29/30), IPI CST (31/32), rate
                        // (33/34), value (35/36), then 37 link flag and 38 status.
                        resultados.Add(new object[] {
                            chaveXml, c100Data.Num, c100Data.Participante, eanXmlDest, xDestEan, 
                            seqSped, xSeqXml, isSped, xliSped, descSped, xDescXml, 
                            eanSped, xEanXml, ncmSped, xNcmXml, cestSped, xCestXml, 
                            qtdSped, xQtdXml, vlrItemSped, xVprodXml, cfopSped, xCfopXml, 
                            cstIcmsSped, xCstIcmsXml, aliqIcmsSped, xAliqIcmsXml, vlrIcmsSped, xVlrIcmsXml, 
                            vlrIcmsStSped, xVlrIcmsStXml, cstIpiSped, xCstIpiXml, aliqIpiSped, xAliqIpiXml, 
                            vlrIpiSped, xVlrIpiXml, statusVinc, status 
                        });
                    }

                    // Second chance for SPED items left unlinked: the XML items still unconsumed
                    // in this note are tried as a group whose total matches the SPED value.
                    if (itensXml.Count > 0)
                    {
                        // Walking backwards over the shared list visits this note's rows first,
                        // since they were appended last; the loop stops as soon as no XML items
                        // remain.
                        for (int i = resultados.Count - 1; i >= 0; i--)
                        {
                            var res = resultados[i];
                            if (itensXml.Count == 0) break;
                            // Only rows of this note that come from a SPED item (non-empty item
                            // number in column 5) and are still flagged "NÃO" are candidates.
                            if (res[0].ToString() == chaveXml && res[5].ToString() != "" && res[37].ToString() == "NÃO")
                            {
                                double vlrSped = ParseDoubleV(res[19].ToString());
                                List<Dictionary<string, string>> foundGroup = null;

                                if (MatchValorGrupo(itensXml, vlrSped))
                                {
                                    foundGroup = itensXml.ToList();
                                }
                                else if (itensXml.Count >= 2 && itensXml.Count <= 10)
                                {
                                    // Here sizes go from Count-1 down to 2, so larger groups are
                                    // preferred, unlike the ascending search used during matching;
                                    // the whole set was already tried just above.
                                    for (int r = itensXml.Count - 1; r >= 2; r--)
                                    {
                                        var idxs = Combinacoes(Enumerable.Range(0, itensXml.Count).ToArray(), r);
                                        foreach (var combo in idxs)
                                        {
                                            var currentGroup = combo.Select(ci => itensXml[ci]).ToList();
                                            if (MatchValorGrupo(currentGroup, vlrSped))
                                            {
                                                foundGroup = currentGroup;
                                                break;
                                            }
                                        }
                                        if (foundGroup != null) break;
                                    }
                                }

                                if (foundGroup != null && foundGroup.Count > 0)
                                {
                                    var firstOne = foundGroup[0];
                                    // The matched group overwrites the row's XML columns in place,
                                    // using the first item for descriptive fields and sums for
                                    // quantity, net value and tax amounts, as in the consolidation
                                    // branch above.
                                    res[6] = string.Join(", ", foundGroup.Select(x => GetVal(x, "Item. Sequencial", "nItem")));
                                    res[8] = GetVal(firstOne, "Item. Código", "cProd");
                                    res[10] = GetVal(firstOne, "Item. Descrição", "xProd");
                                    res[12] = GetVal(firstOne, "Item. EAN", "cEAN");
                                    res[14] = GetVal(firstOne, "Item. NCM", "ncm");
                                    res[16] = GetVal(firstOne, "Item. CEST", "cest");

                                    double vQtdS = foundGroup.Sum(x => ParseDoubleV(GetVal(x, "Item. qCom", "qCom")));
                                    res[18] = vQtdS.ToString("F4");

                                    double vpS = foundGroup.Sum(x => ParseDoubleV(GetVal(x, "Item. vProd", "vProd")) + ParseDoubleV(GetVal(x, "Item. vFrete", "vFrete")) + ParseDoubleV(GetVal(x, "Item. vSeg", "vSeg")) + ParseDoubleV(GetVal(x, "Item. vOutro", "vOutro")) - ParseDoubleV(GetVal(x, "Item. vDesc", "vDesc")));
                                    res[20] = vpS.ToString("F2");

                                    res[22] = GetVal(firstOne, "Item. CFOP", "cfop");
                                    res[24] = GetVal(firstOne, "ICMS. CST/CSOSN", "icmsCstCsosn");
                                    res[26] = GetVal(firstOne, "ICMS. pICMS", "icmsPICMS");

                                    double vIcms = foundGroup.Sum(x => ParseDoubleV(GetVal(x, "ICMS. vICMS", "icmsVICMS")));
                                    res[28] = vIcms.ToString("F2");

                                    double vIcmsSt = foundGroup.Sum(x => ParseDoubleV(GetVal(x, "ICMS. vICMSST", "icmsVICMSST")));
                                    res[30] = vIcmsSt.ToString("F2");

                                    res[32] = GetVal(firstOne, "IPI. CST", "ipiCST");
                                    res[34] = GetVal(firstOne, "IPI. pIPI", "ipiPIPI");

                                    double vIpi = foundGroup.Sum(x => ParseDoubleV(GetVal(x, "IPI. vIPI", "ipiVIPI")));
                                    res[36] = vIpi.ToString("F2");

                                    res[4] = GetVal(firstOne, "Dest. CNPJ/CPF");
                                    res[37] = "SIM";
                                    
                                    string cnpjDestC100 = res[3].ToString();
                                    string xDestEan = res[4].ToString();
                                    // A destination mismatch is only reported when the C100-side
                                    // document is non-empty; otherwise the status records the
                                    // group size, e.g. "Consolidado 2:1 XML (vProd+Impostos)".
                                    string statusGr = (!string.IsNullOrEmpty(cnpjDestC100) && xDestEan != cnpjDestC100) ? "CNPJ Destinatário" : $"Consolidado {foundGroup.Count}:1 XML (vProd+Impostos)";
                                    string codigoSped = res[7].ToString();
                                    string descSped = res[9].ToString();
                                    if (IsProdutoGenerico(codigoSped, descSped))
                                    {
                                        statusGr += " (Cód. Genérico)";
                                    }
                                    res[38] = statusGr;

                                    // Grouped items are consumed so the leftover loop below sees
                                    // only items no SPED row took.
                                    foreach (var gi in foundGroup) itensXml.Remove(gi);
                                }
                            }
                        }
                    }

                    // Agrupar itens XML restantes como consolidado + vincular às linhas SPED existentes ou criar novas linhas
                    string cfopGrupo = itensSped.Count > 0 ? GetVal(itensSped[0], "CFOP") : "";

                    foreach (var xmlItem in itensXml)
                    {
                        string seqXml = GetVal(xmlItem, "Item. Sequencial", "nItem");
                        string codXml = GetVal(xmlItem, "Item. Código", "cProd");
                        string descXml = GetVal(xmlItem, "Item. Descrição", "xProd");
                        string eanXml = GetVal(xmlItem, "Item. EAN", "cEAN");
                        string ncmXml = GetVal(xmlItem, "Item. NCM", "ncm");
                        string cestXml = GetVal(xmlItem, "Item. CEST", "cest");
                        string qtdXml = GetVal(xmlItem, "Item. qCom", "qCom");
                        string vprodXml = GetVal(xmlItem, "Item. vProd", "vProd");
                        string cfopXml = GetVal(xmlItem, "Item. CFOP", "cfop");
                        string cstIcmsXml = GetVal(xmlItem, "ICMS. CST/CSOSN", "icmsCstCsosn");
                        string aliqIcmsXml = GetVal(xmlItem, "ICMS. pICMS", "icmsPICMS");
                        string vlrIcmsXml = GetVal(xmlItem, "ICMS. vICMS", "icmsVICMS");
                        string vlrIcmsStXml = GetVal(xmlItem, "ICMS. vICMSST", "icmsVICMSST");
                        string cstIpiXml = GetVal(xmlItem, "IPI. CST", "ipiCST");
                        string aliqIpiXml = GetVal(xmlItem, "IPI. pIPI", "ipiPIPI");
                        string vlrIpiXml = GetVal(xmlItem, "IPI. vIPI", "ipiVIPI");
                        string destEan = GetVal(xmlItem, "Dest. CNPJ/CPF");

                        // Tenta vincular ao SPED existente (secundário)
                        bool matchedSped = false;
                        // Searches this note's SPED rows, newest first, for one whose XML columns
                        // already hold a similar item: same EAN, or, when the item has no GTIN,
                        // same code and NCM.
                        for (int m = resultados.Count - 1; m >= 0; m--)
                        {
                            var s2 = resultados[m];
                            if (s2[0].ToString() != chaveXml) continue;
                            if (s2[5].ToString() == "") continue;
                            bool eanMatch = false;
                            if (!string.IsNullOrEmpty(eanXml) && eanXml != "SEM GTIN" && s2[12].ToString() == eanXml) eanMatch = true;
                            else if (eanXml == "SEM GTIN" || string.IsNullOrEmpty(eanXml))
                            {
                                if (s2[8].ToString() == codXml && s2[14].ToString() == ncmXml) eanMatch = true;
                            }
                            if (!eanMatch) continue;
                            // Exige o mesmo início de descrição
                            string sXliSped = s2[10].ToString();
                            // Both descriptions are cut to their first ten characters and
                            // upper-cased, so "Parafuso Inox 10mm" and "PARAFUSO INOX 12mm" agree
                            // while shorter descriptions are compared whole.
                            string prefA = descXml.Length > 10 ? descXml.Substring(0, 10).ToUpper() : descXml.ToUpper();
                            string prefB = sXliSped.Length > 10 ? sXliSped.Substring(0, 10).ToUpper() : sXliSped.ToUpper();
                            if (prefA != prefB) continue;
                            // The item number is appended and quantity, raw vProd (without
                            // freight, insurance, other or discount), ICMS, ST and IPI are added
                            // to the row's XML totals; quantity is rewritten with two decimals
                            // here.
                            s2[6] = s2[6].ToString() + ", " + seqXml;
                            s2[18] = (ParseDoubleV(s2[18].ToString()) + ParseDoubleV(qtdXml)).ToString("F2");
                            s2[20] = (ParseDoubleV(s2[20].ToString()) + ParseDoubleV(vprodXml)).ToString("F2");
                            s2[28] = (ParseDoubleV(s2[28].ToString()) + ParseDoubleV(vlrIcmsXml)).ToString("F2");
                            s2[30] = (ParseDoubleV(s2[30].ToString()) + ParseDoubleV(vlrIcmsStXml)).ToString("F2");
                            s2[36] = (ParseDoubleV(s2[36].ToString()) + ParseDoubleV(vlrIpiXml)).ToString("F2");
                            matchedSped = true;
                            break;
                        }

                        if (!matchedSped)
                        {
                            // Cria nova linha para item extra do XML (sem contraparte no SPED)
                            string statusExtra = destEan != eanXmlDest ? "CNPJ Destinatário" : "";
                            string vQtd = string.IsNullOrEmpty(qtdXml) ? "0" : qtdXml;
                            string vVprod = string.IsNullOrEmpty(vprodXml) ? "0" : vprodXml;
                            string vCfop = string.IsNullOrEmpty(cfopXml) ? "0" : cfopXml;
                            string vCfopSped = string.IsNullOrEmpty(cfopGrupo) ? "0" : cfopGrupo;
                            string vCstIcms = string.IsNullOrEmpty(cstIcmsXml) ? "0" : cstIcmsXml;
                            string vAliqIcms = string.IsNullOrEmpty(aliqIcmsXml) ? "0" : aliqIcmsXml;
                            string vVlrIcms = string.IsNullOrEmpty(vlrIcmsXml) ? "0" : vlrIcmsXml;
                            string vVlrIcmsSt = string.IsNullOrEmpty(vlrIcmsStXml) ? "0" : vlrIcmsStXml;
                            string vCstIpi = string.IsNullOrEmpty(cstIpiXml) ? "0" : cstIpiXml;
                            string vAliqIpi = string.IsNullOrEmpty(aliqIpiXml) ? "0" : aliqIpiXml;
                            string vVlrIpi = string.IsNullOrEmpty(vlrIpiXml) ? "0" : vlrIpiXml;

                            resultados.Add(new object[] {
                                chaveXml, c100Data.Num, c100Data.Participante, eanXmlDest, destEan,
                                "", seqXml, "", codXml, "", descXml,
                                "", eanXml, "", ncmXml, "", cestXml,
                                "0", vQtd, "0", vVprod, vCfopSped, vCfop,
                                "0", vCstIcms, "0", vAliqIcms, "0", vVlrIcms,
                                "0", vVlrIcmsSt, "0", vCstIpi, "0", vAliqIpi,
                                "0", vVlrIpi, "SIM", statusExtra
                            });
                        }
                    }
                }

                // Sincronização final: itens SPED sem vínculo em notas cujo XML foi lido são marcados como não vinculados
                var consolidatedContext = new HashSet<string>();
                foreach (var res in resultados)
                {
                    if (res[5].ToString() != "" && res[37].ToString() == "SIM")
                    {
                        consolidatedContext.Add(res[0].ToString());
                    }
                }
                foreach (var res in resultados)
                {
                    if (res[5].ToString() != "" && res[37].ToString() != "SIM")
                    {
                        string ctx = res[0].ToString();
                        // Any unlinked SPED row whose note has a linked row or any XML items read
                        // at all is re-flagged as read but not linked; notes with no XML keep
                        // "NÃO".
                        if (consolidatedContext.Contains(ctx) || dictXmlItems.ContainsKey(ctx))
                        {
                            res[37] = "XML Lido (Não Vinculado)";
                            string sSta = res[38]?.ToString() ?? "";
                            if (string.IsNullOrEmpty(sSta))
                            {
                                res[38] = "Item SPED não vinculado ao XML";
                            }
                            else if (!sSta.Contains("Não vinculado"))
                            {
                                res[38] = sSta + " (Não vinculado ao XML)";
                            }
                        }
                    }
                }

                // Pós-processamento: recalcula o status dos itens SPED vinculados ao XML
                foreach (var res in resultados)
                {
                    // Only rows with both a SPED and an XML item number are recomputed, which
                    // excludes XML-only rows and unlinked SPED rows, so their statuses from the
                    // earlier passes stay as they are.
                    if (res[5].ToString() != "" && res[6].ToString() != "")
                    {
                        string cBn = res[24].ToString(), cSp = res[23].ToString();
                        // Here vBn takes column 27 (SPED ICMS value) and vSp column 28 (XML ICMS
                        // value), cBn is the XML CST and cSp the SPED CST; the checks below use
                        // them in the same order as the first status evaluation.
                        double vBn = Math.Round(ParseDoubleV(res[27].ToString()), 2), vSp = Math.Round(ParseDoubleV(res[28].ToString()), 2);
                        string xE = res[12].ToString(), sE = res[11].ToString();
                        string xN = res[14].ToString(), sN = res[13].ToString();
                        string xC = res[16].ToString(), sC = res[15].ToString();
                        string eD = res[3].ToString(), xD = res[4].ToString();
                        string cod = res[7].ToString(), desc = res[9].ToString();

                        bool generico = IsProdutoGenerico(cod, desc);

                        string statusInfer = "";
                        if (!string.IsNullOrEmpty(eD) && xD != eD) statusInfer = "CNPJ Destinatário";
                        else if (!generico && xE != sE && !string.IsNullOrEmpty(sE) && sE != "SEM GTIN" && xE != "SEM GTIN") statusInfer = "EAN Diferente";
                        else if (!generico && xN != sN) statusInfer = "NCM Diferente";
                        else if (!generico && xC != sC && !string.IsNullOrEmpty(sC) && !string.IsNullOrEmpty(xC)) statusInfer = "CEST Diferente";
                        else if ((cBn.EndsWith("10") || cBn.EndsWith("30") || cBn.EndsWith("70")) && vBn > 0) statusInfer = "Crédito Indevido";
                        else if (vBn > vSp) statusInfer = "Crédito Indevido";
                        else if (vSp > vBn)
                        {
                            if (cSp.EndsWith("00") || cSp.EndsWith("20")) statusInfer = "Crédito a menor ou não aprop.";
                        }

                        // A "Consolidado" status is kept as prefix, e.g. "Consolidado 2:1 XML -
                        // NCM Diferente", with " (Cód. Genérico)" added for generic items; without
                        // a group, a generic item gets "Cód. Genérico SPED" or its status plus
                        // that suffix.
                        if (generico)
                        {
                            string existingGrp = res[38].ToString().StartsWith("Consolidado") ? res[38].ToString() : "";
                            if (!string.IsNullOrEmpty(existingGrp))
                            {
                                statusInfer = statusInfer == "" ? existingGrp + " (Cód. Genérico)" : existingGrp + " - " + statusInfer + " (Cód. Genérico)";
                            }
                            else
                            {
                                statusInfer = statusInfer == "" ? "Cód. Genérico SPED" : statusInfer + " (Cód. Genérico)";
                            }
                        }
                        else if (res[38].ToString().StartsWith("Consolidado"))
                        {
                            statusInfer = statusInfer == "" ? res[38].ToString() : res[38].ToString() + " - " + statusInfer;
                        }

                        // The recomputed value replaces whatever status the row had, including
                        // statuses set during matching and during the group pass.
                        res[38] = statusInfer;
                    }
                }

                // Empty only when no C100 entry had C170 items, since every such item yields a
                // row.
                if (resultados.Count == 0)
                {
                    MessageBox.Show("Nenhuma entrada C170 encontrada com correspondência válida de C100.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // Results always go to a freshly added workbook, leaving the source workbook
                // unchanged.
                dynamic novoWb = excelApp.Workbooks.Add();
                GerarAbaC170Xml(novoWb, resultados);
                MessageBox.Show("Auditoria C170 vs XML concluída com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no ExecutarAuditoriaC170Entradas.");
                MessageBox.Show("Erro ao auditar C170 x XML: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
