/*
 * Runs an interactive audit that cross-checks SPED Fiscal TXT files against folders of NF-e and
 * CT-e XML files and writes the results to a new Excel workbook. The SPED pass collects the
 * taxpayer's own CNPJ/CPF values, the 44-character keys declared in C100 and D100, and parsed
 * 0150/C100/C190/D100/D190 records. The XML pass then goes through every file found and keeps
 * authorized documents that are absent from the SPED and that involve one of those CNPJs. Each
 * kept document becomes one spreadsheet row per item, on an entries sheet or an exits sheet.
 * Finally, the set of every key seen on disk is handed back with the SPED records to build a third
 * sheet of SPED documents that have no XML, and a message box reports the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using LorleNia.ImportadorXML;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        /// <summary>
        /// Entry point of the audit; it has no parameters and shows every prompt itself. It walks
        /// through four steps in order: read the SPED files, pick the XML folders, classify each
        /// XML, then build the report. Leaving at either dialog ends the audit quietly. The outer
        /// try turns any unexpected failure into a log entry plus an error box, so the caller never
        /// sees the exception.
        /// </summary>
        public static void ExecutarAuditoriaXmlNaoEscriturado()
        {
            try
            {
                LorleNia.Utils.Logger.LogInfo("Iniciando auditoria: XML Omitido no SPED (Novo modelo).");

                // Keys declared in the SPED (C100/D100). Later the XML loop also adds each key it
                // reports as omitted, so a duplicate XML file holding the same key is skipped
                // instead of being listed twice. Keys compare case-insensitively.
                HashSet<string> chavesSped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // CNPJ/CPF values taken from every 0000 record that was read. The XML loop decides
                // whether a document belongs to the taxpayer by looking in this set, and an empty
                // set stops the audit before any folder is asked for.
                HashSet<string> meusCnpjs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Registros do SPED para listar também os documentos sem XML na pasta (C190/D190 ligados ao último C100/D100)
                var camposSped = LorleNia.EditorSPED.EditorSpedContribuicao.ExtrairCamposDoManual(true);
                // Maps each of the five register codes to a growing list of records. Each record
                // is a dictionary from field name to raw text, and every list starts empty.
                var regsSped = new[] { "0150", "C100", "C190", "D100", "D190" }.ToDictionary(r => r, r => new List<Dictionary<string, string>>());
                // Every valid 44-character key found in the XML files. A key is added before the
                // SPED, cancellation and ownership filters run, so documents that are already
                // declared or cancelled still count as present on disk.
                HashSet<string> chavesXml = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (OpenFileDialog ofdSped = new OpenFileDialog { Title = "Selecione o(s) arquivo(s) TXT do SPED Fiscal", Filter = "SPED Fiscal (*.txt)|*.txt", Multiselect = true })
                {
                    // Cancelling the SPED dialog ends the audit before anything is read.
                    if (ofdSped.ShowDialog() != DialogResult.OK) return;

                    foreach (string path in ofdSped.FileNames)
                    {
                        // This try covers a single file, so a read error in one SPED file is
                        // logged and the remaining selected files are still processed.
                        try
                        {
                            // SPED TXT files are read as ISO-8859-1, one record per line.
                            using (var sr = new StreamReader(path, Encoding.GetEncoding("ISO-8859-1")))
                            {
                                string line;
                                while ((line = sr.ReadLine()) != null)
                                {
                                    // A SPED line starts and ends with '|', so after splitting,
                                    // element 0 is empty, element 1 is the register code and the
                                    // fields follow from index 2.
                                    var campos = line.Split('|');
                                    // Only lines of the five tracked registers with at least one
                                    // field are turned into dictionaries. The checks below for
                                    // 0000/C100/D100 run on every line regardless.
                                    if (campos.Length > 2 && regsSped.TryGetValue(campos[1], out var regs))
                                    {
                                        // Pairs the register's field names from the layout with
                                        // the values starting at the register code, so names and
                                        // values line up by position. Zip stops at the shorter
                                        // sequence, so extra or missing trailing fields are
                                        // dropped without error. A register missing from the
                                        // layout dictionary would throw here and end the current
                                        // file through the catch below.
                                        var reg = camposSped[campos[1]].Zip(campos.Skip(1), (n, v) => new { n, v }).ToDictionary(x => x.n, x => x.v);
                                        // ID_Registro is the record's zero-based position in its
                                        // own register list. For example, the third C100 read
                                        // across all files gets "2".
                                        reg["ID_Registro"] = regs.Count.ToString();
                                        // A C190 or D190 is tied to the most recently read C100 or
                                        // D100 by taking the parent list's last index. This works
                                        // only because records are appended in file order, and the
                                        // parent list is never cleared between files.
                                        if (campos[1].EndsWith("190")) reg["ID_Pai"] = (regsSped[campos[1][0] + "100"].Count - 1).ToString();
                                        regs.Add(reg);
                                    }
                                    // The 0000 record holds the taxpayer's CNPJ at index 7 and CPF
                                    // at index 8. Both are normalized with LimparDoc, and empty
                                    // results are not added.
                                    if (line.StartsWith("|0000|"))
                                    {
                                        var parts = line.Split('|');
                                        if (parts.Length > 7) { string cnpj = LimparDoc(parts[7]); if (!string.IsNullOrEmpty(cnpj)) meusCnpjs.Add(cnpj); }
                                        if (parts.Length > 8) { string cpf = LimparDoc(parts[8]); if (!string.IsNullOrEmpty(cpf)) meusCnpjs.Add(cpf); }
                                    }
                                    else if (line.StartsWith("|C100|"))
                                    {
                                        // In C100 the document key sits at index 9. Only values
                                        // exactly 44 characters long after trimming are kept, so
                                        // an empty key field on a paper document is ignored.
                                        var parts = line.Split('|');
                                        if (parts.Length > 9) { string ch = parts[9].Trim(); if (ch.Length == 44) chavesSped.Add(ch); }
                                    }
                                    else if (line.StartsWith("|D100|"))
                                    {
                                        // In D100 the key sits one position later than in C100, at
                                        // index 10.
                                        var parts = line.Split('|');
                                        if (parts.Length > 10) { string ch = parts[10].Trim(); if (ch.Length == 44) chavesSped.Add(ch); }
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { LorleNia.Utils.Logger.LogError(ex, "Erro ao ler SPED: " + path); }
                    }
                }

                // If no 0000 record gave a document number, no XML could be matched to the
                // taxpayer, so the audit stops here.
                if (meusCnpjs.Count == 0)
                {
                    MessageBox.Show("Nenhum CNPJ encontrado nos arquivos SPED selecionados.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                List<string> todosArquivos = new List<string>();
                // Lets the user add several root folders, each searched recursively for *.xml
                // files. A file reached through two overlapping folders appears twice in the list,
                // but the second copy is skipped because its key is already in chavesSped by then.
                while (true)
                {
                    using (FolderBrowserDialog fbdXml = new FolderBrowserDialog { Description = "Selecione a pasta raiz contendo os arquivos XML", ShowNewFolderButton = false })
                    {
                        if (fbdXml.ShowDialog() == DialogResult.OK)
                        {
                            todosArquivos.AddRange(Directory.GetFiles(fbdXml.SelectedPath, "*.xml", SearchOption.AllDirectories));
                            if (MessageBox.Show("Deseja adicionar outra pasta de XMLs?", "Mais Pastas?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) break;
                        }
                        else
                        {
                            // Cancelling the very first folder dialog ends the audit. Cancelling a
                            // later one just proceeds with the folders already chosen.
                            if (todosArquivos.Count == 0) return;
                            break;
                        }
                    }
                }

                // Starting set of cancelled keys drawn from the XML list. Later, when a document's
                // own protocol shows a cancellation, its key is added to this same set.
                HashSet<string> chavesCanceladasXml = ObterChavesCanceladasXml(todosArquivos);

                var entradasOmitidas = new List<object[]>();
                var saidasOmitidas = new List<object[]>();

                // Column layout shared by both omitted-document sheets: 77 columns. Every row
                // built below (CT-e, item-less NF-e and NF-e item) has 77 values in this same
                // order, so adding or moving a header column means changing all three row
                // builders.
                var cabecalho = new object[] {
                    "Chave NFe", "Número", "Série", "Emissão", "Saída/Entrada", "Situação NF", "Nat. Op", "Tipo NF", "Finalidade",
                    "Emit. CNPJ/CPF", "Emit. IE", "Emit. UF", "Emit. Mun", "Dest. CNPJ/CPF", "Dest. IE", "Dest. indIEDest", "Dest. UF", "Dest. Mun",
                    "Item. Sequencial", "Item. Código", "Item. EAN", "Item. Descrição", "Item. NCM", "Item. CEST", "Item. CFOP", "Item. qCom", "Item. vProd", "Item. vFrete", "Item. vSeg", "Item. vDesc", "Item. vOutro",
                    "ICMS. Origem", "ICMS. CST/CSOSN", "ICMS. vBC", "ICMS. pICMS", "ICMS. vICMS", "ICMS. vBCST", "ICMS. pMVAST", "ICMS. vICMSST", "ICMS. vICMSDeson", "ICMS. vICMSSTRet", "ICMS. vICMSUFDest",
                    "IPI. cEnq", "IPI. CST", "IPI. vBC", "IPI. pIPI", "IPI. vIPI", "IPI. qUnid", "IPI. vUnid", "IPI. vIPIDevol",
                    "PIS. CST", "PIS. vBC", "PIS. pPIS", "PIS. vPIS",
                    "COFINS. CST", "COFINS. vBC", "COFINS. pCOFINS", "COFINS. vCOFINS",
                    "IBS/CBS. CST", "IBS/CBS. vBCCBS", "IBS/CBS. pCBS", "IBS/CBS. vCBS", "IBS/CBS. vBCIBS", "IBS/CBS. pIBS", "IBS/CBS. vIBS",
                    "IS. vBCIS", "IS. pIS", "IS. vIS",
                    "Nota. vNF", "Nota. vBC", "Nota. vICMS", "Nota. vBCST", "Nota. vST", "Nota. vProd_Tot", "Nota. vIPI_Tot", "Nota. vPIS_Tot", "Nota. vCOFINS_Tot"
                };

                // The same header array object is placed as row 0 of both lists. The Count > 1
                // checks further down depend on this header being there.
                entradasOmitidas.Add(cabecalho);
                saidasOmitidas.Add(cabecalho);

                // omititasEntrada and omititasSaida count documents, not rows. canceladasIgnoradas
                // and outroTomadorIgnorado count XML files skipped for those reasons and feed the
                // final message.
                int omititasEntrada = 0, omititasSaida = 0, canceladasIgnoradas = 0, outroTomadorIgnorado = 0;

                foreach (string xmlPath in todosArquivos)
                {
                    // This try covers a single XML file, so malformed XML or any extraction error
                    // is logged and the loop moves on to the next file.
                    try
                    {
                        // Elements throughout are matched by LocalName, which ignores XML
                        // namespaces. This makes the lookups work both for bare documents and for
                        // the ones wrapped with their authorization protocol.
                        XDocument xdoc = XDocument.Load(xmlPath);
                        if (xdoc.Root == null) continue;
                        XNamespace ns = xdoc.Root.GetDefaultNamespace();

                        // Any file containing an infCte element is handled as a CT-e and always
                        // ends with continue. The NF-e path below is reached only by files without
                        // infCte.
                        var cteInfNode = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "infCte");
                        if (cteInfNode != null)
                        {
                            // The Id attribute is the key with a "CTe" prefix. Removing the prefix
                            // must leave exactly 44 characters, or the file is skipped.
                            string chave = cteInfNode.Attribute("Id")?.Value?.Replace("CTe", "")?.Trim() ?? "";
                            if (string.IsNullOrEmpty(chave) || chave.Length != 44) continue;
                            chavesXml.Add(chave);
                            // Order matters: a key already declared in the SPED is skipped before
                            // the cancellation check, so declared-but-cancelled documents never
                            // raise the cancelled counter.
                            if (chavesSped.Contains(chave)) continue;
                            if (chavesCanceladasXml.Contains(chave)) { canceladasIgnoradas++; continue; }

                            var cteProt = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "protCTe");
                            if (cteProt != null)
                            {
                                var infProt = cteProt.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
                                string cStat = infProt?.Elements().FirstOrDefault(x => x.Name.LocalName == "cStat")?.Value?.Trim() ?? "";
                                string xMotivo = infProt?.Elements().FirstOrDefault(x => x.Name.LocalName == "xMotivo")?.Value ?? "";
                                // cStat 101, 151 or 155, or any protocol message containing
                                // "cancelad", is treated as a cancellation. Recording the key
                                // stops any other file with the same key from being reported.
                                if (cStat == "101" || cStat == "151" || cStat == "155" || xMotivo.IndexOf("cancelad", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    chavesCanceladasXml.Add(chave); canceladasIgnoradas++; continue;
                                }
                            }

                            var ideCte = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "ide");
                            string cteNum = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "nCT")?.Value ?? "";
                            string cteSerie = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "serie")?.Value ?? "";
                            string cteData = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "dhEmi")?.Value ?? "";
                            // dhEmi carries a time and offset after the date, so keeping the first
                            // 10 characters leaves only the date part. That date fills both the
                            // Emissão and Saída/Entrada columns of the CT-e row.
                            if (cteData.Length > 10) cteData = cteData.Substring(0, 10);
                            string cteCFOP = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "CFOP")?.Value ?? "";
                            string cteNatOp = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "natOp")?.Value ?? "";
                            string tpServ = ideCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "tpServ")?.Value ?? "";

                            var emitCte = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "emit");
                            string emitCnpjCpf = LimparDoc(emitCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                            string cteEmitIE = emitCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "IE")?.Value ?? "";
                            string cteEmitUF = emitCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderEmit")?.Elements().FirstOrDefault(e => e.Name.LocalName == "UF")?.Value ?? "";
                            string cteEmitMun = emitCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderEmit")?.Elements().FirstOrDefault(e => e.Name.LocalName == "cMun")?.Value ?? "";

                            var rem = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "rem");
                            string remCnpjCpf = LimparDoc(rem?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                            var destCte = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "dest");
                            string destCnpjCpf = LimparDoc(destCte?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                            var exped = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "exped");
                            string expedCnpjCpf = LimparDoc(exped?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                            var receb = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "receb");
                            string recebCnpjCpf = LimparDoc(receb?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);

                            // Works out the service taker's document number from the rem, dest,
                            // exped and receb numbers and the CT-e node. Only the number returned
                            // here is used below.
                            var (tomadorCnpjCpf, tomadorLabel) = ObterTomadorCte(cteInfNode, remCnpjCpf, destCnpjCpf, expedCnpjCpf, recebCnpjCpf);

                            // sou_tomador_cte is true when the CT-e's emitter is one of the SPED
                            // CNPJs. sou_tomador_dest is true when the computed taker is.
                            bool sou_tomador_cte = !string.IsNullOrEmpty(emitCnpjCpf) && meusCnpjs.Contains(emitCnpjCpf);
                            bool sou_tomador_dest = !string.IsNullOrEmpty(tomadorCnpjCpf) && meusCnpjs.Contains(tomadorCnpjCpf);

                            // A CT-e in which the taxpayer is neither emitter nor taker is counted
                            // as a third party's and skipped.
                            if (!sou_tomador_cte && !sou_tomador_dest) { outroTomadorIgnorado++; continue; }

                            bool iAmTomador = sou_tomador_cte || sou_tomador_dest;
                            if (!iAmTomador) { continue; }

                            // Marking the key as seen stops a second copy of this CT-e, for
                            // example a duplicate file in another folder, from being reported
                            // again.
                            chavesSped.Add(chave);

                            var vPrest = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "vPrest");
                            // The total service value vTPrest becomes the item value, the note
                            // value and the product total of the single CT-e row.
                            string cteVal = XmlNFe.GetNum(vPrest?.Elements().FirstOrDefault(e => e.Name.LocalName == "vTPrest"));

                            var impElem = cteInfNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "imp");
                            var icmsCTeNode = impElem?.Elements().FirstOrDefault(e => e.Name.LocalName == "ICMS");
                            // The first child of the ICMS element is the tax-situation group
                            // actually used. CST is read from it when present, otherwise CSOSN.
                            var icmsCTe = icmsCTeNode?.Elements().FirstOrDefault();
                            string cteCST = icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "CST")?.Value
                                          ?? icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "CSOSN")?.Value ?? "";
                            string cteBC = XmlNFe.GetNum(icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string ctePct = XmlNFe.GetNum(icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "pICMS"));
                            string cteVal_ICMS = XmlNFe.GetNum(icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMS"));
                            string ctePCredSN = XmlNFe.GetNum(icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "pCredSN") ?? icmsCTe?.Descendants().FirstOrDefault(e => e.Name.LocalName == "pCredSN"));
                            string cteVCredICMSSN = XmlNFe.GetNum(icmsCTe?.Elements().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN") ?? icmsCTe?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN"));

                            // Simples Nacional fallback: when no ICMS amount or rate is given but
                            // an SN credit is, the credit value and rate fill them. For example,
                            // vICMS 0 with vCredICMSSN 12.50 puts 12.50 in the ICMS column. A zero
                            // base becomes the full service value, but only if some credit field
                            // is positive.
                            if (TNum(cteVal_ICMS) == 0 && TNum(cteVCredICMSSN) > 0) cteVal_ICMS = cteVCredICMSSN;
                            if (TNum(ctePct) == 0 && TNum(ctePCredSN) > 0) ctePct = ctePCredSN;
                            if (TNum(cteBC) == 0) { if (TNum(cteVCredICMSSN) > 0 || TNum(ctePCredSN) > 0) cteBC = cteVal; }

                            // A CT-e becomes one synthetic item numbered 1, with fixed code and
                            // description texts. Columns that have no CT-e equivalent are filled
                            // with empty text or 0.
                            object[] linha = {
                                Txt(chave), Txt(cteNum), Txt(cteSerie), Txt(cteData), Txt(cteData), Txt("Autorizada"),
                                Txt(cteNatOp), Txt("CT-e"), Txt(FormatarTipoServicoCTe(tpServ)),
                                Txt(emitCnpjCpf), Txt(cteEmitIE), Txt(cteEmitUF), Txt(cteEmitMun),
                                Txt(tomadorCnpjCpf), Txt(""), Txt(""), Txt(""), Txt(""),
                                Txt("1"), Txt("FRETE"), Txt(""), Txt("SERVICO DE TRANSPORTE"), Txt(""), Txt(""), Txt(cteCFOP),
                                0d, TNum(cteVal), 0d, 0d, 0d, 0d, Txt(""),
                                Txt(cteCST), TNum(cteBC), TNum(ctePct), TNum(cteVal_ICMS), 0d, 0d, 0d, 0d, 0d, 0d,
                                Txt(""), Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, Txt(""), 0d, 0d, 0d, Txt(""), 0d, 0d, 0d,
                                Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d,
                                TNum(cteVal), TNum(cteBC), TNum(cteVal_ICMS), 0d, 0d, TNum(cteVal), 0d, 0d, 0d
                            };

                            // A CT-e row can go to both sheets when the taxpayer is both emitter
                            // and taker, and each sheet's counter then rises by one.
                            if (sou_tomador_dest) { entradasOmitidas.Add(linha); omititasEntrada++; }
                            if (sou_tomador_cte) { saidasOmitidas.Add(linha); omititasSaida++; }
                            continue;
                        }

                        // Only an infNFe carrying an Id attribute is accepted. Files with neither
                        // infCte nor such an infNFe, such as event or other XMLs, are skipped
                        // without being counted.
                        var infNFe = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFe" && x.Attribute("Id") != null);
                        if (infNFe == null) continue;

                        // Same key rules as for CT-e, except the stripped prefix is "NFe".
                        string nfeChave = infNFe.Attribute("Id")?.Value?.Replace("NFe", "")?.Trim() ?? "";
                        if (string.IsNullOrEmpty(nfeChave) || nfeChave.Length != 44) continue;
                        chavesXml.Add(nfeChave);
                        if (chavesSped.Contains(nfeChave)) continue;
                        if (chavesCanceladasXml.Contains(nfeChave)) { canceladasIgnoradas++; continue; }

                        // Same cancellation rule as for CT-e, read from protNFe/infProt.
                        var protNFe = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "protNFe");
                        if (protNFe != null)
                        {
                            var infProt = protNFe.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
                            string cStat = infProt?.Elements().FirstOrDefault(x => x.Name.LocalName == "cStat")?.Value?.Trim() ?? "";
                            string xMotivo = infProt?.Elements().FirstOrDefault(x => x.Name.LocalName == "xMotivo")?.Value ?? "";
                            if (cStat == "101" || cStat == "151" || cStat == "155" || xMotivo.IndexOf("cancelad", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                chavesCanceladasXml.Add(nfeChave); canceladasIgnoradas++; continue;
                            }
                        }

                        var emit = infNFe.Elements().FirstOrDefault(e => e.Name.LocalName == "emit");
                        string cnpjEmit = LimparDoc(emit?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);
                        var dest = infNFe.Elements().FirstOrDefault(e => e.Name.LocalName == "dest");
                        string cnpjDest = LimparDoc(dest?.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF")?.Value);

                        bool euSouEmitente   = !string.IsNullOrEmpty(cnpjEmit) && meusCnpjs.Contains(cnpjEmit);
                        bool euSouDestinatario = !string.IsNullOrEmpty(cnpjDest) && meusCnpjs.Contains(cnpjDest);
                        // An NF-e in which neither emitter nor recipient is a SPED CNPJ is skipped
                        // silently. Unlike CT-e, it has no counter of its own.
                        if (!euSouEmitente && !euSouDestinatario) continue;

                        var ide = infNFe.Elements().FirstOrDefault(e => e.Name.LocalName == "ide");
                        string tpNF = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "tpNF")?.Value ?? "";
                        // autoOuTrans covers notes whose emitter and recipient numbers are equal.
                        // tpNF "1" is treated as outgoing and "0" as incoming.
                        bool autoOuTrans = (cnpjEmit == cnpjDest) && !string.IsNullOrEmpty(cnpjEmit);
                        bool registrarEntrada = false, registrarSaida = false;
                        // Same-CNPJ notes go to one sheet only: exits for tpNF 1, entries for tpNF
                        // 0.
                        if (autoOuTrans) { if (tpNF == "1" && euSouEmitente) registrarSaida = true; else if (tpNF == "0" && euSouEmitente) registrarEntrada = true; }
                        else { if (euSouDestinatario && tpNF == "1") registrarEntrada = true; if (euSouEmitente && tpNF == "1") registrarSaida = true; if (euSouEmitente && tpNF == "0") registrarEntrada = true; }
                        // Any other combination, including an unknown tpNF, means the note is not
                        // reported.
                        if (!registrarSaida && !registrarEntrada) continue;

                        // Registered only after the direction check, so notes dropped above do not
                        // block a later copy whose classification might differ.
                        chavesSped.Add(nfeChave);

                        string nNF = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "nNF")?.Value ?? "";
                        string serie = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "serie")?.Value ?? "";
                        // Newer layouts use dhEmi/dhSaiEnt with time and offset, older ones use
                        // dEmi/dSaiEnt. The lines below cut both down to their first 10
                        // characters.
                        string dhEmi = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "dhEmi")?.Value ?? ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "dEmi")?.Value ?? "";
                        string dhSaiEnt = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "dhSaiEnt")?.Value ?? ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "dSaiEnt")?.Value ?? "";
                        if (dhEmi.Length > 10) dhEmi = dhEmi.Substring(0, 10);
                        if (dhSaiEnt.Length > 10) dhSaiEnt = dhSaiEnt.Substring(0, 10);
                        string natOp = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "natOp")?.Value ?? "";
                        string finNFe = ide?.Elements().FirstOrDefault(e => e.Name.LocalName == "finNFe")?.Value ?? "";
                        // Only notes that passed the cancellation checks get this far, so the
                        // status column is always written as authorized.
                        string situacaoNF = "Autorizada";
                        string emitIE = emit?.Elements().FirstOrDefault(e => e.Name.LocalName == "IE")?.Value ?? "";
                        string emitUF = emit?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderEmit")?.Elements().FirstOrDefault(e => e.Name.LocalName == "UF")?.Value ?? "";
                        string emitMun = emit?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderEmit")?.Elements().FirstOrDefault(e => e.Name.LocalName == "cMun")?.Value ?? "";
                        string destIE = dest?.Elements().FirstOrDefault(e => e.Name.LocalName == "IE")?.Value ?? "";
                        string indIEDest = dest?.Elements().FirstOrDefault(e => e.Name.LocalName == "indIEDest")?.Value ?? "";
                        string destUF = dest?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderDest")?.Elements().FirstOrDefault(e => e.Name.LocalName == "UF")?.Value ?? "";
                        string destMun = dest?.Elements().FirstOrDefault(e => e.Name.LocalName == "enderDest")?.Elements().FirstOrDefault(e => e.Name.LocalName == "cMun")?.Value ?? "";

                        // Note-level totals come from ICMSTot. They are repeated in the last nine
                        // columns of every item row of the note.
                        var icmsTot = infNFe.Descendants().FirstOrDefault(e => e.Name.LocalName == "ICMSTot");
                        string vNF = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vNF"));
                        string vBC = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                        string vICMS = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMS"));
                        string vBCST = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBCST"));
                        string vST = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vST"));
                        string vProd = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vProd"));
                        string vIPI = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vIPI"));
                        string vPIS = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vPIS"));
                        string vCOFINS = XmlNFe.GetNum(icmsTot?.Elements().FirstOrDefault(e => e.Name.LocalName == "vCOFINS"));

                        var dets = infNFe.Elements().Where(e => e.Name.LocalName == "det").ToList();
                        // A note with no det items still produces one row marked SEM_ITENS, with
                        // all item and tax columns empty or zero and only the header totals
                        // filled.
                        if (!dets.Any())
                        {
                            object[] linhaVazia = { Txt(nfeChave), Txt(nNF), Txt(serie), Txt(dhEmi), Txt(dhSaiEnt), Txt(situacaoNF), Txt(natOp), Txt(FormatarTipoNF(tpNF)), Txt(FormatarFinalidadeNFe(finNFe)), Txt(cnpjEmit), Txt(emitIE), Txt(emitUF), Txt(emitMun), Txt(cnpjDest), Txt(destIE), Txt(indIEDest), Txt(destUF), Txt(destMun), Txt("1"), Txt("SEM_ITENS"), Txt(""), Txt(""), Txt(""), Txt(""), Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, Txt(""), Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, Txt(""), Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, Txt(""), 0d, 0d, 0d, Txt(""), 0d, 0d, 0d, Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, TNum(vNF), TNum(vBC), TNum(vICMS), TNum(vBCST), TNum(vST), TNum(vProd), TNum(vIPI), TNum(vPIS), TNum(vCOFINS) };
                            if (registrarSaida) { saidasOmitidas.Add(linhaVazia); omititasSaida++; }
                            if (registrarEntrada) { entradasOmitidas.Add(linhaVazia); omititasEntrada++; }
                            continue;
                        }

                        // Soma base e ICMS dos itens (considerando o crédito do Simples Nacional) para completar os totais da nota
                        double somaBcItens = 0;
                        // First pass over the items. It only adds up the base and ICMS that each
                        // item would show after the Simples Nacional fallbacks, so that zero
                        // header totals can be replaced.
                        double somaIcmsItens = 0;

                        foreach (var det in dets)
                        {
                            // The first child of imposto/ICMS is the tax group for this item.
                            // pCredSN and vCredICMSSN are looked up as direct children first and
                            // then anywhere below it.
                            var icmsItem = det.Elements().FirstOrDefault(e => e.Name.LocalName == "imposto")?.Elements().FirstOrDefault(e => e.Name.LocalName == "ICMS")?.Elements().FirstOrDefault();

                            string vBCitem = XmlNFe.GetNum(icmsItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string vICMSitem = XmlNFe.GetNum(icmsItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMS"));
                            string pCredSNitem = XmlNFe.GetNum(icmsItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "pCredSN")
                                                               ?? icmsItem?.Descendants().FirstOrDefault(e => e.Name.LocalName == "pCredSN"));
                            string vCredSNitem = XmlNFe.GetNum(icmsItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN")
                                                               ?? icmsItem?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN"));

                            var prodItem = det.Elements().FirstOrDefault(e => e.Name.LocalName == "prod");
                            string prod = XmlNFe.GetNum(prodItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vProd"));
                            string frete = XmlNFe.GetNum(prodItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vFrete"));
                            string seg = XmlNFe.GetNum(prodItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vSeg"));
                            string desc = XmlNFe.GetNum(prodItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vDesc"));
                            string outro = XmlNFe.GetNum(prodItem?.Elements().FirstOrDefault(e => e.Name.LocalName == "vOutro"));

                            double icmsItemVal = TNum(vICMSitem);
                            double credSN = TNum(vCredSNitem);
                            double aliqSN = TNum(pCredSNitem);
                            double bcItemVal = TNum(vBCitem);
                            double prodVal = TNum(prod);

                            // An explicit SN credit wins over a rate-based estimate. For example,
                            // with prod 1000, desc 100 and frete 50, the base is 950, and with
                            // pCredSN 2.5 and no credit the ICMS becomes 23.75.
                            if (icmsItemVal == 0 && credSN > 0) icmsItemVal = credSN;
                            else if (icmsItemVal == 0 && aliqSN > 0)
                            {
                                double baseItem = prodVal - TNum(desc) + TNum(frete) + TNum(seg) + TNum(outro);
                                // If discounts push the computed base to zero or below, the plain
                                // product value is used instead.
                                if (baseItem <= 0) baseItem = prodVal;
                                if (baseItem > 0) icmsItemVal = Math.Round(baseItem * (aliqSN / 100.0), 2);
                            }

                            if (bcItemVal == 0)
                            {
                                if (credSN > 0 || aliqSN > 0)
                                {
                                    double baseItem = prodVal - TNum(desc) + TNum(frete) + TNum(seg) + TNum(outro);
                                    if (baseItem <= 0) baseItem = prodVal;
                                    // A last resort when even the product value is not positive:
                                    // the base is rebuilt from credit and rate. For example, a
                                    // credit of 25 at 2.5% gives 1000.
                                    if (baseItem <= 0 && aliqSN > 0) baseItem = credSN / (aliqSN / 100.0);
                                    bcItemVal = baseItem;
                                }
                            }

                            somaIcmsItens += icmsItemVal;
                            somaBcItens += bcItemVal;
                        }

                        // Header totals are replaced only when they are zero. A non-zero vBC or
                        // vICMS from ICMSTot is always kept as given, and the sums are written
                        // with two decimals and a dot separator.
                        if (TNum(vBC) == 0 && somaBcItens > 0)
                        {
                            vBC = somaBcItens.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (TNum(vICMS) == 0 && somaIcmsItens > 0)
                        {
                            vICMS = somaIcmsItens.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        }

                        // Cada nota conta uma única vez, mesmo com vários itens
                        bool contouEntrada = false, contouSaida = false;

                        // Second pass over the items: builds one row per item using the same
                        // fallbacks as the first pass, but writes the results into that item's own
                        // columns.
                        foreach (var det in dets)
                        {
                            // The item number normally comes from the nItem attribute of det. A
                            // child element of the same name is the fallback.
                            string nItem = det.Attribute("nItem")?.Value ?? det.Elements().FirstOrDefault(e => e.Name.LocalName == "nItem")?.Value ?? "";

                            var prodNode = det.Elements().FirstOrDefault(e => e.Name.LocalName == "prod");
                            string cProd = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "cProd")?.Value ?? "";
                            string cEAN = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "cEAN")?.Value ?? "";
                            string xProd = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "xProd")?.Value ?? "";
                            string ncm = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "NCM")?.Value ?? "";
                            string cest = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CEST")?.Value ?? "";
                            string cfop = prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CFOP")?.Value ?? "";
                            string qCom = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "qCom"));
                            string prod = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vProd"));
                            string frete = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vFrete"));
                            string seg = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vSeg"));
                            string desc = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vDesc"));
                            string outro = XmlNFe.GetNum(prodNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vOutro"));

                            var impostoNode = det.Elements().FirstOrDefault(e => e.Name.LocalName == "imposto");
                            var icmsNode = impostoNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "ICMS")?.Elements().FirstOrDefault();
                            string orig = icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "orig")?.Value ?? "";
                            string cstIcms = icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CST")?.Value
                                             ?? icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CSOSN")?.Value ?? "";
                            string vBCitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string pICMSitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "pICMS"));
                            string vICMSitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMS"));
                            string vBCSTitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBCST"));
                            string pMVASTitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "pMVAST"));
                            string vICMSSTitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMSST"));
                            string vICMSDesonItem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMSDeson"));
                            string vICMSSTRetItem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMSSTRet"));
                            // The interstate destination ICMS lives in a separate ICMSUFDest
                            // group, so it is searched anywhere under imposto rather than in the
                            // ICMS group.
                            string vICMSUFDestItem = XmlNFe.GetNum(impostoNode?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ICMSUFDest")?.Elements().FirstOrDefault(e => e.Name.LocalName == "vICMSUFDest"));
                            string pCredSNitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "pCredSN")
                                                               ?? icmsNode?.Descendants().FirstOrDefault(e => e.Name.LocalName == "pCredSN"));
                            string vCredSNitem = XmlNFe.GetNum(icmsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN")
                                                               ?? icmsNode?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vCredICMSSN"));

                            double icmsVal = TNum(vICMSitem);
                            double credSN = TNum(vCredSNitem);
                            double aliqIcms = TNum(pICMSitem);
                            double aliqSN = TNum(pCredSNitem);
                            double bcVal = TNum(vBCitem);
                            double prodVal = TNum(prod);
                            double freteVal = TNum(frete);
                            double segVal = TNum(seg);
                            double descVal = TNum(desc);
                            double outroVal = TNum(outro);

                            // Simples Nacional: completa ICMS, alíquota e base a partir do crédito informado no item
                            if (icmsVal == 0 && credSN > 0) vICMSitem = vCredSNitem;
                            else if (icmsVal == 0 && aliqSN > 0)
                            {
                                double baseItem = prodVal - descVal + freteVal + segVal + outroVal;
                                if (baseItem <= 0) baseItem = prodVal;
                                if (baseItem > 0)
                                {
                                    double icmsCalc = Math.Round(baseItem * (aliqSN / 100.0), 2);
                                    if (icmsCalc > 0) vICMSitem = icmsCalc.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }

                            // A missing ICMS rate takes the SN rate. Failing that, it is derived
                            // as credit divided by base times 100, rounded to four decimals. For
                            // example, a credit of 30 on a base of 1000 gives 3.0000.
                            if (aliqIcms == 0 && aliqSN > 0) pICMSitem = pCredSNitem;
                            else if (aliqIcms == 0 && credSN > 0)
                            {
                                // Unlike the other fallbacks, this rate derivation prefers the
                                // item's own declared vBC when it is positive.
                                double baseItem = bcVal > 0 ? bcVal : prodVal - descVal + freteVal + segVal + outroVal;
                                if (baseItem <= 0) baseItem = prodVal;
                                if (baseItem > 0)
                                {
                                    double aliqCalc = Math.Round(credSN / baseItem * 100.0, 4);
                                    if (aliqCalc > 0) pICMSitem = aliqCalc.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }

                            // A missing base is filled only when an SN credit or rate exists. It
                            // follows the same chain as the first pass, so the item rows add up to
                            // the header base written there.
                            if (bcVal == 0)
                            {
                                if (credSN > 0 || aliqSN > 0)
                                {
                                    double baseItem = prodVal - descVal + freteVal + segVal + outroVal;
                                    if (baseItem <= 0) baseItem = prodVal;
                                    if (baseItem <= 0 && aliqSN > 0) baseItem = credSN / (aliqSN / 100.0);
                                    if (baseItem > 0) vBCitem = baseItem.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }

                            var ipiNode = impostoNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "IPI");
                            string cEnq = ipiNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "cEnq")?.Value ?? "";
                            // IPI values come from whichever of the IPITrib, IPIINT or IPINT
                            // groups appears first. cEnq sits directly under IPI.
                            var ipiTrib = ipiNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "IPITrib" || e.Name.LocalName == "IPIINT" || e.Name.LocalName == "IPINT");
                            string cstIpi = ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "CST")?.Value ?? "";
                            string vBCIpi = XmlNFe.GetNum(ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string pIPIitem = XmlNFe.GetNum(ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "pIPI"));
                            string vIPIitem = XmlNFe.GetNum(ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "vIPI"));
                            string qUnidItem = XmlNFe.GetNum(ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "qUnid"));
                            string vUnidItem = XmlNFe.GetNum(ipiTrib?.Elements().FirstOrDefault(e => e.Name.LocalName == "vUnid"));
                            string vIPIDevolItem = XmlNFe.GetNum(impostoNode?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vIPIDevol"));

                            // PIS and COFINS, like ICMS, keep their values inside a single
                            // situation-specific child group, so the first child is used.
                            var pisNode = impostoNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "PIS")?.Elements().FirstOrDefault();
                            string cstPis = pisNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CST")?.Value ?? "";
                            string vBCPis = XmlNFe.GetNum(pisNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string pPISitem = XmlNFe.GetNum(pisNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "pPIS"));
                            string vPISitem = XmlNFe.GetNum(pisNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vPIS"));

                            var cofinsNode = impostoNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "COFINS")?.Elements().FirstOrDefault();
                            string cstCofins = cofinsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "CST")?.Value ?? "";
                            string vBCCofins = XmlNFe.GetNum(cofinsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vBC"));
                            string pCOFINSitem = XmlNFe.GetNum(cofinsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "pCOFINS"));
                            string vCOFINSitem = XmlNFe.GetNum(cofinsNode?.Elements().FirstOrDefault(e => e.Name.LocalName == "vCOFINS"));

                            // Item row in header order. The IBS/CBS and IS columns are written as
                            // empty text and zeros.
                            object[] linhaItem = {
                                Txt(nfeChave), Txt(nNF), Txt(serie), Txt(dhEmi), Txt(dhSaiEnt), Txt(situacaoNF), Txt(natOp), Txt(FormatarTipoNF(tpNF)), Txt(FormatarFinalidadeNFe(finNFe)), Txt(cnpjEmit), Txt(emitIE), Txt(emitUF), Txt(emitMun), Txt(cnpjDest), Txt(destIE), Txt(indIEDest), Txt(destUF), Txt(destMun),
                                Txt(nItem), Txt(cProd), Txt(cEAN), Txt(xProd), Txt(ncm), Txt(cest), Txt(cfop),
                                TNum(qCom), TNum(prod), TNum(frete), TNum(seg), TNum(desc), TNum(outro),
                                Txt(orig), Txt(cstIcms),
                                TNum(vBCitem), TNum(pICMSitem), TNum(vICMSitem),
                                TNum(vBCSTitem), TNum(pMVASTitem), TNum(vICMSSTitem), TNum(vICMSDesonItem), TNum(vICMSSTRetItem),
                                TNum(vICMSUFDestItem),
                                Txt(cEnq), Txt(cstIpi), TNum(vBCIpi), TNum(pIPIitem), TNum(vIPIitem), TNum(qUnidItem), TNum(vUnidItem), TNum(vIPIDevolItem),
                                Txt(cstPis), TNum(vBCPis), TNum(pPISitem), TNum(vPISitem),
                                Txt(cstCofins), TNum(vBCCofins), TNum(pCOFINSitem), TNum(vCOFINSitem),
                                Txt(""), 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d,
                                TNum(vNF), TNum(vBC), TNum(vICMS), TNum(vBCST), TNum(vST), TNum(vProd), TNum(vIPI), TNum(vPIS), TNum(vCOFINS)
                            };

                            // The same row object can go to both lists. The contou flags make each
                            // note raise each sheet's counter only once, however many items it
                            // has.
                            if (registrarEntrada)
                            {
                                entradasOmitidas.Add(linhaItem);
                                if (!contouEntrada) { omititasEntrada++; contouEntrada = true; }
                            }
                            if (registrarSaida)
                            {
                                saidasOmitidas.Add(linhaItem);
                                if (!contouSaida) { omititasSaida++; contouSaida = true; }
                            }
                        }
                    }
                    catch (Exception ex) { LorleNia.Utils.Logger.LogError(ex, "Erro ao processar arquivo XML: " + xmlPath); }
                }

                // All keys seen on disk are passed as single-column dictionaries under "Chave
                // NFe", together with the parsed C100/C190/D100/D190/0150 records and empty lists
                // for the other inputs. The result is the data for the SPED_Sem_XML sheet.
                var spedSemXml = ProcessarXmlNaoEscriturado(chavesXml.Select(c => new Dictionary<string, string> { ["Chave NFe"] = c }).ToList(), new List<Dictionary<string, string>>(),
                    regsSped["C100"], regsSped["C190"], regsSped["D100"], regsSped["D190"], new List<Dictionary<string, string>>(), regsSped["0150"]);

                bool temResultados = false;
                object xl = ExcelDnaUtil.Application;
                dynamic wb = null;
                // A workbook is created only when there is something to write. Each omitted list
                // counts as non-empty only beyond its header row.
                if (entradasOmitidas.Count > 1 || saidasOmitidas.Count > 1 || spedSemXml.Count > 0)
                    wb = ((dynamic)xl).Workbooks.Add();

                // temResultados chooses between the summary message and the all-clear message. It
                // is set only when at least one sheet is generated.
                if (entradasOmitidas.Count > 1) { temResultados = true; GerarAbaXML(wb, "XML_Omitidos_Entradas", entradasOmitidas); }
                if (saidasOmitidas.Count > 1) { temResultados = true; GerarAbaXML(wb, "XML_Omitidos_Saidas", saidasOmitidas); }
                if (spedSemXml.Count > 0) { temResultados = true; GerarRelatorioAuditoria(wb, spedSemXml, "SPED_Sem_XML"); }

                if (wb != null)
                {
                    try
                    {
                        ((dynamic)xl).DisplayAlerts = false;
                        foreach (dynamic ws in wb.Worksheets) { if (ws.Name != "XML_Omitidos_Entradas" && ws.Name != "XML_Omitidos_Saidas" && ws.Name != "SPED_Sem_XML") { if (wb.Worksheets.Count > 1) ws.Delete(); } }
                        ((dynamic)xl).DisplayAlerts = true;
                    }
                    catch { }
                }

                // The cancelled and third-party lines appear in the message only when their
                // counters are above zero.
                string msgCancelados = canceladasIgnoradas > 0 ? $"\n- Cancelados ignorados: {canceladasIgnoradas} XML(s)" : "";
                string msgTerceiros  = outroTomadorIgnorado > 0 ? $"\n- CT-e de terceiros (não tomador) ignorados: {outroTomadorIgnorado} XML(s)" : "";
                if (temResultados)
                    MessageBox.Show($"Auditoria concluída!\n\nFaltantes no SPED:\n- Entradas Omitidas: {omititasEntrada} XML(s)\n- Saídas Omitidas: {omititasSaida} XML(s){msgCancelados}{msgTerceiros}\n\nFaltantes na pasta de XML:\n- Documentos do SPED sem XML: {spedSemXml.Select(l => l[1]).Distinct().Count()}", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Parabéns! Todos os XMLs auditados constam no SPED Fiscal (ou não pertencem ao CNPJ do SPED)." + msgCancelados + msgTerceiros, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors raised outside the per-file try blocks, such as in Excel automation or
                // report building, end up here. The audit then stops and the user is pointed to
                // the log.
                LorleNia.Utils.Logger.LogError(ex, "Erro ao executar auditoria de XML Nao Escriturado.");
                MessageBox.Show("Ocorreu um erro ao realizar a auditoria. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
