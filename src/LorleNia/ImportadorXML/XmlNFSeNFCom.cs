/*
 * Imports NFCom and NFS-e XML files from a chosen folder tree into an Excel sheet. Each entry
 * point asks for a folder, loads every *.xml beneath it, reads fields by local name so namespaces
 * do not matter, and collects one object[] row per document. Files that fail to load are skipped.
 * The rows go to EscreverAba, which passes headers and rows to the shared report styler. The Elem,
 * Desc and Val helpers turn missing elements into null or empty strings, and ToDec turns them into
 * zero, so the extraction chains need no null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML
{
    internal static class XmlNFSeNFCom
    {
        // ===== NFCom =====

        public static void ExecutarImportacaoNFCom()
        {
            // Folder choice, loading and sheet writing all sit inside one try. A failure outside
            // the per-file loop, such as an unreadable directory or an Excel error, is logged and
            // shown instead of escaping to the caller.
            try
            {
                string pasta = Dialogos.SelecionarPasta("Selecione a pasta com os XMLs de NFCom (Modelo 62)");
                if (string.IsNullOrEmpty(pasta)) return;

                // AllDirectories makes the search recursive, so XMLs in nested subfolders are
                // included.
                var arquivos = Directory.GetFiles(pasta, "*.xml", SearchOption.AllDirectories);
                if (arquivos.Length == 0)
                {
                    MessageBox.Show("Nenhum arquivo XML encontrado na pasta selecionada.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var linhas = new List<object[]>();

                foreach (var arquivo in arquivos)
                {
                    // A file that is not well-formed or throws while being read is skipped by the
                    // empty catch, and rows from the other files are kept.
                    try
                    {
                        var doc = XDocument.Load(arquivo);
                        // Only the first infNFCom in document order is read, in any namespace, so
                        // each file adds at most one row.
                        var infNFCom = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFCom");
                        if (infNFCom == null) continue;

                        // Every occurrence of "NFCom" is removed from the Id attribute, and a
                        // missing Id gives an empty key rather than null.
                        string chave = (infNFCom.Attribute("Id")?.Value ?? "").Replace("NFCom", "").Trim();

                        var ide = Elem(infNFCom, "ide");
                        var emit = Elem(infNFCom, "emit");
                        var dest = Elem(infNFCom, "dest");
                        var total = Elem(infNFCom, "total");

                        // dest and total may be absent: Val returns "" for a null parent, so
                        // missing totals become zero through ToDec instead of skipping the file.
                        if (ide == null || emit == null) continue;

                        string mod = Val(ide, "mod");
                        string serie = Val(ide, "serie");
                        string nNF = Val(ide, "nNF");
                        string dhEmi = Val(ide, "dhEmi");
                        string cnpjEmit = Val(emit, "CNPJ");
                        string razEmit = Val(emit, "xNome");
                        // Uses the recipient's CNPJ when it is non-empty, otherwise the CPF, and
                        // an empty string when there is no dest element.
                        string docDest = dest != null ? ((Val(dest, "CNPJ") != "") ? Val(dest, "CNPJ") : Val(dest, "CPF")) : "";
                        string razDest = dest != null ? Val(dest, "xNome") : "";
                        // VL_SERV comes from vProd, and VL_BC_ICMS and VL_ICMS come from vBC and
                        // vICMS inside ICMSTot. PIS, COFINS and vNF are direct children of total.
                        decimal vServ = ToDec(Val(total, "vProd"));
                        decimal vIcms = ToDec(Val(Elem(total, "ICMSTot"), "vBC"));
                        decimal vIcmsV = ToDec(Val(Elem(total, "ICMSTot"), "vICMS"));
                        decimal vPis = ToDec(Val(total, "vPIS"));
                        decimal vCof = ToDec(Val(total, "vCOFINS"));
                        decimal vNF = ToDec(Val(total, "vNF"));

                        // The order of these elements must match the header array given to
                        // EscreverAba, with the six decimals at indexes 9 to 14.
                        linhas.Add(new object[]
                        {
                            chave, mod, serie, nNF, dhEmi, cnpjEmit, razEmit,
                            docDest, razDest, vServ, vIcms, vIcmsV, vPis, vCof, vNF
                        });
                    }
                    catch { }
                }

                if (linhas.Count == 0)
                {
                    MessageBox.Show("Nenhum XML de NFCom (infNFCom) válido encontrado.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                EscreverAba("ImpNFCom",
                    new[] { "CHV_NFCOM", "MOD", "SERIE", "NUM_DOC", "DH_EMI", "CNPJ_EMIT",
                            "RAZAO_EMIT", "DOC_DEST", "RAZAO_DEST", "VL_SERV", "VL_BC_ICMS", "VL_ICMS", "VL_PIS", "VL_COFINS", "VL_DOC" },
                    linhas, primeiraColunaMoeda: 9);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao importar XMLs de NFCom.");
                MessageBox.Show("Erro ao importar NFCom: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ===== NFS-e — implementado com namespace wildcard (não depende de NS) =====

        public static void ExecutarImportacaoNFSe()
        {
            try
            {
                string pasta = Dialogos.SelecionarPasta("Selecione a pasta com os XMLs de NFS-e");
                if (string.IsNullOrEmpty(pasta)) return;

                var arquivos = Directory.GetFiles(pasta, "*.xml", SearchOption.AllDirectories);
                if (arquivos.Length == 0)
                {
                    MessageBox.Show("Nenhum arquivo XML encontrado na pasta selecionada.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var linhas = new List<object[]>();

                foreach (var arquivo in arquivos)
                {
                    try
                    {
                        var doc = XDocument.Load(arquivo);

                        // Busca InfNfse em qualquer namespace
                        var infNfseElements = doc.Descendants()
                            .Where(e => e.Name.LocalName.Equals("InfNfse", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // Unlike NFCom, every InfNfse found becomes its own row, so one file can
                        // add several. Rows added before an exception in the same file are kept.
                        foreach (var inf in infNfseElements)
                        {
                            // ===== DADOS DA NFS-e =====
                            string numNfse = Val(inf, "Numero");
                            // Each field tries one element name and falls back to a second when
                            // the first is missing or empty, so two XML layouts are read by the
                            // same code.
                            if (string.IsNullOrEmpty(numNfse)) numNfse = Val(inf, "nNFSe");

                            string dataEmissao = Val(inf, "DataEmissao");
                            if (string.IsNullOrEmpty(dataEmissao)) dataEmissao = Val(inf, "dhProc");

                            string codVerificacao = Val(inf, "CodigoVerificacao");

                            // ===== PRESTADOR =====
                            var prestador = Elem(inf, "PrestadorServico")
                                         ?? Elem(inf, "Prestador")
                                         ?? Elem(inf, "emit");

                            // The provider is searched for only among InfNfse's direct children,
                            // while its CpfCnpj wrapper may sit at any depth. The first non-empty
                            // value of Cnpj, Cpf, CNPJ and CPF is used.
                            string cnpjPrest = FirstNonEmpty(
                                Val(Desc(prestador, "CpfCnpj"), "Cnpj"),
                                Val(Desc(prestador, "CpfCnpj"), "Cpf"),
                                Val(prestador, "CNPJ"),
                                Val(prestador, "CPF")
                            );
                            string razaoPrest = FirstNonEmpty(
                                Val(prestador, "RazaoSocial"),
                                Val(prestador, "xNome")
                            );

                            // ===== TOMADOR =====
                            var tomador = Desc(inf, "TomadorServico")
                                       ?? Desc(inf, "Tomador")
                                       ?? Desc(inf, "toma");

                            // Unlike the provider, the taker is found with Desc at any depth below
                            // InfNfse, and the first match in document order is used.
                            string cnpjTomad = FirstNonEmpty(
                                Val(Desc(tomador, "CpfCnpj"), "Cnpj"),
                                Val(Desc(tomador, "CpfCnpj"), "Cpf"),
                                Val(tomador, "CNPJ"),
                                Val(tomador, "CPF")
                            );
                            string razaoTomad = FirstNonEmpty(
                                Val(tomador, "RazaoSocial"),
                                Val(tomador, "xNome")
                            );

                            // ===== SERVIÇO =====
                            var servico = Desc(inf, "Servico")
                                       ?? Desc(inf, "serv");

                            // When ItemListaServico or Discriminacao is missing or empty, cTribNac
                            // or xDescServ is read from the first cServ found anywhere under the
                            // service element.
                            string itemLista = FirstNonEmpty(
                                Val(servico, "ItemListaServico"),
                                Val(Desc(servico, "cServ"), "cTribNac")
                            );
                            string discriminacao = FirstNonEmpty(
                                Val(servico, "Discriminacao"),
                                Val(Desc(servico, "cServ"), "xDescServ")
                            );

                            // ===== VALORES =====
                            decimal vServ = ToDec(FirstNonEmpty(Desc(inf, "ValorServicos")?.Value, Desc(inf, "vServ")?.Value));
                            // The values are read with Desc across the whole InfNfse, using raw
                            // untrimmed text. FirstNonEmpty treats null and empty text as missing,
                            // and ToDec turns unparseable text into zero.
                            decimal vIss = ToDec(FirstNonEmpty(Desc(inf, "ValorIss")?.Value, Desc(inf, "vISSQN")?.Value));
                            decimal vPis = ToDec(FirstNonEmpty(Desc(inf, "ValorPis")?.Value, Desc(inf, "vPIS")?.Value));
                            decimal vCof = ToDec(FirstNonEmpty(Desc(inf, "ValorCofins")?.Value, Desc(inf, "vCOFINS")?.Value));
                            decimal vLiquido = ToDec(FirstNonEmpty(Desc(inf, "ValorLiquidoNfse")?.Value, Desc(inf, "vLiq")?.Value));

                            // If neither ValorLiquidoNfse nor vLiq gives a non-zero value, the net
                            // value falls back to the service total. For example, a missing net
                            // with vServ 150.00 gives VL_LIQUIDO 150.00.
                            if (vLiquido == 0) vLiquido = vServ;

                            linhas.Add(new object[]
                            {
                                numNfse, dataEmissao, codVerificacao,
                                cnpjPrest, razaoPrest, cnpjTomad, razaoTomad,
                                itemLista, discriminacao,
                                vServ, vIss, vPis, vCof, vLiquido
                            });
                        }
                    }
                    catch { }
                }

                if (linhas.Count == 0)
                {
                    MessageBox.Show("Nenhum XML de NFS-e válido encontrado na pasta selecionada.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                EscreverAba("ImpNFSe",
                    new[] { "NUM_NFSE", "DATA_EMISSAO", "COD_VERIFICACAO", "CNPJ_PRESTADOR", "RAZAO_PRESTADOR",
                            "CNPJ_TOMADOR", "RAZAO_TOMADOR", "ITEM_LISTA_SERV", "DISCRIMINACAO",
                            "VL_SERVICOS", "VL_ISS", "VL_PIS", "VL_COFINS", "VL_LIQUIDO" },
                    linhas, primeiraColunaMoeda: 9);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao importar XMLs de NFS-e.");
                MessageBox.Show("Erro ao importar NFS-e: " + ex.Message, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ===== ESCRITA EM ABA — PADRÃO RELATORIOS =====

        private static void EscreverAba(string nomeAba, string[] headers, List<object[]> linhas, int primeiraColunaMoeda)
        {
            dynamic app = ExcelDnaUtil.Application;
            // When no workbook is active, a new one is added to receive the report.
            dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();

            // Currency columns run from primeiraColunaMoeda + 1 through headers.Length. For NFCom,
            // 15 headers and 9 give columns 10 to 15; for NFS-e, 14 headers give 10 to 14.
            int[] colunasMoeda = Enumerable.Range(primeiraColunaMoeda + 1, headers.Length - primeiraColunaMoeda).ToArray();
            // The title drops "Imp" from the sheet name and upper-cases the rest, so "ImpNFCom"
            // becomes "NFCOM". The subtitle formats the row count with thousand separators.
            LorleNia.Utils.EstiloRelatorioDorririo.AplicarRelatorioPadrao(
                wb, nomeAba,
                "LORLENIA - IMPORTAÇÃO " + nomeAba.Replace("Imp", "").ToUpperInvariant(),
                $"{linhas.Count:N0} documento(s) importado(s) dos XMLs",
                headers, linhas, colunasMoeda: colunasMoeda
            );

            MessageBox.Show($"Importação concluída! {linhas.Count} documento(s) importado(s) na aba '{nomeAba}'.",
                "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ===== HELPERS =====

        private static XElement Elem(XElement parent, string localName)
        {
            if (parent == null) return null;
            // Only direct children are searched, matching local names case-insensitively, so
            // namespaces and letter case are ignored. A null parent gives null, which lets calls
            // be chained.
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement Desc(XElement parent, string localName)
        {
            if (parent == null) return null;
            // Searches every level below parent and returns the first match in document order.
            return parent.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
        }

        private static string Val(XElement parent, string localName)
        {
            // Gives the trimmed text of a direct child, or an empty string when the parent or
            // child is missing, never null.
            return Elem(parent, localName)?.Value?.Trim() ?? "";
        }

        private static string FirstNonEmpty(params string[] vals)
        {
            return vals.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        }

        private static decimal ToDec(string s)
        {
            // Parsing uses the invariant culture, so "1234.56" gives 1234.56 whatever the
            // machine's locale. Null, empty or unparseable text gives 0.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
        }
    }
}
