/*
 * Reads SPED Fiscal text files line by line into one SpedExtracaoResultado. It collects company
 * identity (0000), item catalogue (0200), unit factors (0220), a C170 item map, and the C100 notes
 * whose item or summary lines qualify as ST entries or eligible exits under RessarcimentoConfig.
 * Files are read in the given order into the same result, so later files add to or overwrite
 * earlier data. Within a file, a 0220 applies to the last 0200 read. Each C100 resets the note
 * that following C170 and C190 lines attach to. An item finds its catalogue data and factor only
 * if those lines come earlier in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorleNia.RessarcimentoIN22
{
    internal static class SpedFiscalExtratorST
    {
        /// <summary>
        /// Only C100 records whose situation field holds one of these codes are kept. Any other
        /// value leaves that note's C170 and C190 lines ignored.
        /// </summary>
        private static readonly HashSet<string> SituacoesRegulares = new() { "00", "01", "08" };

        public static SpedExtracaoResultado ExtrairDeArquivos(IEnumerable<string> arquivosSped, RessarcimentoConfig config, Action<string>? onLog = null)
        {
            // On .NET Core, code page 1252 is only available after this provider is registered.
            // Without it, GetEncoding(1252) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encodingLatin1 = Encoding.GetEncoding(1252);

            var resultado = new SpedExtracaoResultado();

            foreach (var arq in arquivosSped)
            {
                // Paths that don't exist are skipped without a log message.
                if (!File.Exists(arq)) continue;
                string nomeArq = Path.GetFileName(arq);
                onLog?.Invoke($"Lendo SPED Fiscal: {nomeArq}...");

                // Per-file state, declared inside the loop so it restarts with each file. It
                // starts null, which the empty check on 0220 handles.
                string ultimoItem0200 = null!;
                SpedNotaRelevante? notaAtual = null;
                bool notaRelevante = false;
                bool temItemRelevante = false;

                using var sr = new StreamReader(arq, encodingLatin1);
                string? linha;
                while ((linha = sr.ReadLine()) != null)
                {
                    // Only lines starting with a pipe are parsed. Splitting "|C100|0|..." gives an
                    // empty p[0], the register name in p[1] and its first field in p[2].
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("|")) continue;
                    var p = linha.Split('|');
                    if (p.Length < 3) continue;
                    string reg = p[1];

                    if (reg == "0000")
                    {
                        // The length check guards the p[7] read. Across files, the first non-empty
                        // name and CNPJ are kept.
                        if (p.Length > 7)
                        {
                            if (string.IsNullOrEmpty(resultado.NomeEmpresa)) resultado.NomeEmpresa = p[6].Trim();
                            if (string.IsNullOrEmpty(resultado.CnpjEmpresa)) resultado.CnpjEmpresa = ParseHelpers.SomenteDigitos(p[7]);
                        }
                        continue;
                    }

                    if (reg == "0200")
                    {
                        if (p.Length <= 6) continue;
                        string codItem = p[2].Trim();
                        string descr = p[3].Trim();
                        string ean = p[4].Trim();
                        string unidInv = p[6].Trim();

                        // Set even when the code is empty, so the 0220 lines that follow are
                        // skipped by the empty check instead of landing on the previous product.
                        ultimoItem0200 = codItem;
                        if (string.IsNullOrEmpty(codItem)) continue;
                        resultado.Cadastro0200[codItem] = (descr, ean, unidInv);
                        continue;
                    }

                    if (reg == "0220")
                    {
                        if (string.IsNullOrEmpty(ultimoItem0200)) continue;
                        if (p.Length <= 3) continue;
                        // Uppercased to match the C170 lookup, which uppercases its unit too. The
                        // product code is left as is, and the tuple key compares it
                        // case-sensitively.
                        string unidConv = p[2].Trim().ToUpperInvariant();
                        decimal fatorConv = ParseHelpers.ParseDecimalFlexivel(p[3]);
                        // Zero, negative or unparsable factors are dropped, because
                        // ParseDecimalFlexivel gives 0 for bad text. A repeated code and unit pair
                        // overwrites the earlier factor.
                        if (string.IsNullOrEmpty(unidConv) || fatorConv <= 0m) continue;
                        resultado.Fatores0220[(ultimoItem0200, unidConv)] = fatorConv;
                        continue;
                    }

                    if (reg == "C100")
                    {
                        // Reset happens before the length check, so a short C100 makes its
                        // following C170 and C190 lines count as irrelevant instead of joining the
                        // previous note.
                        notaAtual = null;
                        notaRelevante = false;
                        temItemRelevante = false;
                        if (p.Length <= 10) continue;

                        string indOper = p[2].Trim();
                        string model = p[5].Trim();
                        string codSit = p[6].Trim();
                        string serie = p[7].Trim();
                        string numDoc = p[8].Trim();
                        string chave = ParseHelpers.SomenteDigitos(p[9]);
                        DateTime? dtDoc = ParseHelpers.ParseDataFlexivel(p[10]);

                        // Requires model 55 or 65, an accepted situation code and a key of exactly
                        // 44 digits after non-digits are removed.
                        if ((model == "55" || model == "65") && SituacoesRegulares.Contains(codSit) && chave.Length == 44)
                        {
                            notaRelevante = true;
                            notaAtual = new SpedNotaRelevante
                            {
                                ChaveNfe = chave,
                                IndOper = indOper,
                                NumDoc = numDoc,
                                Serie = serie,
                                DataDoc = dtDoc,
                                CodSit = codSit,
                                ArquivoOrigem = nomeArq
                            };
                        }
                        continue;
                    }

                    if (reg == "C170")
                    {
                        // Items under an ignored note are skipped entirely, including the C170
                        // map.
                        if (!notaRelevante || notaAtual == null) continue;
                        if (p.Length <= 11) continue;

                        // A non-numeric item number becomes 0. That only skips the map entry; the
                        // line is still classified below.
                        int.TryParse(p[2].Trim(), out int numItem);
                        string codItem = p[3].Trim();
                        decimal qtdComercial = ParseHelpers.ParseDecimalFlexivel(p[5]);
                        string unidComercial = p[6].Trim().ToUpperInvariant();
                        string cstIcms = p[10].Trim();
                        string cfop = p[11].Trim();
                        string cst2d = ParseHelpers.ExtrairCst2Digitos(cstIcms);

                        if (numItem > 0 && !string.IsNullOrEmpty(codItem))
                        {
                            (string Desc, string Ean, string UnidInv) cadInfo;
                            // On a miss, cadInfo stays default with null strings, hence the ?? ""
                            // below.
                            resultado.Cadastro0200.TryGetValue(codItem, out cadInfo);
                            decimal fatorConv = 1m;
                            // A factor applies only when a 0220 unit equals this line's unit. If
                            // product A has 0220 "CX" with factor 12, a C170 in CX gets 12 and one
                            // in UN gets 1.
                            if (!string.IsNullOrEmpty(unidComercial) && resultado.Fatores0220.TryGetValue((codItem, unidComercial), out decimal fOut))
                                fatorConv = fOut;

                            resultado.MapaItensC170[(notaAtual.ChaveNfe, numItem)] = new SpedItemInfo
                            {
                                ChaveNfe = notaAtual.ChaveNfe,
                                NumItem = numItem,
                                CodItem = codItem,
                                DescrItem = cadInfo.Desc ?? "",
                                Ean = cadInfo.Ean ?? "",
                                Unidade = unidComercial,
                                Quantidade = qtdComercial,
                                FatorConversao = fatorConv,
                                CstIcms = cstIcms,
                                Cfop = cfop
                            };
                        }

                        if (notaAtual.IndOper == "0")
                        {
                            // Entries are matched on the two-digit CST and, when CfopsEntrada
                            // isn't empty, on the CFOP. Raw "060" reduces to "60" and matches the
                            // default set.
                            if (config.CstsEntradaSt.Contains(cst2d) && (config.CfopsEntrada.Count == 0 || config.CfopsEntrada.Contains(cfop)))
                            {
                                notaAtual.CstsEncontrados.Add(cstIcms);
                                notaAtual.CfopsEncontrados.Add(cfop);
                                temItemRelevante = true;
                                // The first qualifying line stores this note object under its key.
                                // Later lines of the same note add to sets the stored object
                                // already shares.
                                RegistrarNota(resultado.EntradasSt, notaAtual);
                            }
                        }
                        else if (notaAtual.IndOper == "1")
                        {
                            // Exits are chosen by CFOP and date period only; their CST is recorded
                            // but never checked.
                            if (config.CfopsSaida.Contains(cfop) && SaidaDentroDoPeriodo(notaAtual.DataDoc, config))
                            {
                                notaAtual.CstsEncontrados.Add(cstIcms);
                                notaAtual.CfopsEncontrados.Add(cfop);
                                temItemRelevante = true;
                                RegistrarNota(resultado.SaidasElegiveis, notaAtual);
                            }
                        }
                        continue;
                    }

                    // C190 is handled only under a kept note. For any other register or state the
                    // line falls through to the next one unprocessed.
                    if (reg == "C190" && notaRelevante && notaAtual != null)
                    {
                        if (p.Length <= 3) continue;
                        string cstIcms = p[2].Trim();
                        string cfop = p[3].Trim();
                        string cst2d = ParseHelpers.ExtrairCst2Digitos(cstIcms);

                        if (notaAtual.IndOper == "0")
                        {
                            if (config.CstsEntradaSt.Contains(cst2d) && (config.CfopsEntrada.Count == 0 || config.CfopsEntrada.Contains(cfop)))
                            {
                                notaAtual.CstsEncontrados.Add(cstIcms);
                                notaAtual.CfopsEncontrados.Add(cfop);
                                // Either branch registers and flags the note. A note whose C170
                                // lines didn't qualify can still enter EntradasSt through a
                                // qualifying summary line.
                                if (!temItemRelevante) { temItemRelevante = true; RegistrarNota(resultado.EntradasSt, notaAtual); }
                                else RegistrarNota(resultado.EntradasSt, notaAtual);
                            }
                        }
                        else if (notaAtual.IndOper == "1")
                        {
                            if (config.CfopsSaida.Contains(cfop) && SaidaDentroDoPeriodo(notaAtual.DataDoc, config))
                            {
                                notaAtual.CstsEncontrados.Add(cstIcms);
                                notaAtual.CfopsEncontrados.Add(cfop);
                                temItemRelevante = true;
                                RegistrarNota(resultado.SaidasElegiveis, notaAtual);
                            }
                        }
                        continue;
                    }
                }
            }

            onLog?.Invoke($"SPED processado: {resultado.EntradasSt.Count} NF-es de Entrada com ST e {resultado.SaidasElegiveis.Count} NF-es de Saída elegíveis.");
            return resultado;
        }

        /// <summary>
        /// Inclusive date-only check. With no bounds, or with a note lacking a date, the exit is
        /// kept. With only a start bound, any later date passes.
        /// </summary>
        private static bool SaidaDentroDoPeriodo(DateTime? dataDoc, RessarcimentoConfig config)
        {
            if (!config.DataSaidaInicio.HasValue && !config.DataSaidaFim.HasValue) return true;
            if (!dataDoc.HasValue) return true;
            var dt = dataDoc.Value.Date;
            if (config.DataSaidaInicio.HasValue && dt < config.DataSaidaInicio.Value.Date) return false;
            if (config.DataSaidaFim.HasValue && dt > config.DataSaidaFim.Value.Date) return false;
            return true;
        }

        /// <summary>
        /// The first note stored under a key stays in place. A different note object with the same
        /// key only adds its CSTs and CFOPs to the stored one, whose other fields are unchanged.
        /// </summary>
        private static void RegistrarNota(Dictionary<string, SpedNotaRelevante> dict, SpedNotaRelevante nota)
        {
            if (!dict.TryGetValue(nota.ChaveNfe, out var notaExist))
            {
                dict[nota.ChaveNfe] = nota;
            }
            else
            {
                foreach (var cst in nota.CstsEncontrados) notaExist.CstsEncontrados.Add(cst);
                foreach (var cfop in nota.CfopsEncontrados) notaExist.CfopsEncontrados.Add(cfop);
            }
        }
    }
}
