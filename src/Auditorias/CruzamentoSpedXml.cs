/*
 * Static helpers for cross-checking CT-e and NF-e XML files. The first pulls the 44-character keys
 * of cancelled documents from a list of XML files, checking event, protocol and
 * cancellation-return sections in each file. The second works out who the CT-e payer is and that
 * payer's role, using LimparDoc to reduce any CNPJ/CPF it finds to digits. The last turns a
 * 1-based column number into spreadsheet letters. None of the methods keep shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO.Compression;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        /// <summary>
        /// Keeps only the digits, so "12.345.678/0001-90" becomes "12345678000190"; null, empty or
        /// whitespace input gives "".
        /// </summary>
        private static string LimparDoc(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return "";
            return Regex.Replace(val, @"\D", "").Trim();
        }

        /// <summary>
        /// The set ignores case, so a key found in several files or sections is stored once; only
        /// trimmed values of exactly 44 characters are added.
        /// </summary>
        private static HashSet<string> ObterChavesCanceladasXml(IEnumerable<string> arquivos)
        {
            var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var arq in arquivos)
            {
                // Any file that fails to load or parse is skipped by the empty catch, so the
                // result can be partial and no exception reaches the caller.
                try
                {
                    var doc = XDocument.Load(arq);
                    if (doc.Root == null) continue;

                    // Elements are matched by LocalName, so they are found with or without an XML
                    // namespace and at any depth, including inside retEvento; here the event type
                    // alone decides, with no status check.
                    foreach (var ev in doc.Descendants().Where(e => e.Name.LocalName == "infEvento"))
                    {
                        var tpEvento = ev.Elements().FirstOrDefault(e => e.Name.LocalName == "tpEvento")?.Value?.Trim() ?? "";
                        if (tpEvento == "110111" || tpEvento == "110112") // Cancelamento NF-e ou CT-e
                        {
                            var chNFe = ev.Elements().FirstOrDefault(e => e.Name.LocalName == "chNFe" || e.Name.LocalName == "chCTe")?.Value?.Trim() ?? "";
                            if (string.IsNullOrEmpty(chNFe))
                            {
                                // With no key element, the last 44 characters of the Id attribute
                                // are used; an Id shorter than 44 characters adds nothing.
                                var idAttr = ev.Attribute("Id")?.Value ?? "";
                                if (idAttr.Length >= 44) chNFe = idAttr.Substring(idAttr.Length - 44);
                            }
                            if (chNFe.Length == 44) chaves.Add(chNFe);
                        }
                    }

                    var nfes = doc.Descendants().Where(e => e.Name.LocalName == "protNFe" || e.Name.LocalName == "protCTe");
                    foreach (var p in nfes)
                    {
                        // Only the first infProt under each protocol element is examined.
                        var infProt = p.Descendants().FirstOrDefault(e => e.Name.LocalName == "infProt");
                        if (infProt != null)
                        {
                            var cStat = infProt.Elements().FirstOrDefault(e => e.Name.LocalName == "cStat")?.Value?.Trim() ?? "";
                            var xMotivo = infProt.Elements().FirstOrDefault(e => e.Name.LocalName == "xMotivo")?.Value ?? "";
                            
                            // The text test is a case-insensitive substring match, so a protocol
                            // whose reason contains "cancelad" counts whatever its cStat is.
                            if (cStat == "101" || cStat == "151" || cStat == "155" || xMotivo.IndexOf("cancelad", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                var chNFe = infProt.Elements().FirstOrDefault(e => e.Name.LocalName == "chNFe" || e.Name.LocalName == "chCTe")?.Value?.Trim() ?? "";
                                if (chNFe.Length == 44) chaves.Add(chNFe);
                            }
                        }
                    }

                    // Capturar eventos de cancelamento (retEvento cStat=135/136 e 110111/110112)
                    foreach (var retEv in doc.Descendants().Where(e => e.Name.LocalName == "retEvento"))
                    {
                        // Here the event counts only when the type and one of the two listed
                        // status codes are both present.
                        var infEvento = retEv.Descendants().FirstOrDefault(e => e.Name.LocalName == "infEvento");
                        if (infEvento != null)
                        {
                            var tpEvento = infEvento.Elements().FirstOrDefault(e => e.Name.LocalName == "tpEvento")?.Value?.Trim() ?? "";
                            var cStat = infEvento.Elements().FirstOrDefault(e => e.Name.LocalName == "cStat")?.Value?.Trim() ?? "";
                            
                            if ((tpEvento == "110111" || tpEvento == "110112") && (cStat == "135" || cStat == "136"))
                            {
                                var chNFe = infEvento.Elements().FirstOrDefault(e => e.Name.LocalName == "chNFe" || e.Name.LocalName == "chCTe")?.Value?.Trim() ?? "";
                                if (chNFe.Length == 44) chaves.Add(chNFe);
                            }
                        }
                    }

                    // Cancellation-return elements add their key with no status check at all.
                    foreach (var retCanc in doc.Descendants().Where(e => e.Name.LocalName == "retCancNFe" || e.Name.LocalName == "retCancCTe"))
                    {
                        var infCanc = retCanc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infCanc");
                        if (infCanc != null)
                        {
                            var chNFe = infCanc.Elements().FirstOrDefault(e => e.Name.LocalName == "chNFe" || e.Name.LocalName == "chCTe")?.Value?.Trim() ?? "";
                            if (chNFe.Length == 44) chaves.Add(chNFe);
                        }
                    }
                }
                catch { }
            }
            return chaves;
        }

        /// <summary>
        /// Extrai o CNPJ/CPF do tomador do CT-e e a sua posicao (Remetente, Destinatario, Expedidor, Recebedor ou Outros).
        /// Procura primeiro um documento dentro de toma4; depois usa o codigo de toma3/toma ou ide/toma.
        /// </summary>
        private static (string doc, string substituicao) ObterTomadorCte(XElement infCte, string remCnpj, string destCnpj, string expedCnpj, string recebCnpj)
        {
            // A missing infCte or ide yields an empty document and an empty role.
            if (infCte == null) return ("", "");

            var ide = infCte.Descendants().FirstOrDefault(e => e.Name.LocalName == "ide");
            if (ide == null) return ("", "");

            // 1) toma4 dentro do ide, ou em qualquer ponto do infCte
            var toma4 = ide.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma4");
            // If ide has no toma4, the whole infCte is searched for one.
            if (toma4 == null) toma4 = infCte.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma4");
            var toma4Doc = toma4;

            // Primeiro detecta o documento dentro de toma4 (CNPJ/CPF direto), independente do codigo
            if (toma4Doc != null)
            {
                var docEl = toma4Doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF");
                var doc = LimparDoc(docEl?.Value);
                // A document inside toma4 wins before any payer code is read.
                if (!string.IsNullOrEmpty(doc)) return (doc, "Outros"); // toma4
            }

            // 2) Fallback com toma3/toma (codigo numerico direto)
            var toma3 = ide.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma3") ??
                        infCte.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma3");

            // Null when there is no toma3 or it has no toma child; the fallback below then runs.
            var tomaCode = toma3?.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma")?.Value?.Trim();

            if (string.IsNullOrEmpty(tomaCode))
            {
                // Direct children of ide are tried first, then any deeper toma element.
                var tomaDire = ide.Elements().FirstOrDefault(e => e.Name.LocalName == "toma") ??
                               ide.Descendants().FirstOrDefault(e => e.Name.LocalName == "toma");
                tomaCode = tomaDire?.Value?.Trim();

                // When toma has child elements its Value joins their text, so it will not match a
                // code below; the CNPJ/CPF inside it is returned instead.
                if (tomaDire != null && tomaDire.HasElements)
                {
                    var doc = LimparDoc(tomaDire.Descendants().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                    if (!string.IsNullOrEmpty(doc)) return (doc, "Outros");
                }
            }

            // Codes 0 to 3 return the matching CNPJ argument exactly as the caller passed it,
            // without LimparDoc; an unknown or missing code gives ("", "").
            switch (tomaCode)
            {
                case "0": return (remCnpj, "Remetente");
                case "1": return (expedCnpj, "Expedidor");
                case "2": return (recebCnpj, "Recebedor");
                case "3": return (destCnpj, "Destinatário");
                case "4":
                    if (toma4 != null)
                    {
                        var doc = LimparDoc(toma4.Descendants().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                        if (!string.IsNullOrEmpty(doc)) return (doc, "Outros");
                    }
                    // Code 4 with no document in toma4 still reports the role, with an empty
                    // document.
                    return ("", "Outros");
                default:
                    return ("", "");
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters; zero or negative input returns "".
        /// </summary>
        private static string ObterLetraColuna(int colIndex)
        {
            string colString = "";
            while (colIndex > 0)
            {
                // The number is treated as base 26 with no zero digit, so 26 maps to "Z" rather
                // than "A" followed by a zero.
                var it = (colIndex - 1) % 26;
                char letra = Convert.ToChar('A' + it);
                colString = letra + colString;
                // Example 28: it is 1, giving "B", and colIndex becomes 1; next it is 0, giving
                // "A", so the result is "AB".
                colIndex = (int)((colIndex - it) / 26);
            }
            return colString;
        }
    }
}
