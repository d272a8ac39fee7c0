/*
 * Reads one or more SPED Fiscal text files chosen by the user and adds to the given item list
 * every C170 or D190 line whose parent C100/D100 document is not already among the keys of the
 * items passed in. The reader walks each file line by line: 0150, 0190 and 0200 lines fill
 * per-file lookup tables, and C100/D100 lines set the current document context that later item
 * lines use. Each added item can also produce an omission record that keeps the raw register
 * arrays. A separate check reports whether an item's PIS/COFINS fields differ from their original
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        // Item foi alterado se qualquer campo fiscal diferir do original
        private static bool ItemTeveDivergencia(NotaItem item)
        {
            // A null item counts as unchanged. CST codes are compared as trimmed text, with null
            // read as an empty string.
            if (item == null) return false;
            if ((item.CST_PIS ?? "").Trim() != (item.CST_PIS_Orig ?? "").Trim()) return true;
            if ((item.CST_COFINS ?? "").Trim() != (item.CST_COFINS_Orig ?? "").Trim()) return true;
            // Bases and amounts use a 0.005 tolerance, so 100.00 against 100.004 (difference
            // 0.004) is not a divergence, but 100.00 against 100.01 is.
            if (System.Math.Abs(ParseDoubleSafe(item.Base_PIS) - ParseDoubleSafe(item.Base_PIS_Orig)) > 0.005) return true;
            if (System.Math.Abs(ParseDoubleSafe(item.Base_COFINS) - ParseDoubleSafe(item.Base_COFINS_Orig)) > 0.005) return true;
            // Rates use the tighter 0.0005 tolerance because they carry more decimal places than
            // currency amounts.
            if (System.Math.Abs(ParseDoubleSafe(item.Aliquota_PIS) - ParseDoubleSafe(item.Aliquota_PIS_Orig)) > 0.0005) return true;
            if (System.Math.Abs(ParseDoubleSafe(item.Aliquota_COFINS) - ParseDoubleSafe(item.Aliquota_COFINS_Orig)) > 0.0005) return true;
            if (System.Math.Abs(ParseDoubleSafe(item.Valor_PIS) - ParseDoubleSafe(item.Valor_PIS_Orig)) > 0.005) return true;
            if (System.Math.Abs(ParseDoubleSafe(item.Valor_COFINS) - ParseDoubleSafe(item.Valor_COFINS_Orig)) > 0.005) return true;
            return false;
        }

        // Função auxiliar para pegar campo de string split com trava de segurança
        private static string GetCampo(string[] arr, int idx)
        {
            // Returns an empty string for a null array, a negative index or an index past the end.
            // For example, a 4-element array with idx 5 gives "". A null element also becomes "",
            // so callers never receive null.
            if (arr == null || idx < 0 || idx >= arr.Length) return "";
            return arr[idx] ?? "";
        }

        private static void ProcessarSpedFiscal(List<NotaItem> itens, Dictionary<string, string> dict0000, List<OmissaoC100Fiscal> omissoesOut)
        {
            try
            {
                // Built once, before any file is read, so it holds only the keys of the items
                // passed in. Items added further down are not added to this set.
                var chavesXml = new HashSet<string>(itens.Where(x => !string.IsNullOrEmpty(x.ChaveAcesso)).Select(x => x.ChaveAcesso));

                var mapIdPorData = new Dictionary<string, string>();
                string defaultId = "1";
                if (dict0000 != null)
                {
                    foreach (var kv in dict0000)
                    {
                        // Keeps replacing while the current value is empty or "1". With keys "1",
                        // "2", "3" in enumeration order, the result is "2"; it stays "1" only if
                        // no other key comes along.
                        if (string.IsNullOrEmpty(defaultId) || defaultId == "1") defaultId = kv.Key;
                        string d = FormatDataSped(kv.Value);
                        // When two entries format to the same date, the first one seen keeps the
                        // date.
                        if (!string.IsNullOrEmpty(d) && !mapIdPorData.ContainsKey(d)) mapIdPorData[d] = kv.Key;
                    }
                }

                // Cancelling the dialog skips all file reading and leaves the list unchanged.
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Multiselect = true;
                    ofd.Filter = "Arquivos TXT (*.txt)|*.txt";
                    ofd.Title = "Selecione o(s) arquivo(s) SPED Fiscal (.txt) — ou clique em Cancelar para pular";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        foreach (var arq in ofd.FileNames)
                        {
                            // SPED text is read as Latin-1 so accented names and descriptions
                            // decode correctly.
                            using (var sr = new StreamReader(arq, System.Text.Encoding.GetEncoding("ISO-8859-1")))
                            {
                                // These lookup tables and the current-document fields are declared
                                // inside the per-file block. They start empty for each file, so a
                                // C170 line can only resolve participants and products declared
                                // earlier in the same file.
                                string l; Dictionary<string, string[]> p0150 = new Dictionary<string, string[]>();
                                Dictionary<string, string> p0190 = new Dictionary<string, string>();
                                Dictionary<string, string[]> p0200 = new Dictionary<string, string[]>();
                                string[] curC100 = null;
                                string curEntSaida = "", curSerie = "", curPart = "", curChv = "", curDtEmi = "", curNumDoc = "", curSitDoc = "";
                                while ((l = sr.ReadLine()) != null)
                                {
                                    // SPED lines begin with '|', so parts[0] is empty and parts[1]
                                    // holds the register code. This is why the guard below needs
                                    // at least three fields.
                                    string[] parts = l.Split('|');
                                    // Previne erro de índice fora do intervalo
                                    if (parts.Length < 3) continue;

                                    // Nível 0 (registros fundamentais e dicionários)
                                    if (parts[1] == "0150")
                                    {
                                        // Participants are keyed by their code in field 2, and a
                                        // repeated code overwrites the earlier entry.
                                        if (parts.Length > 3) p0150[parts[2]] = parts;
                                    }
                                    else if (parts[1] == "0190")
                                    {
                                        if (parts.Length > 3) p0190[parts[2]] = parts[3];
                                    }
                                    else if (parts[1] == "0200")
                                    {
                                        if (parts.Length > 3) p0200[parts[2]] = parts;
                                    }
                                    else if (parts[1] == "C100")
                                    {
                                        // The whole C100 array is kept so that an omission record
                                        // can carry it for the C170 lines that follow.
                                        curC100 = parts;
                                        curChv = parts.Length > 9 ? parts[9] : "";
                                        curSitDoc = parts.Length > 6 ? parts[6] : "";
                                        curEntSaida = parts.Length > 2 ? parts[2] : "";
                                        curPart = parts.Length > 4 ? parts[4] : "";
                                        curSerie = parts.Length > 8 ? parts[8] : "";
                                        curDtEmi = parts.Length > 10 ? parts[10] : "";
                                        curNumDoc = parts.Length > 11 ? parts[11] : "";
                                        if (!string.IsNullOrWhiteSpace(curNumDoc)) curDtEmi = curNumDoc;
                                    }
                                    else if (parts[1] == "D100")
                                    {
                                        // Clearing the C100 array means D190 lines, and any C170
                                        // line that follows a D100, never produce an omission
                                        // record.
                                        curC100 = null;
                                        curChv = parts.Length > 10 ? parts[10] : "";
                                        curSitDoc = parts.Length > 6 ? parts[6] : "";
                                        curEntSaida = parts.Length > 2 ? parts[2] : "";
                                        curPart = parts.Length > 4 ? parts[4] : "";
                                        curSerie = parts.Length > 9 ? parts[9] : "";
                                        curDtEmi = parts.Length > 11 ? parts[11] : "";
                                        curNumDoc = parts.Length > 12 ? parts[12] : "";
                                        if (!string.IsNullOrWhiteSpace(curNumDoc)) curDtEmi = curNumDoc;
                                    }
                                    else if (parts[1] == "C170" || parts[1] == "D190")
                                    {
                                        // Only documents with a non-empty key that is absent from
                                        // the input keys and whose situation field is "00" are
                                        // added.
                                        if (!string.IsNullOrEmpty(curChv) && !chavesXml.Contains(curChv) && curSitDoc == "00")
                                        {
                                            string[] p = p0150.ContainsKey(curPart) ? p0150[curPart] : null;
                                            string nome = p != null ? GetCampo(p, 3) : curPart;
                                            // Field 5 is formatted as a CNPJ when present;
                                            // otherwise field 6 is used unformatted. If the
                                            // participant is unknown, the name falls back to the
                                            // raw participant code and the CNPJ is left empty.
                                            string cnpj = p != null ? (!string.IsNullOrEmpty(GetCampo(p, 5)) ? FormatCNPJ(GetCampo(p, 5)) : GetCampo(p, 6)) : "";
                                            string codProd = parts.Length > 3 ? parts[3] : "";
                                            string[] p0 = p0200.ContainsKey(codProd) ? p0200[codProd] : null;
                                            string prodName = p0 != null ? GetCampo(p0, 3) : "";
                                            string ncmCol8 = p0 != null ? GetCampo(p0, 8) : "";

                                            string dtFmt = FormatDataSped(curDtEmi);
                                            // The destination ID comes from the date lookup built
                                            // above. It falls back to the default ID when the date
                                            // is empty or unmapped.
                                            string idSpedDest = !string.IsNullOrEmpty(dtFmt) && mapIdPorData.ContainsKey(dtFmt) ? mapIdPorData[dtFmt] : defaultId;

                                            // Monetary fields are copied as raw text from the
                                            // register. D190 lines leave most PIS/COFINS and IPI
                                            // fields empty because they read from different column
                                            // positions.
                                            var item = new NotaItem
                                            {
                                                Tipo = parts[1],
                                                ID_SPED = idSpedDest,
                                                EntradaSaida = curEntSaida == "0" ? "Entrada" : "Saída",
                                                Data = dtFmt,
                                                NF = curSerie,
                                                ChaveAcesso = curChv,
                                                CNPJ = cnpj,
                                                Nome = nome,
                                                CodigoProduto = codProd,
                                                DescricaoProduto = prodName,
                                                NCM = ncmCol8,
                                                CFOP = parts[1] == "D190" ? (parts.Length > 3 ? parts[3] : "") : (parts.Length > 11 ? parts[11] : ""),
                                                Valor = parts[1] == "D190" ? (parts.Length > 5 ? parts[5] : "") : (parts.Length > 7 ? parts[7] : ""),
                                                ValorICMS = parts[1] == "D190" ? (parts.Length > 7 ? parts[7] : "") : (parts.Length > 15 ? parts[15] : ""),
                                                ValorICMS_ST = parts[1] == "D190" ? "" : (parts.Length > 18 ? parts[18] : ""),
                                                ValorIPI = parts[1] == "D190" ? "" : (parts.Length > 24 ? parts[24] : ""),
                                                CST_PIS = parts[1] == "D190" ? "" : (parts.Length > 25 ? parts[25] : ""),
                                                Base_PIS = parts[1] == "D190" ? "" : (parts.Length > 26 ? parts[26] : ""),
                                                Aliquota_PIS = parts[1] == "D190" ? "" : (parts.Length > 27 ? parts[27] : ""),
                                                Valor_PIS = parts.Length > 30 ? parts[30] : "",
                                                CST_COFINS = parts[1] == "D190" ? "" : (parts.Length > 31 ? parts[31] : ""),
                                                Base_COFINS = parts[1] == "D190" ? "" : (parts.Length > 32 ? parts[32] : ""),
                                                Aliquota_COFINS = parts[1] == "D190" ? "" : (parts.Length > 33 ? parts[33] : ""),
                                                Valor_COFINS = parts.Length > 36 ? parts[36] : "",
                                                ContaContabil = parts[1] == "D190" ? "" : (parts.Length > 37 ? parts[37] : ""),
                                                OrigemDado = "SPED Fiscal (Omissão)"
                                            };

                                            // The new item goes into the same list the caller
                                            // passed in, so the caller sees it after return.
                                            itens.Add(item);
                                            // An omission record is made only for C170 lines under
                                            // a known C100 and only when an output list was
                                            // supplied.
                                            if (parts[1] == "C170" && curC100 != null && omissoesOut != null)
                                            {
                                                // Field 6 of C170 is the unit code. It is replaced
                                                // by the unit description from the 0190 table when
                                                // one is known; otherwise the raw code is kept.
                                                string col6 = GetCampo(parts, 6);
                                                // ItemRef points to the same object that was added
                                                // to the item list, so changes made through either
                                                // reference are seen through the other.
                                                omissoesOut.Add(new OmissaoC100Fiscal
                                                {
                                                    IdSpedDestino = idSpedDest,
                                                    Reg0150 = p,
                                                    Reg0200 = p0,
                                                    DescrUnid = !string.IsNullOrEmpty(col6) && p0190.ContainsKey(col6) ? p0190[col6] : col6,
                                                    RegC100 = curC100,
                                                    RegC170 = parts,
                                                    ItemRef = item
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.LogError(ex, "Erro ao processar SPED Fiscal txt"); }
        }
    }
}
