/*
 * Imports NF-e XML files from a folder the user picks, splits their items into entry and exit rows
 * for the active Excel workbook, and collects NF-e events into a third table. The company is
 * identified from the CNPJs the workbook already holds, or from a CNPJ or 8-digit root typed by
 * the user when there are none. Each file is parsed once, and each note key is accepted once per
 * run. Events are deduplicated by key, type and sequence, and items by note key plus item number,
 * against what the target sheets already contain. ICMS figures that come as zero are filled in
 * from Simples Nacional credit fields. Per-file failures are logged and skipped, and the rows are
 * written to the sheets only after every file has been read.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML
{
    internal static partial class XmlNFe
    {
        /// <summary>
        /// Entry point of the whole import. The only interaction is a folder dialog, an optional
        /// CNPJ prompt, and a final summary or error message box.
        /// </summary>
        public static void ExecutarImportacaoNFe()
        {
            // Catches anything the per-file handler does not, such as a failure while reading the
            // workbook or writing the sheets, so the user gets a message box instead of an
            // unhandled exception inside Excel.
            try
            {
                // The dialog is disposed at the end of the using block. The whole import runs
                // inside it, so the selected path is read while the dialog object is still alive.
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Selecione a pasta raiz contendo os arquivos XML da NFe";
                    fbd.ShowNewFolderButton = false;

                    // Cancelling the folder choice ends the import before Excel is touched.
                    if (fbd.ShowDialog() != DialogResult.OK) return;

                    // The Excel object model is reached late-bound through ExcelDna, so every call
                    // on these objects is resolved at run time. When no workbook is open, a new
                    // one is created so that the later lookups and sheet writes have a target.
                    dynamic excelApp  = ExcelDna.Integration.ExcelDnaUtil.Application;
                    dynamic activeWb  = excelApp.ActiveWorkbook;
                    if (activeWb == null)
                        activeWb = excelApp.Workbooks.Add();

                    // When this set is empty, the typed CNPJ or root decides ownership of each
                    // note. Otherwise the typed value stays empty and is ignored.
                    HashSet<string> cnpjsEmpresa = ObterCnpjsEmpresa(activeWb);
                    string         raizEmpresaDigitada = "";
                    if (cnpjsEmpresa.Count == 0)
                    {
                        string input = ShowInputDialog(
                            "Nenhum SPED carregado na memória (Reg_0000 não encontrado).\n" +
                            "Digite o CNPJ (ou a raiz de 8 dígitos) da empresa para separar Entradas e Saídas:",
                            "CNPJ da Empresa");

                        // A blank or cancelled prompt stops the import here, before any file is
                        // read.
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            MessageBox.Show("Operação cancelada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // Dots, slashes and hyphens are removed so a formatted CNPJ becomes its 14
                        // digits. A typed 8-digit root stays as it is, and the two lengths are
                        // treated differently further down.
                        raizEmpresaDigitada = input.Trim().Replace(".", "").Replace("/", "").Replace("-", "");
                    }

                    // Subfolders are searched too, so every .xml file anywhere under the chosen
                    // folder is considered, whether it is a note or an event.
                    string[] files = Directory.GetFiles(fbd.SelectedPath, "*.xml", SearchOption.AllDirectories);

                    // The result comes back as dynamic and is converted to HashSet<string> at run
                    // time on the next line. If the object is not that type, the conversion throws
                    // and the outer catch reports it.
                    dynamic chavesCanceladasDyn = ObterChavesCanceladas(activeWb, files);
                    HashSet<string> chavesCanceladas = chavesCanceladasDyn;

                    var dadosEntradasList = new List<object[]>();
                    var dadosSaidasList   = new List<object[]>();
                    var dadosEventosList  = new List<object[]>();

                    // These sets are preloaded with the item keys already on each sheet and then
                    // grow during the run. A key is the note key plus "_" plus the item number, so
                    // re-importing the same folder adds no duplicate rows.
                    HashSet<string> chavesExistentesEntradas = LerChavesExistentesNFe("NFe_Entradas");
                    HashSet<string> chavesExistentesSaidas   = LerChavesExistentesNFe("NFe_Saidas");
                    // Holds note keys across both sheets. It is checked per file, so a second file
                    // carrying the same note key is skipped entirely, and the skip is counted in
                    // nfePulados.
                    HashSet<string> chavesUnicifadasGlobaisNFe = LerChavesUnicasNFeGlobais();
                    int nfePulados = 0;

                    // Event keys have the form note key, type and sequence joined by "_", and they
                    // also grow as events are accepted in this run.
                    HashSet<string> eventosExistentes = LerChavesExistentesEventos();
                    int eventosIgnorados = 0;
                    int itensIgnorados = 0;

                    // 78 columns: note header, emitter, recipient, item, ICMS, IPI, PIS, COFINS,
                    // IBS/CBS, IS and note totals. Every row built below must keep this exact
                    // order and count. The same array instance is row 0 of both lists.
                    object[] headerEntradas = {
                        "Chave NFe", "Número", "Série", "Emissão", "Saída/Entrada", "Situação NF", "Nat. Op", "Tipo NF", "Finalidade",
                        "Emit. CNPJ/CPF", "Emit. IE", "Emit. UF", "Emit. Mun",
                        "Dest. CNPJ/CPF", "Dest. IE", "Dest. indIEDest", "Dest. UF", "Dest. Mun",
                        "Item. Sequencial", "Item. Código", "Item. EAN", "Item. Descrição", "Item. NCM", "Item. CEST", "Item. CFOP", "Item. qCom", "Item. vProd", "Item. vFrete", "Item. vSeg", "Item. vDesc", "Item. vOutro",
                        "ICMS. Origem", "ICMS. CST/CSOSN", "ICMS. vBC", "ICMS. pICMS", "ICMS. vICMS", "ICMS. vBCST", "ICMS. pMVAST", "ICMS. vICMSST", "ICMS. vICMSDeson", "ICMS. vICMSSTRet", "ICMS. vICMSUFDest",
                        "IPI. cEnq", "IPI. CST", "IPI. vBC", "IPI. pIPI", "IPI. vIPI", "IPI. qUnid", "IPI. vUnid", "IPI. vIPIDevol",
                        "PIS. CST", "PIS. vBC", "PIS. pPIS", "PIS. vPIS",
                        "COFINS. CST", "COFINS. vBC", "COFINS. pCOFINS", "COFINS. vCOFINS",
                        "IBS/CBS. CST", "IBS/CBS. vBCCBS", "IBS/CBS. pCBS", "IBS/CBS. vCBS", "IBS/CBS. vBCIBS", "IBS/CBS. pIBS", "IBS/CBS. vIBS",
                        "IS. vBCIS", "IS. pIS", "IS. vIS",
                        "Nota. vNF", "Nota. vBC", "Nota. vICMS", "Nota. vBCST", "Nota. vST", "Nota. vProd_Tot", "Nota. vIPI_Tot", "Nota. vPIS_Tot", "Nota. vCOFINS_Tot", "Nota. NFref"
                    };
                    dadosEntradasList.Add(headerEntradas);
                    dadosSaidasList.Add(headerEntradas);

                    // Index 0 of each list is its header, which is why the writes below need Count
                    // > 1 and the summary subtracts 1.
                    dadosEventosList.Add(new object[]{"Chave NFe", "Data Evento", "Tipo Evento", "Descrição Evento", "Seq. Evento", "CNPJ/CPF Autor"});

                    foreach (string f in files)
                    {
                        // A bad or unreadable file is logged in the matching catch and the loop
                        // moves on. Items appended from that file before the exception stay in the
                        // lists.
                        try
                        {
                            XDocument doc  = XDocument.Load(f);
                            // Elements are looked up in the root's default namespace, so documents
                            // whose elements use a prefixed namespace find no infNFe or infEvento
                            // and add no rows. A document without a root gives a null namespace
                            // and is skipped.
                            XNamespace ns  = doc.Root?.GetDefaultNamespace();
                            if (ns == null) continue;

                            // A file is checked for both a note and an event. An event-only file
                            // still passes through the event branch before the note section is
                            // skipped.
                            XElement infNFe    = doc.Descendants(ns + "infNFe").FirstOrDefault();
                            XElement infEvento = doc.Descendants(ns + "infEvento").FirstOrDefault();

                            if (infNFe != null)
                            {
                                // The Id attribute holds "NFe" followed by the key. Removing "NFe"
                                // leaves the bare key, which is the same value later used as the
                                // first column.
                                string chDup = infNFe.Attribute("Id")?.Value?.Replace("NFe", "") ?? "";
                                if (!string.IsNullOrEmpty(chDup))
                                {
                                    // A duplicate skips the whole file, including any event it
                                    // also contains, because the event branch comes after this
                                    // check.
                                    if (chavesUnicifadasGlobaisNFe.Contains(chDup))
                                    {
                                        nfePulados++;
                                        continue;
                                    }
                                    chavesUnicifadasGlobaisNFe.Add(chDup);
                                }
                            }

                            if (infEvento != null)
                            {
                                string chNFe  = infEvento.Element(ns + "chNFe")?.Value ?? "";
                                string tpEven = infEvento.Element(ns + "tpEvento")?.Value ?? "";
                                string nSeq   = infEvento.Element(ns + "nSeqEvento")?.Value ?? "";
                                // For example, note key K, event type T and sequence 1 give
                                // "K_T_1". Missing elements become empty strings, so incomplete
                                // events can still collide with each other on the same key.
                                string k      = chNFe + "_" + tpEven + "_" + nSeq;

                                if (eventosExistentes.Contains(k))
                                {
                                    eventosIgnorados++;
                                }
                                else
                                {
                                    eventosExistentes.Add(k);
                                    string dtEvento  = infEvento.Element(ns + "dhEvento")?.Value ?? "";
                                    string autor     = infEvento.Element(ns + "CNPJ")?.Value ?? infEvento.Element(ns + "CPF")?.Value ?? "";
                                    string descOrigEvento = infEvento.Element(ns + "detEvento")?.Element(ns + "descEvento")?.Value ?? "";
                                    // A description from the type-code lookup takes priority. The
                                    // descEvento text inside the XML is used only when the lookup
                                    // returns null or empty.
                                    string descEvento = ObterDescricaoEvento(tpEven);
                                    if (string.IsNullOrEmpty(descEvento)) descEvento = descOrigEvento;

                                    dadosEventosList.Add(new object[]{chNFe, dtEvento, tpEven, descEvento, nSeq, autor});
                                }
                            }

                            // Past this point only notes are handled. Files with just an event
                            // have already contributed their row.
                            if (infNFe == null) continue;

                            string chave   = infNFe.Attribute("Id")?.Value?.Replace("NFe", "") ?? "";
                            // Status comes only from the cancelled-key set. A key absent from it
                            // is reported as "Autorizada".
                            string situacao = chavesCanceladas.Contains(chave) ? "Cancelada" : "Autorizada";

                            XElement ide  = infNFe.Element(ns + "ide");
                            string tpNF   = ide?.Element(ns + "tpNF")?.Value ?? "";
                            // Referenced documents are reduced to one value each: an NF-e or CT-e
                            // key, or the nNF of a paper or producer note. Empty ones are dropped
                            // and the rest are joined with "; " into the last column.
                            string chavesRef = ide == null ? "" : string.Join("; ", ide.Elements(ns + "NFref")
                                .Select(r => r.Element(ns + "refNFe")?.Value ??
                                             r.Element(ns + "refCTe")?.Value ??
                                             r.Element(ns + "refNFP")?.Element(ns + "nNF")?.Value ??
                                             r.Element(ns + "refNF")?.Element(ns + "nNF")?.Value ??
                                             "")
                                .Where(v => !string.IsNullOrEmpty(v)));

                            XElement emit    = infNFe.Element(ns + "emit");
                            // CNPJ is preferred over CPF. When neither exists, the value is empty,
                            // and an empty string never matches the company in the checks below.
                            string emitCnpj  = emit?.Element(ns + "CNPJ")?.Value ?? emit?.Element(ns + "CPF")?.Value ?? "";

                            XElement dest    = infNFe.Element(ns + "dest");
                            string destCnpj  = dest?.Element(ns + "CNPJ")?.Value ?? dest?.Element(ns + "CPF")?.Value ?? "";

                            bool pertenceEmpresa = false;
                            // Ownership is tested only on the first 8 digits, the CNPJ root, so
                            // any branch of the company counts. A note where neither party shares
                            // a root is dropped.
                            if (cnpjsEmpresa.Any())
                            {
                                pertenceEmpresa = cnpjsEmpresa.Any(c =>
                                    emitCnpj.StartsWith(c.Substring(0, 8)) || destCnpj.StartsWith(c.Substring(0, 8)));
                            }
                            else if (!string.IsNullOrEmpty(raizEmpresaDigitada))
                            {
                                // A typed value shorter than 8 digits is used whole as a prefix.
                                // For example, "1234" accepts any CNPJ beginning with those
                                // digits.
                                string raiz = raizEmpresaDigitada.Length >= 8
                                    ? raizEmpresaDigitada.Substring(0, 8) : raizEmpresaDigitada;
                                pertenceEmpresa = emitCnpj.StartsWith(raiz) || destCnpj.StartsWith(raiz);
                            }

                            if (!pertenceEmpresa) continue;

                            bool isEmit = false, isDest = false;
                            // Role detection is stricter than ownership. With workbook CNPJs the
                            // match must be exact, and with a typed value it is exact only when 14
                            // digits were typed. With a typed root, a prefix match is enough.
                            if (cnpjsEmpresa.Any())
                            {
                                isEmit = cnpjsEmpresa.Contains(emitCnpj);
                                isDest = cnpjsEmpresa.Contains(destCnpj);
                            }
                            else if (!string.IsNullOrEmpty(raizEmpresaDigitada) && raizEmpresaDigitada.Length == 14)
                            {
                                isEmit = emitCnpj == raizEmpresaDigitada;
                                isDest = destCnpj == raizEmpresaDigitada;
                            }
                            else if (!string.IsNullOrEmpty(raizEmpresaDigitada))
                            {
                                string r2 = raizEmpresaDigitada.Length >= 8 ? raizEmpresaDigitada.Substring(0, 8) : raizEmpresaDigitada;
                                isEmit = emitCnpj.StartsWith(r2);
                                isDest = destCnpj.StartsWith(r2);
                            }

                            // Self-billing means emitter and recipient have the same document.
                            // Such notes follow the note's own tpNF and go to only one sheet.
                            bool ehAutoFaturamento = (emitCnpj == destCnpj && !string.IsNullOrEmpty(emitCnpj));
                            bool catEntrada = false;
                            bool catSaida   = false;

                            if (ehAutoFaturamento)
                            {
                                if (tpNF == "1" && isEmit)      catSaida   = true;
                                else if (tpNF == "0" && isEmit) catEntrada = true;
                            }
                            else
                            {
                                // tpNF "1" is an outgoing note and "0" an incoming one. For
                                // example, an outgoing note between two company CNPJs sets both
                                // isEmit and isDest, so it becomes an entry for the recipient and
                                // an exit for the emitter, and lands on both sheets.
                                if (isDest && tpNF == "1")     catEntrada = true;
                                if (isEmit && tpNF == "1")      catSaida   = true;
                                if (isEmit && tpNF == "0")      catEntrada = true;
                            }

                            // A note can belong to the company by root and still match no role.
                            // This happens when a typed 14-digit CNPJ differs from both parties,
                            // or when the company is only the recipient on a tpNF "0" note. Such
                            // notes are skipped without being counted.
                            if (!catEntrada && !catSaida) continue;

                            string nNF    = ide?.Element(ns + "nNF")?.Value ?? "";
                            string serie  = ide?.Element(ns + "serie")?.Value ?? "";
                            string dhEmi  = ide?.Element(ns + "dhEmi")?.Value ?? "";
                            // Only the first 10 characters, the yyyy-MM-dd part of the timestamp,
                            // are kept. They are reformatted as dd/MM/yyyy when they parse, and
                            // otherwise left as the raw text.
                            string dataEmi = dhEmi.Length >= 10 ? dhEmi.Substring(0, 10) : dhEmi;
                            if (DateTime.TryParse(dataEmi, out DateTime dtE))
                                dataEmi = dtE.ToString("dd/MM/yyyy");

                            string dhSaiEnt  = ide?.Element(ns + "dhSaiEnt")?.Value ?? "";
                            string dataSaida = dhSaiEnt.Length >= 10 ? dhSaiEnt.Substring(0, 10) : dhSaiEnt;
                            if (DateTime.TryParse(dataSaida, out DateTime dtS))
                                dataSaida = dtS.ToString("dd/MM/yyyy");

                            string natOp   = ide?.Element(ns + "natOp")?.Value ?? "";
                            string finNFe  = ide?.Element(ns + "finNFe")?.Value ?? "";
                            // Tipo and Finalidade codes are turned into labels by helpers of the
                            // SPED x XML cross-check, so both features label notes the same way.
                            string tpNFStr = LorleNia.Auditorias.CruzamentoSpedXml.FormatarTipoNF(tpNF);
                            string finNFeStr = LorleNia.Auditorias.CruzamentoSpedXml.FormatarFinalidadeNFe(finNFe);
                            
                            string emitIE  = emit?.Element(ns + "IE")?.Value ?? "";
                            string emitUF  = emit?.Element(ns + "enderEmit")?.Element(ns + "UF")?.Value ?? "";
                            string emitMun = emit?.Element(ns + "enderEmit")?.Element(ns + "cMun")?.Value ?? "";

                            string destIE    = dest?.Element(ns + "IE")?.Value ?? "";
                            string destIndIE = dest?.Element(ns + "indIEDest")?.Value ?? "";
                            string destUF    = dest?.Element(ns + "enderDest")?.Element(ns + "UF")?.Value ?? "";
                            string destMun   = dest?.Element(ns + "enderDest")?.Element(ns + "cMun")?.Value ?? "";

                            // The note totals are repeated on every item row of the note, so
                            // summing these columns across rows counts the note once per item.
                            XElement icmsTot  = infNFe.Element(ns + "total")?.Element(ns + "ICMSTot");
                            string nVNF       = GetNum(icmsTot?.Element(ns + "vNF"));
                            string nVNFvBC    = GetNum(icmsTot?.Element(ns + "vBC"));
                            string nVNFvICMS  = GetNum(icmsTot?.Element(ns + "vICMS"));
                            string nVNFvBCST  = GetNum(icmsTot?.Element(ns + "vBCST"));
                            string nVNFvST    = GetNum(icmsTot?.Element(ns + "vST"));
                            string nVNFvProd  = GetNum(icmsTot?.Element(ns + "vProd"));
                            string nVNFvIPI   = GetNum(icmsTot?.Element(ns + "vIPI"));
                            string nVNFvPIS   = GetNum(icmsTot?.Element(ns + "vPIS"));
                            string nVNFvCOFINS= GetNum(icmsTot?.Element(ns + "vCOFINS"));

                            var dets = infNFe.Elements(ns + "det").ToList();
                            
                            // A note without det elements still gets one row, under item key
                            // "chave_0". The 60 item and tax columns are empty, and the header and
                            // totals columns are filled.
                            if (!dets.Any())
                            {
                                string chaveItemVazio = chave + "_0";
                                if (catEntrada)
                                {
                                    if (!chavesExistentesEntradas.Contains(chaveItemVazio))
                                    {
                                        chavesExistentesEntradas.Add(chaveItemVazio);
                                        dadosEntradasList.Add(new object[]{
                                            chave, nNF, serie, dataEmi, dataSaida, situacao, natOp, tpNFStr, finNFeStr,
                                            emitCnpj, emitIE, emitUF, emitMun, destCnpj, destIE, destIndIE, destUF, destMun,
                                            "", "", "", "", "", "", "", "", "", "", "", "", "",
                                            "", "", "", "", "", "", "", "", "", "", "",
                                            "", "", "", "", "", "", "", "",
                                            "", "", "", "",
                                            "", "", "", "",
                                            "", "", "", "", "", "", "",
                                            "", "", "",
                                            nVNF, nVNFvBC, nVNFvICMS, nVNFvBCST, nVNFvST, nVNFvProd, nVNFvIPI, nVNFvPIS, nVNFvCOFINS, chavesRef
                                        });
                                    } else { itensIgnorados++; }
                                }
                                if (catSaida)
                                {
                                    if (!chavesExistentesSaidas.Contains(chaveItemVazio))
                                    {
                                        chavesExistentesSaidas.Add(chaveItemVazio);
                                        dadosSaidasList.Add(new object[]{
                                            chave, nNF, serie, dataEmi, dataSaida, situacao, natOp, tpNFStr, finNFeStr,
                                            emitCnpj, emitIE, emitUF, emitMun, destCnpj, destIE, destIndIE, destUF, destMun,
                                            "", "", "", "", "", "", "", "", "", "", "", "", "",
                                            "", "", "", "", "", "", "", "", "", "", "",
                                            "", "", "", "", "", "", "", "",
                                            "", "", "", "",
                                            "", "", "", "",
                                            "", "", "", "", "", "", "",
                                            "", "", "",
                                            nVNF, nVNFvBC, nVNFvICMS, nVNFvBCST, nVNFvST, nVNFvProd, nVNFvIPI, nVNFvPIS, nVNFvCOFINS, chavesRef
                                        });
                                    } else { itensIgnorados++; }
                                }
                                // Empty notes are finished here. Both item passes below run only
                                // when there are items.
                                continue;
                            }

                            // The first pass only adds up ICMS base and value per item, using the
                            // same fallbacks as the second pass. The sums fill note totals that
                            // came as zero.
                            double somaBaseItens = 0;
                            double somaValItens  = 0;
                            foreach (var det in dets)
                            {
                                // The ICMS element wraps a single group such as a CST or CSOSN
                                // variant, so the first child is that group. The credit fields are
                                // searched directly and then at any depth inside it.
                                var icmsNode = det.Element(ns + "imposto")?.Element(ns + "ICMS")?.Elements().FirstOrDefault();
                                string bcStr = GetNum(icmsNode?.Element(ns + "vBC"));
                                string valStr = GetNum(icmsNode?.Element(ns + "vICMS"));

                                var pCredSNNode = icmsNode?.Element(ns + "pCredSN") ?? icmsNode?.Descendants(ns + "pCredSN").FirstOrDefault();
                                string pCredStr = GetNum(pCredSNNode);
                                var vCreditNode = icmsNode?.Element(ns + "vCredICMSSN") ?? icmsNode?.Descendants(ns + "vCredICMSSN").FirstOrDefault();
                                string valCreditStr = GetNum(vCreditNode);

                                var prod = det.Element(ns + "prod");
                                string vProdStr   = GetNum(prod?.Element(ns + "vProd"));
                                string vFreteStr  = GetNum(prod?.Element(ns + "vFrete"));
                                string vSegStr    = GetNum(prod?.Element(ns + "vSeg"));
                                string vDescStr   = GetNum(prod?.Element(ns + "vDesc"));
                                string vOutroStr  = GetNum(prod?.Element(ns + "vOutro"));

                                double valicms = ParseDbl(valStr);
                                double creditICMS = ParseDbl(valCreditStr);
                                double pCredDbl = ParseDbl(pCredStr);
                                double bcDbl = ParseDbl(bcStr);
                                double vProdDbl = ParseDbl(vProdStr);
                                double vFreteDbl = ParseDbl(vFreteStr);
                                double vSegDbl = ParseDbl(vSegStr);
                                double vDescDbl = ParseDbl(vDescStr);
                                double vOutroDbl = ParseDbl(vOutroStr);

                                // When vICMS is zero, the Simples Nacional credit value is used.
                                // If that is missing too, the rate is applied to the item base.
                                // For example, vProd 1000 minus vDesc 50 plus vFrete 20 gives 970,
                                // and at pCredSN 2.5 that is 24.25.
                                if (valicms == 0 && creditICMS > 0) {
                                    valicms = creditICMS;
                                } else if (valicms == 0 && pCredDbl > 0) {
                                    double bcItem = vProdDbl - vDescDbl + vFreteDbl + vSegDbl + vOutroDbl;
                                    if (bcItem <= 0) bcItem = vProdDbl;
                                    if (bcItem > 0) valicms = Math.Round(bcItem * (pCredDbl / 100.0), 2);
                                }

                                // The base is estimated only when there is a credit value or a
                                // rate. If the computed item total is not positive, vProd is used,
                                // and as a last resort the base is rebuilt from credit divided by
                                // rate: credit 30 at 2.5% gives 1200.
                                if (bcDbl == 0) {
                                    if (creditICMS > 0 || pCredDbl > 0) {
                                        double bcItem = vProdDbl - vDescDbl + vFreteDbl + vSegDbl + vOutroDbl;
                                        if (bcItem <= 0) bcItem = vProdDbl;
                                        if (bcItem <= 0 && pCredDbl > 0) bcItem = creditICMS / (pCredDbl / 100.0);
                                        bcDbl = bcItem;
                                    }
                                }
                                somaBaseItens += bcDbl;
                                somaValItens  += valicms;
                            }

                            // Note totals are replaced only when the XML total is zero and the
                            // item sums are positive. They are written with two decimals in pt-BR
                            // format, for example 970 as "970,00".
                            if (ParseDbl(nVNFvBC) == 0 && somaBaseItens > 0)
                                nVNFvBC = somaBaseItens.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                            if (ParseDbl(nVNFvICMS) == 0 && somaValItens > 0)
                                nVNFvICMS = somaValItens.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

                        // The second pass builds the rows. It runs only after the totals above are
                        // final, so every row of the note carries the same adjusted totals.
                        foreach (var det in dets)
                        {
                            // nItem is read as an attribute first and then as a child element. If
                            // both are missing, the key becomes "chave_" and every unnumbered item
                            // of the note collides on it.
                            string nItem = det.Attribute("nItem")?.Value ?? det.Element(ns + "nItem")?.Value ?? "";
                            string chaveItem = chave + "_" + nItem;
                            bool saiEntrada = false;
                            bool saiSaida = false;

                            // The two "sai" flags mean "leave this item out of that sheet". An
                            // item is left out of a sheet when the note does not belong there or
                            // the key already exists. New keys are recorded here, before the row
                            // is built.
                            if (catEntrada)
                            {
                                if (chavesExistentesEntradas.Contains(chaveItem)) saiEntrada = true;
                                else chavesExistentesEntradas.Add(chaveItem);
                            }
                            else saiEntrada = true;

                            if (catSaida)
                            {
                                if (chavesExistentesSaidas.Contains(chaveItem)) saiSaida = true;
                                else chavesExistentesSaidas.Add(chaveItem);
                            }
                            else saiSaida = true;

                            // Only items left out of both sheets are counted as ignored. An item
                            // that is new on one sheet and present on the other is added to the
                            // first and not counted.
                            if (saiEntrada && saiSaida)
                            {
                                itensIgnorados++;
                                continue;
                            }

                            XElement prod = det.Element(ns + "prod");
                            string cProd   = prod?.Element(ns + "cProd")?.Value ?? "";
                            string cEAN    = prod?.Element(ns + "cEAN")?.Value ?? "";
                            string xProd   = prod?.Element(ns + "xProd")?.Value ?? "";
                            string NCM     = prod?.Element(ns + "NCM")?.Value ?? "";
                            string CEST    = prod?.Element(ns + "CEST")?.Value ?? "";
                            string CFOP    = prod?.Element(ns + "CFOP")?.Value ?? "";
                            string qCom    = GetNum(prod?.Element(ns + "qCom"));
                            string vProd   = GetNum(prod?.Element(ns + "vProd"));
                            string vFrete  = GetNum(prod?.Element(ns + "vFrete"));
                            string vSeg    = GetNum(prod?.Element(ns + "vSeg"));
                            string vDesc   = GetNum(prod?.Element(ns + "vDesc"));
                            string vOutro  = GetNum(prod?.Element(ns + "vOutro"));

                            var imposto   = det.Element(ns + "imposto");
                            var icms      = imposto?.Element(ns + "ICMS")?.Elements().FirstOrDefault();
                            string icmsOrig = icms?.Element(ns + "orig")?.Value ?? "";
                            // The CST and CSOSN codes share one column. CST is taken first, and
                            // CSOSN is used when CST is absent.
                            string icmsCST  = icms?.Element(ns + "CST")?.Value ?? icms?.Element(ns + "CSOSN")?.Value ?? "";
                            string icmsvBC  = GetNum(icms?.Element(ns + "vBC"));
                            string icmspICMS= GetNum(icms?.Element(ns + "pICMS"));
                            string icmsvICMS= GetNum(icms?.Element(ns + "vICMS"));
                            string icmsvBCST= GetNum(icms?.Element(ns + "vBCST"));
                            string icmspMVAST= GetNum(icms?.Element(ns + "pMVAST"));
                            string icmsvICMSST= GetNum(icms?.Element(ns + "vICMSST"));
                            string icmsvDeson= GetNum(icms?.Element(ns + "vICMSDeson"));
                            string icmsvRet  = GetNum(icms?.Element(ns + "vICMSSTRet"));
                            string vICMSUFDest = GetNum(imposto?.Element(ns + "ICMSUFDest")?.Element(ns + "vICMSUFDest"));
                            var pCredSNNode2   = icms?.Element(ns + "pCredSN") ?? icms?.Descendants(ns + "pCredSN").FirstOrDefault();
                            string pCredSN     = GetNum(pCredSNNode2);
                            var vCredNode2     = icms?.Element(ns + "vCredICMSSN") ?? icms?.Descendants(ns + "vCredICMSSN").FirstOrDefault();
                            string vCredICMSSN = GetNum(vCredNode2);

                            // -------- Recalcular valores de ICMS zerados a partir do crédito do Simples Nacional --------
                            double valicms = ParseDbl(icmsvICMS);
                            double creditICMS = ParseDbl(vCredICMSSN);
                            double pICMSDbl = ParseDbl(icmspICMS);
                            double pCredDbl = ParseDbl(pCredSN);
                            double bcDbl = ParseDbl(icmsvBC);
                            double vProdDbl = ParseDbl(vProd);
                            double vFreteDbl = ParseDbl(vFrete);
                            double vSegDbl = ParseDbl(vSeg);
                            double vDescDbl = ParseDbl(vDesc);
                            double vOutroDbl = ParseDbl(vOutro);

                            // The recalculation mirrors the first pass but rewrites the displayed
                            // strings. The credit value string is copied as it is, while a value
                            // computed from the rate is written as a two-decimal pt-BR number and
                            // only when it is positive.
                            if (valicms == 0 && creditICMS > 0) {
                                icmsvICMS = vCredICMSSN;
                            } else if (valicms == 0 && pCredDbl > 0) {
                                double bcItem = vProdDbl - vDescDbl + vFreteDbl + vSegDbl + vOutroDbl;
                                if (bcItem <= 0) bcItem = vProdDbl;
                                if (bcItem > 0) {
                                    double im = Math.Round(bcItem * (pCredDbl / 100.0), 2);
                                    if (im > 0) icmsvICMS = im.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                                }
                            }
                            // The rate is filled from pCredSN when present. Otherwise it is
                            // derived from credit over base with four decimals: credit 30 on base
                            // 1000 gives 3 percent, shown as "3,0000".
                            if (pICMSDbl == 0 && pCredDbl > 0) {
                                icmspICMS = pCredSN;
                            } else if (pICMSDbl == 0 && creditICMS > 0) {
                                double baseAliq = bcDbl > 0 ? bcDbl : vProdDbl - vDescDbl + vFreteDbl + vSegDbl + vOutroDbl;
                                if (baseAliq <= 0) baseAliq = vProdDbl;
                                if (baseAliq > 0) {
                                    double aliq = Math.Round(creditICMS / baseAliq * 100.0, 4);
                                    if (aliq > 0) icmspICMS = aliq.ToString("F4", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                                }
                            }
                            // This uses the same base fallback as the first pass, so the row's
                            // ICMS base agrees with what went into the note total. A non-positive
                            // result leaves the original string.
                            if (bcDbl == 0 && (creditICMS > 0 || pCredDbl > 0)) {
                                double bcItem = vProdDbl - vDescDbl + vFreteDbl + vSegDbl + vOutroDbl;
                                if (bcItem <= 0) bcItem = vProdDbl;
                                if (bcItem <= 0 && pCredDbl > 0) bcItem = creditICMS / (pCredDbl / 100.0);
                                if (bcItem > 0) icmsvBC = bcItem.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                            }

                            XElement ipi   = imposto?.Element(ns + "IPI");
                            string ipicEnq = ipi?.Element(ns + "cEnq")?.Value ?? "";
                            // Only the IPITrib group carries base, rate and value. IPIINT and
                            // IPINT are tried as alternatives and supply at most the CST, and
                            // vIPIDevol is read directly from imposto.
                            var ipigroup   = ipi?.Element(ns + "IPITrib") ?? ipi?.Element(ns + "IPIINT") ?? ipi?.Element(ns + "IPINT");
                            string ipiCST  = ipigroup?.Element(ns + "CST")?.Value ?? "";
                            string ipivBC  = GetNum(ipigroup?.Element(ns + "vBC"));
                            string ipipIPI = GetNum(ipigroup?.Element(ns + "pIPI"));
                            string ipivIPI = GetNum(ipigroup?.Element(ns + "vIPI"));
                            string ipiqUnid= GetNum(ipigroup?.Element(ns + "qUnid"));
                            string ipivUnid= GetNum(ipigroup?.Element(ns + "vUnid"));
                            string ipiDevol= GetNum(imposto?.Element(ns + "vIPIDevol"));

                            // PIS and COFINS each wrap one variant group, such as rate, quantity,
                            // non-taxed or other. The first child is taken, so variants lacking a
                            // field leave that column empty.
                            var pisGroup   = imposto?.Element(ns + "PIS")?.Elements().FirstOrDefault();
                            string pisCST  = pisGroup?.Element(ns + "CST")?.Value ?? "";
                            string pisvBC  = GetNum(pisGroup?.Element(ns + "vBC"));
                            string pispPIS = GetNum(pisGroup?.Element(ns + "pPIS"));
                            string pisvPIS = GetNum(pisGroup?.Element(ns + "vPIS"));

                            var cofinsGroup = imposto?.Element(ns + "COFINS")?.Elements().FirstOrDefault();
                            string cofinsCST = cofinsGroup?.Element(ns + "CST")?.Value ?? "";
                            string cofinsvBC = GetNum(cofinsGroup?.Element(ns + "vBC"));
                            string cofinspCOF= GetNum(cofinsGroup?.Element(ns + "pCOFINS"));
                            string cofinsvCOF= GetNum(cofinsGroup?.Element(ns + "vCOFINS"));

                            // Montar a array base
                            object[] itemRow = {
                                chave, nNF, serie, dataEmi, dataSaida, situacao, natOp, tpNFStr, finNFeStr,
                                emitCnpj, emitIE, emitUF, emitMun,
                                destCnpj, destIE, destIndIE, destUF, destMun,
                                nItem, cProd, cEAN, xProd, NCM, CEST, CFOP, qCom, vProd, vFrete, vSeg, vDesc, vOutro,
                                icmsOrig, icmsCST, icmsvBC, icmspICMS, icmsvICMS, icmsvBCST, icmspMVAST, icmsvICMSST, icmsvDeson, icmsvRet, vICMSUFDest,
                                ipicEnq, ipiCST, ipivBC, ipipIPI, ipivIPI, ipiqUnid, ipivUnid, ipiDevol,
                                pisCST, pisvBC, pispPIS, pisvPIS,
                                cofinsCST, cofinsvBC, cofinspCOF, cofinsvCOF,
                                "", "", "", "", "", "", "", "", "", "",
                                nVNF, nVNFvBC, nVNFvICMS, nVNFvBCST, nVNFvST, nVNFvProd, nVNFvIPI, nVNFvPIS, nVNFvCOFINS, chavesRef
                            };

                            // The same array instance goes to both lists when the item is new on
                            // both sheets. Changing a row in one list after this point would
                            // change it in the other.
                            if (!saiEntrada) dadosEntradasList.Add(itemRow);
                            if (!saiSaida)   dadosSaidasList.Add(itemRow);
                        }
                    }
                    catch (Exception exNfe)
                    {
                        // The file path is logged with the exception so the failing file can be
                        // found. Nothing is shown to the user for a single bad file.
                        LorleNia.Utils.Logger.LogError(exNfe, "Erro ao processar arquivo NFe: " + f);
                    }
                }

                // A sheet is written only when its list holds more than the header row, so an
                // import that finds nothing for a sheet leaves that sheet untouched.
                if (dadosEntradasList.Count > 1) EscreverNoExcel("NFe_Entradas", dadosEntradasList);
                if (dadosSaidasList.Count > 1)   EscreverNoExcel("NFe_Saidas", dadosSaidasList);
                if (dadosEventosList.Count > 1)  EscreverNoExcel("ImpEventos", dadosEventosList);

                // The counts are the rows added in this run. For entries and exits these are item
                // rows, not notes, and a note with no items counts as one row.
                string msg = $"Importação concluída!\n\n" +
                             $"Itens Entradas importados: {dadosEntradasList.Count - 1}\n" +
                             $"Itens Saídas importados: {dadosSaidasList.Count - 1}\n" +
                             $"Eventos importados: {dadosEventosList.Count - 1}";
                             
                // The two "ignored" lines appear only when at least one item or event was skipped
                // as already existing. Duplicate files counted in nfePulados are not reported.
                if (itensIgnorados > 0) msg += $"\n\nItens ignorados (já existentes): {itensIgnorados}";
                if (eventosIgnorados > 0) msg += $"\nEventos ignorados (já existentes): {eventosIgnorados}";

                MessageBox.Show(msg, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            }
            catch (Exception exPrincipal)
            {
                // Logs the full exception and shows only its message to the user. Files read
                // before the failure may have been parsed, but any sheet write not yet reached
                // does not happen.
                LorleNia.Utils.Logger.LogError(exPrincipal, "Erro geral na importação de NFe");
                MessageBox.Show("Erro ao importar arquivos XML: " + exPrincipal.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
