/*
 * Reads every XML file under a folder the user picks, subfolders included, and turns each item of
 * each CF-e into one row of 30 values. Each row holds the receipt header fields, repeated on every
 * item, followed by the item's product, ICMS, PIS and COFINS fields. Lookups match elements by
 * local name only, so XML namespaces don't matter, and missing elements become "" or 0 through Val
 * and ToDec. The rows go to EscreverResultado, which writes them to a styled sheet. A file that
 * fails to load or parse is skipped without notice, while any other error is logged and shown to
 * the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.ImportadorXML
{
    internal static class XmlCFe
    {
        public static void ExecutarImportacaoCFe()
        {
            try
            {
                string pasta = Dialogos.SelecionarPasta("Selecione a pasta com os XMLs de CF-e SAT");
                // An empty or null result means the user cancelled the dialog, so nothing is
                // scanned.
                if (string.IsNullOrEmpty(pasta)) return;

                string[] arquivos = Directory.GetFiles(pasta, "*.xml", SearchOption.AllDirectories);
                if (arquivos.Length == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum arquivo XML encontrado na pasta selecionada.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                var linhas = new List<object[]>();

                foreach (string xmlPath in arquivos)
                {
                    try
                    {
                        var doc = XDocument.Load(xmlPath);
                        // Descendants searches at any depth, so infCFe is found even when the
                        // document wraps it in other elements; a file without it is skipped.
                        var infCFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infCFe");
                        if (infCFe == null) continue;

                        // Every "CFe" substring is removed from the Id attribute, leaving only the
                        // key digits; a missing Id gives "".
                        string chNFe = (infCFe.Attribute("Id")?.Value ?? "").Replace("CFe", "").Trim();

                        var ide    = Elem(infCFe, "ide");
                        var emit   = Elem(infCFe, "emit");
                        var dest   = Elem(infCFe, "dest");
                        var total  = Elem(infCFe, "total");

                        // dest and total are optional and fall back to "" and 0 below, but a CF-e
                        // without ide or emit yields no rows.
                        if (ide == null || emit == null) continue;

                        // serie holds nCFe and serieNF holds nserieSAT; the row places serieNF
                        // under SERIE_SAT and serie under NUM_CFE.
                        string serie   = Val(ide, "nCFe");
                        string serieNF = Val(ide, "nserieSAT");
                        string dataEmi = FormatarData(Val(ide, "dEmi"));

                        string cnpjEmit = Val(emit, "CNPJ");
                        string razaoEmit = Val(emit, "xNome");

                        // CNPJ is preferred and CPF is used only when CNPJ is empty or absent.
                        string docDest = dest != null
                            ? (Val(dest, "CNPJ") != "" ? Val(dest, "CNPJ") : Val(dest, "CPF"))
                            : "";

                        // The receipt total is repeated on every item row, so summing this column
                        // over a multi-item receipt counts the total more than once.
                        decimal vlTotalNF = ToDec(total != null ? Val(total, "vCFe") : "");

                        // ---- Itens ----
                        var dets = infCFe.Elements().Where(e => e.Name.LocalName == "det");
                        // Only det elements that are direct children of infCFe are read; a receipt
                        // with none adds no rows.
                        foreach (var det in dets)
                        {
                            var prod    = Elem(det, "prod");
                            var imposto = Elem(det, "imposto");
                            if (prod == null) continue;

                            string nItem  = det.Attribute("nItem")?.Value ?? "";
                            string cProd  = Val(prod, "cProd");
                            string xProd  = Val(prod, "xProd");
                            string ncm    = Val(prod, "NCM");
                            string cfop   = Val(prod, "CFOP");
                            string uCom   = Val(prod, "uCom");
                            decimal qCom  = ToDec(Val(prod, "qCom"));
                            decimal vUnit = ToDec(Val(prod, "vUnCom"));
                            decimal vProd = ToDec(Val(prod, "vProd"));
                            decimal vDesc = ToDec(Val(prod, "vDesc"));
                            decimal vItem = ToDec(Val(prod, "vItem"));
                            // A zero or missing vItem is rebuilt from product value minus
                            // discount, e.g. vProd 10.00 and vDesc 1.50 give 8.50.
                            if (vItem == 0m) vItem = vProd - vDesc;

                            // ICMS
                            var icmsEl   = Elem(imposto, "ICMS");
                            // The tax group is whichever element is the first child of ICMS. When
                            // imposto or ICMS is missing, icmsChild is null and every Val below
                            // returns "".
                            var icmsChild = icmsEl?.Elements().FirstOrDefault();
                            string cstOrig = Val(icmsChild, "Orig");
                            string cst     = Val(icmsChild, "CST");
                            // When there is no CST, the CSOSN code is used instead, so one column
                            // covers both code types.
                            if (string.IsNullOrEmpty(cst)) cst = Val(icmsChild, "CSOSN");
                            decimal pAliq  = ToDec(Val(icmsChild, "pICMS"));
                            decimal vIcms  = ToDec(Val(icmsChild, "vICMS"));
                            // Origin and code are joined as text, e.g. "0" and "00" give "000".
                            string cstIcms = cstOrig + cst;

                            // PIS
                            var pisEl    = Elem(imposto, "PIS");
                            var pisChild = pisEl?.Elements().FirstOrDefault();
                            string cstPIS = Val(pisChild, "CST");
                            decimal vBcPIS  = ToDec(Val(pisChild, "vBC"));
                            decimal pPIS    = ToDec(Val(pisChild, "pPIS"));
                            decimal vPIS    = ToDec(Val(pisChild, "vPIS"));

                            // COFINS
                            var cofinsEl    = Elem(imposto, "COFINS");
                            var cofinsChild = cofinsEl?.Elements().FirstOrDefault();
                            string cstCOFINS = Val(cofinsChild, "CST");
                            decimal vBcCOFINS = ToDec(Val(cofinsChild, "vBC"));
                            decimal pCOFINS   = ToDec(Val(cofinsChild, "pCOFINS"));
                            decimal vCOFINS   = ToDec(Val(cofinsChild, "vCOFINS"));

                            // The value order must match cabecalho in EscreverResultado column by
                            // column, or values land under the wrong headers.
                            linhas.Add(new object[]
                            {
                                chNFe, serieNF, serie, dataEmi, cnpjEmit, razaoEmit, docDest, vlTotalNF,
                                nItem, cProd, xProd, ncm, cfop, uCom, qCom, vUnit, vProd, vDesc, vItem,
                                cstIcms, pAliq, vIcms,
                                cstPIS, vBcPIS, pPIS, vPIS,
                                cstCOFINS, vBcCOFINS, pCOFINS, vCOFINS
                            });
                        }
                    }
                    catch { }
                }

                // The list can also be empty when files parsed but held no det items.
                if (linhas.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum XML de CF-e SAT válido encontrado na pasta selecionada.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                EscreverResultado(linhas);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao importar XMLs de CF-e SAT.");
                System.Windows.Forms.MessageBox.Show($"Erro ao importar CF-e SAT: {ex.Message}", "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private static void EscreverResultado(List<object[]> linhas)
        {
            dynamic app = ExcelDnaUtil.Application;
            // When no workbook is open, a new one is created so the report always has a target.
            dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();

            string[] cabecalho = {
                "CHAVE_CFE", "SERIE_SAT", "NUM_CFE", "DATA_EMISSAO",
                "CNPJ_EMIT", "RAZAO_EMIT", "DOC_DEST", "VL_TOTAL_CFE",
                "NUM_ITEM", "COD_PROD", "DESCRICAO", "NCM", "CFOP", "UNID", "QTD", "VL_UNIT",
                "VL_PROD", "VL_DESC", "VL_ITEM",
                "CST_ICMS", "ALIQ_ICMS", "VL_ICMS",
                "CST_PIS", "BC_PIS", "ALIQ_PIS", "VL_PIS",
                "CST_COFINS", "BC_COFINS", "ALIQ_COFINS", "VL_COFINS"
            };

            // Read as 1-based positions in cabecalho, colunasMoeda names every numeric column from
            // VL_TOTAL_CFE to VL_COFINS except the three CST columns; adding or moving a column
            // means updating these numbers.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(
                wb,
                "ImpCFeSAT",
                "LORLENIA - IMPORTAÇÃO CF-e SAT (MODELO 59)",
                $"{linhas.Count:N0} item(ns) extraído(s) dos XMLs de CF-e SAT",
                cabecalho,
                linhas,
                colunasMoeda: new int[] { 8, 15, 16, 17, 18, 19, 21, 22, 24, 25, 26, 28, 29, 30 });

            System.Windows.Forms.MessageBox.Show($"Importação de CF-e SAT concluída! {linhas.Count} item(ns) importado(s) na aba 'ImpCFeSAT'.", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        // ---- Helpers ----

        private static XElement Elem(XElement parent, string localName)
        {
            // Returning null for a null parent lets lookups chain through missing elements without
            // checks at each call.
            if (parent == null) return null;
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static string Val(XElement parent, string localName)
        {
            // The result is never null: an absent element gives "" and present text is trimmed.
            return Elem(parent, localName)?.Value?.Trim() ?? "";
        }

        private static decimal ToDec(string s)
        {
            // Parsing uses the invariant culture, so "." is the decimal point; empty or unparsable
            // text gives 0, which the caller cannot tell apart from a real zero.
            if (!decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal r)) return 0m;
            return r;
        }

        private static string FormatarData(string yyyymmdd)
        {
            // Only an 8-character yyyyMMdd value that is a valid date is reformatted as
            // day/month/year. The "/" in the output format takes the current culture's date
            // separator.
            if (yyyymmdd.Length == 8
                && DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d.ToString("dd/MM/yyyy");
            // Any other input, including "", is returned unchanged.
            return yyyymmdd;
        }
    }
}
