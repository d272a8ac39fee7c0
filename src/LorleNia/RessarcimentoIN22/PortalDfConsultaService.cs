/*
 * Collects NF-e items for a list of access keys from up to three sources in order: the SQLite
 * cache, local XML files, and finally one portal request per key still missing. Each source fills
 * only keys the earlier ones did not. New results are saved back to the cache when it is enabled.
 * LerItensNfe turns any NF-e XML into flat items and is used for both local files and portal
 * responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LorleNia.RessarcimentoIN22
{
    /// <summary>
    /// Obtém os itens das NF-e de cada chave: do cache SQLite (quando ativo), dos XMLs da pasta local
    /// e, por último, do Portal SEFAZ-DF com o token da sessão. O endereço do portal vem da
    /// configuração LORLENIA_PORTAL_DF_URL.
    /// </summary>
    internal class PortalDfConsultaService
    {
        /// <summary>
        /// The environment variable overrides the built-in portal address. A trailing slash is
        /// removed before "/nfe/{chave}" is appended.
        /// </summary>
        private static string UrlPortal =>
            (Environment.GetEnvironmentVariable("LORLENIA_PORTAL_DF_URL") ?? "https://ww1.receita.fazenda.df.gov.br/dec/").TrimEnd('/');

        /// <summary>
        /// Returns the items found per key and an error message for each key the portal could not
        /// supply. Both dictionaries ignore key case.
        /// </summary>
        public async Task<(Dictionary<string, List<NfeItemPortal>>, Dictionary<string, string>)> ConsultarChavesAsync(
            List<string> chaves, RessarcimentoConfig cfg, string pastaXmls, Action<int, int, string> progresso, Action<string> log, CancellationToken ct)
        {
            var documentos = new Dictionary<string, List<NfeItemPortal>>(StringComparer.OrdinalIgnoreCase);
            var erros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (cfg.UsarCacheSqlite)
            {
                foreach (var kv in PortalDfCacheDb.ObterEmLote(chaves)) documentos[kv.Key] = kv.Value;
                log($"Cache SQLite: {documentos.Count} de {chaves.Count} chave(s).");
            }

            if (!string.IsNullOrWhiteSpace(pastaXmls) && Directory.Exists(pastaXmls))
            {
                var locais = new Dictionary<string, List<NfeItemPortal>>(StringComparer.OrdinalIgnoreCase);
                foreach (var arq in Directory.GetFiles(pastaXmls, "*.xml", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var itens = LerItensNfe(XDocument.Load(arq));
                        // A file is used only when its first item's key is in the request and was
                        // not already found in the cache. If several files share a key, the last
                        // one read wins. Files that fail to parse are logged and skipped.
                        if (itens.Count > 0 && chaves.Contains(itens[0].ChaveNfe, StringComparer.OrdinalIgnoreCase) && !documentos.ContainsKey(itens[0].ChaveNfe))
                            locais[itens[0].ChaveNfe] = itens;
                    }
                    catch (Exception ex) { log($"XML ignorado ({Path.GetFileName(arq)}): {ex.Message}"); }
                }
                foreach (var kv in locais) documentos[kv.Key] = kv.Value;
                if (cfg.UsarCacheSqlite && locais.Count > 0) PortalDfCacheDb.SalvarLote(locais);
                log($"XMLs locais: {locais.Count} chave(s).");
            }

            // Only keys that are still missing reach the portal. If every key was found locally,
            // no HTTP client is created.
            var faltantes = chaves.Where(c => !documentos.ContainsKey(c)).ToList();
            if (faltantes.Count == 0) return (documentos, erros);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // The same session token is sent with every request.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.TokenPortalDf);
            for (int i = 0; i < faltantes.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                string chave = faltantes[i];
                progresso(i, faltantes.Count, $"Consultando Portal DF: {i + 1} de {faltantes.Count}...");
                // At least one attempt is made even when MaxTentativas is zero or negative.
                for (int tentativa = 1; tentativa <= Math.Max(1, cfg.MaxTentativas); tentativa++)
                {
                    try
                    {
                        var resp = await http.GetAsync($"{UrlPortal}/nfe/{chave}", ct);
                        // A refused token or a missing NF-e ends the retries for that key at once,
                        // since retrying would get the same answer.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                        {
                            erros[chave] = "Token do Portal DF recusado (sessão expirada ou inválida).";
                            break;
                        }
                        if (resp.StatusCode == HttpStatusCode.NotFound)
                        {
                            erros[chave] = "NF-e não localizada no Portal DF.";
                            break;
                        }
                        // Any other failing status throws here, so it is recorded in the catch
                        // below and retried.
                        resp.EnsureSuccessStatusCode();
                        var itens = LerItensNfe(XDocument.Parse(await resp.Content.ReadAsStringAsync()));
                        documentos[chave] = itens;
                        // Removes an error left by an earlier failed attempt, so that a later
                        // success leaves no error behind.
                        erros.Remove(chave);
                        if (cfg.UsarCacheSqlite) PortalDfCacheDb.SalvarChave(chave, itens);
                        break;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
                    {
                        // The filter catches HttpClient timeouts, which throw
                        // OperationCanceledException while ct is not cancelled. It lets a user
                        // cancellation propagate out of the method.
                        erros[chave] = "Falha na consulta ao Portal DF: " + ex.Message;
                    }
                    // No pause follows the last attempt. For example, with 3 attempts there are at
                    // most 2 pauses.
                    if (tentativa < cfg.MaxTentativas) await Task.Delay(cfg.PausaMs, ct);
                }
                // Pauses between keys but not after the last one.
                if (i < faltantes.Count - 1) await Task.Delay(cfg.PausaMs, ct);
            }
            // The success count assumes every error belongs to a missing key. The errors
            // dictionary holds only portal keys.
            log($"Portal DF: {faltantes.Count - erros.Count} chave(s) obtida(s), {erros.Count} erro(s).");
            return (documentos, erros);
        }

        /// <summary>Itens (det) de um XML de NF-e, com os dados da nota repetidos em cada item.</summary>
        internal static List<NfeItemPortal> LerItensNfe(XDocument doc)
        {
            var itens = new List<NfeItemPortal>();
            // Elements are matched by local name, so the namespace is ignored. A document without
            // infNFe gives an empty list.
            var inf = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
            if (inf == null) return itens;
            // Missing elements give an empty string instead of throwing. This lets every field
            // below be read even when parent groups are absent.
            XElement? Filho(XElement? e, string nome) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == nome);
            string V(XElement? e, string nome) => Filho(e, nome)?.Value ?? "";
            var ide = Filho(inf, "ide");
            var emit = Filho(inf, "emit");
            var dest = Filho(inf, "dest");
            var tot = Filho(Filho(inf, "total"), "ICMSTot");
            // The key is the Id attribute with "NFe" removed.
            string chave = ((string?)inf.Attribute("Id") ?? "").Replace("NFe", "");

            foreach (var det in inf.Elements().Where(e => e.Name.LocalName == "det"))
            {
                var prod = Filho(det, "prod");
                // The ICMS group's only child varies by tax situation, so the first child element
                // is taken whatever its name.
                var icms = Filho(Filho(det, "imposto"), "ICMS")?.Elements().FirstOrDefault();
                var ipi = Filho(Filho(Filho(det, "imposto"), "IPI"), "IPITrib");
                // Invoice-level data is copied onto every item. Emission falls back from dhEmi to
                // dEmi, the recipient from CNPJ to CPF, and CST to CSOSN. A missing or non-numeric
                // nItem becomes 0.
                itens.Add(new NfeItemPortal
                {
                    ChaveNfe = chave, Numero = V(ide, "nNF"), Serie = V(ide, "serie"), Emissao = V(ide, "dhEmi") is var dh && dh != "" ? dh : V(ide, "dEmi"),
                    SaidaEntrada = V(ide, "dhSaiEnt"), NatOp = V(ide, "natOp"), TipoNf = V(ide, "tpNF"), Finalidade = V(ide, "finNFe"),
                    EmitCnpj = V(emit, "CNPJ"), EmitIe = V(emit, "IE"), EmitUf = V(Filho(emit, "enderEmit"), "UF"),
                    DestCnpj = V(dest, "CNPJ") is var dc && dc != "" ? dc : V(dest, "CPF"), DestIe = V(dest, "IE"), DestUf = V(Filho(dest, "enderDest"), "UF"),
                    NotaVNf = V(tot, "vNF"), NotaVBc = V(tot, "vBC"), NotaVIcms = V(tot, "vICMS"), NotaVBcSt = V(tot, "vBCST"), NotaVSt = V(tot, "vST"),
                    NotaVProdTot = V(tot, "vProd"), NotaVIpiTot = V(tot, "vIPI"),
                    ItemSequencial = int.TryParse((string?)det.Attribute("nItem"), out int n) ? n : 0,
                    ItemCodigo = V(prod, "cProd"), ItemEan = V(prod, "cEAN"), ItemDescricao = V(prod, "xProd"), ItemNcm = V(prod, "NCM"),
                    ItemCest = V(prod, "CEST"), ItemCfop = V(prod, "CFOP"), ItemUnidade = V(prod, "uCom"), ItemQCom = V(prod, "qCom"),
                    ItemVProd = V(prod, "vProd"), ItemVFrete = V(prod, "vFrete"), ItemVSeg = V(prod, "vSeg"), ItemVDesc = V(prod, "vDesc"), ItemVOutro = V(prod, "vOutro"),
                    IcmsOrigem = V(icms, "orig"), IcmsCst = V(icms, "CST") is var cst && cst != "" ? cst : V(icms, "CSOSN"),
                    IcmsVBc = V(icms, "vBC"), IcmsPIcms = V(icms, "pICMS"), IcmsVIcms = V(icms, "vICMS"), IcmsVBcSt = V(icms, "vBCST"),
                    IcmsPMvaSt = V(icms, "pMVAST"), IcmsVIcmsSt = V(icms, "vICMSST"), IcmsVStRet = V(icms, "vICMSSTRet"),
                    IpiVBc = V(ipi, "vBC"), IpiPIpi = V(ipi, "pIPI"), IpiVIpi = V(ipi, "vIPI")
                });
            }
            return itens;
        }
    }
}
