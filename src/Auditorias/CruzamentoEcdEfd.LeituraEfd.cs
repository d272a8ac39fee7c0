/*
 * Reads pipe-delimited EFD Contribuições text files and sums PIS and COFINS base amounts per month
 * and per account code. It keeps only codes that match a key of the supplied accounts dictionary.
 * Each file's 0000 record gives a start date, which sets the month label and decides whether the
 * file falls inside one of the ECD periods; a file outside them is counted as skipped and read no
 * further. Later records of the listed register types give an account code and bases from fixed
 * field positions. These amounts accumulate into one ValoresEFD per month and account. The result
 * also carries the distinct months seen and the number of skipped files.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        /// <summary>
        /// Returns totals keyed by month label and account code, the distinct month labels found,
        /// and how many files were dropped for lying outside every ECD period.
        /// </summary>
        static (Dictionary<string, ValoresEFD> Totais, List<string> MesesEncontrados, int ArquivosIgnorados)
            ProcessarEfdContribuicoes(string[] arquivos, Dictionary<string, ContaAnalise> contas, List<(DateTime Inicio, DateTime Fim)> periodosEcd)
        {
            // Makes the Windows-1252 code page available to GetEncoding on runtimes that do not
            // include it by default; the files are decoded with that code page.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding(1252);

            var totais = new Dictionary<string, ValoresEFD>();
            var mesesEncontradosSet = new HashSet<string>();
            int arquivosIgnorados = 0;

            // Maps each normalized account code back to the first original key that produced it,
            // ignoring case, so file codes written in a different format can still reach a key of
            // contas; keys that normalize to empty are left out.
            var cacheNorm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvc in contas.Keys)
            {
                string n = NormalizarCodigo(kvc);
                if (!string.IsNullOrEmpty(n) && !cacheNorm.ContainsKey(n))
                    cacheNorm[n] = kvc;
            }

            foreach (var arquivo in arquivos)
            {
                using var reader = new StreamReader(arquivo, encoding);
                string linha;
                string mesArquivo = "";
                DateTime dataInicioArquivo = DateTime.MinValue;
                bool processarArquivo = false;
                // Per-file map filled from 0500 records with each account code under both its raw
                // and its normalized form.
                var producaoMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                while ((linha = reader.ReadLine()) != null)
                {
                    // Anything before the first pipe is cut off, so every kept line starts with a
                    // pipe. Lines shorter than five characters, or whose register field between
                    // the first two pipes is empty, are skipped.
                    int pipeIdx = linha.IndexOf('|');
                    if (pipeIdx < 0) continue;
                    if (pipeIdx > 0) linha = linha.Substring(pipeIdx);
                    if (linha.Length < 5 || linha.IndexOf('|', 1) <= 1) continue;

                    // Because of the leading pipe, matches[0] is empty and matches[1] is the
                    // register, so every field index below counts from there.
                    var matches = linha.Split('|');
                    string reg = matches.Length > 1 ? matches[1] : "";

                    if (reg == "0000")
                    {
                        // The start date is expected in field 6 as eight digits in day-month-year
                        // order; if it is missing or does not parse, the loop below takes the
                        // first eight-character field from index 3 onward that parses in that
                        // format.
                        string dtIni = GetSafe(matches, 6);
                        if (dtIni.Length == 8 && DateTime.TryParseExact(dtIni, "ddMMyyyy", null, DateTimeStyles.None, out DateTime dt))
                        {
                            dataInicioArquivo = dt;
                        }
                        else
                        {
                            for (int i = 3; i < matches.Length; i++)
                            {
                                var part = matches[i].Trim();
                                if (part.Length == 8 && DateTime.TryParseExact(part, "ddMMyyyy", null, DateTimeStyles.None, out DateTime dtFallback))
                                {
                                    dataInicioArquivo = dtFallback;
                                    break;
                                }
                            }
                        }

                        // Only the file's start date is checked, against each period with both
                        // ends inclusive. With no periods given, or no date found, the file is
                        // processed without this check.
                        if (periodosEcd != null && periodosEcd.Count > 0 && dataInicioArquivo != DateTime.MinValue)
                        {
                            bool temSobreposicao = periodosEcd.Any(p => dataInicioArquivo >= p.Inicio && dataInicioArquivo <= p.Fim);
                            if (!temSobreposicao)
                            {
                                arquivosIgnorados++;
                                processarArquivo = false;
                                // Leaves the read loop at once, so none of the file's remaining
                                // records are read; the using declaration still closes the reader.
                                break;
                            }
                        }

                        processarArquivo = true;
                        if (dataInicioArquivo != DateTime.MinValue)
                        {
                            // In a custom format the slash is the current culture's date
                            // separator, so the month label and the keys built from it follow that
                            // culture.
                            mesArquivo = dataInicioArquivo.ToString("MM/yyyy");
                            mesesEncontradosSet.Add(mesArquivo);
                        }
                    }
                    else
                    {
                        // Records that come before a 0000 record are ignored, because
                        // processarArquivo is still false.
                        if (!processarArquivo) continue;

                        // 0500 records only fill producaoMap and go straight to the next line, so
                        // they never add to the totals.
                        if (reg == "0500")
                        {
                            string codCta = GetSafe(matches, 6);
                            if (!string.IsNullOrEmpty(codCta))
                            {
                                string n = NormalizarCodigo(codCta);
                                producaoMap[codCta] = codCta;
                                if (!string.IsNullOrEmpty(n) && !producaoMap.ContainsKey(n))
                                    producaoMap[n] = codCta;
                            }
                            continue;
                        }

                        // Files whose start date could not be read put their amounts under the
                        // label "Geral".
                        string mesAtual = !string.IsNullOrEmpty(mesArquivo) ? mesArquivo : "Geral";
                        string contaCod = "";
                        double bPis = 0;
                        double bCof = 0;

                        // Each listed register has its own fixed positions for the account code
                        // and the two bases. Some registers carry only the PIS base or only the
                        // COFINS base, leaving the other at zero. An unlisted register leaves
                        // contaCod empty and is dropped below.
                        switch (reg)
                        {
                            case "A170":
                                contaCod = GetSafe(matches, 17);
                                bPis = ParseDouble(GetSafe(matches, 10));
                                bCof = ParseDouble(GetSafe(matches, 14));
                                break;
                            case "C170":
                                contaCod = GetSafe(matches, 37);
                                bPis = ParseDouble(GetSafe(matches, 26));
                                bCof = ParseDouble(GetSafe(matches, 32));
                                // For C170, a COFINS base that parses to zero is replaced by field
                                // 7.
                                if (bCof == 0) bCof = ParseDouble(GetSafe(matches, 7));
                                break;
                            case "C175":
                                contaCod = GetSafe(matches, 17);
                                bPis = ParseDouble(GetSafe(matches, 6));
                                bCof = ParseDouble(GetSafe(matches, 12));
                                break;
                            case "C181":
                                contaCod = GetSafe(matches, 11);
                                bPis = ParseDouble(GetSafe(matches, 6));
                                break;
                            case "C185":
                                contaCod = GetSafe(matches, 11);
                                bCof = ParseDouble(GetSafe(matches, 6));
                                break;
                            case "C191":
                                contaCod = GetSafe(matches, 12);
                                bPis = ParseDouble(GetSafe(matches, 7));
                                break;
                            case "C195":
                                contaCod = GetSafe(matches, 12);
                                bCof = ParseDouble(GetSafe(matches, 7));
                                break;
                            case "C501":
                                contaCod = GetSafe(matches, 8);
                                // For C501, C505, D101 and D105, an empty code field falls back to
                                // field 7, and a zero base falls back to field 3.
                                if (string.IsNullOrEmpty(contaCod)) contaCod = GetSafe(matches, 7);
                                bPis = ParseDouble(GetSafe(matches, 5));
                                if (bPis == 0) bPis = ParseDouble(GetSafe(matches, 3));
                                break;
                            case "C505":
                                contaCod = GetSafe(matches, 8);
                                if (string.IsNullOrEmpty(contaCod)) contaCod = GetSafe(matches, 7);
                                bCof = ParseDouble(GetSafe(matches, 5));
                                if (bCof == 0) bCof = ParseDouble(GetSafe(matches, 3));
                                break;
                            case "D101":
                                contaCod = GetSafe(matches, 9);
                                if (string.IsNullOrEmpty(contaCod)) contaCod = GetSafe(matches, 7);
                                bPis = ParseDouble(GetSafe(matches, 6));
                                if (bPis == 0) bPis = ParseDouble(GetSafe(matches, 3));
                                break;
                            case "D105":
                                contaCod = GetSafe(matches, 9);
                                if (string.IsNullOrEmpty(contaCod)) contaCod = GetSafe(matches, 7);
                                bCof = ParseDouble(GetSafe(matches, 6));
                                if (bCof == 0) bCof = ParseDouble(GetSafe(matches, 3));
                                break;
                            case "F100":
                                contaCod = GetSafe(matches, 17);
                                bPis = ParseDouble(GetSafe(matches, 8));
                                bCof = ParseDouble(GetSafe(matches, 12));
                                break;
                            case "F120":
                                contaCod = GetSafe(matches, 16);
                                bPis = ParseDouble(GetSafe(matches, 9));
                                bCof = ParseDouble(GetSafe(matches, 13));
                                break;
                            case "F130":
                                contaCod = GetSafe(matches, 19);
                                bPis = ParseDouble(GetSafe(matches, 12));
                                bCof = ParseDouble(GetSafe(matches, 16));
                                break;
                            case "F500":
                            // F500 and F550 share the same field positions.
                            case "F550":
                                contaCod = GetSafe(matches, 15);
                                bPis = ParseDouble(GetSafe(matches, 5));
                                bCof = ParseDouble(GetSafe(matches, 10));
                                break;
                            case "M105":
                                contaCod = GetSafe(matches, 9);
                                bPis = ParseDouble(GetSafe(matches, 4));
                                // For M105 a zero PIS base falls back to field 5, while M505 falls
                                // back to field 7 for COFINS.
                                if (bPis == 0) bPis = ParseDouble(GetSafe(matches, 5));
                                break;
                            case "M505":
                                contaCod = GetSafe(matches, 9);
                                bCof = ParseDouble(GetSafe(matches, 4));
                                if (bCof == 0) bCof = ParseDouble(GetSafe(matches, 7));
                                break;
                        }

                        if (!string.IsNullOrEmpty(contaCod))
                        {
                            // An exact key of contas wins; otherwise the normalized code is looked
                            // up in cacheNorm, and the original key found there is used. Codes
                            // matching neither way add nothing.
                            string contaCodParaUso = null;
                            if (contas.ContainsKey(contaCod))
                                contaCodParaUso = contaCod;
                            else
                            {
                                string n = NormalizarCodigo(contaCod);
                                if (cacheNorm.TryGetValue(n, out string original))
                                    contaCodParaUso = original;
                            }

                            if (!string.IsNullOrEmpty(contaCodParaUso))
                            {
                                // The key joins the month label and the account code with an
                                // underscore. Two records in the same month and account with PIS
                                // bases of 100 and 50 therefore add up to a single entry with
                                // BasePis 150.
                                string key = mesAtual + "_" + contaCodParaUso;
                                if (!totais.ContainsKey(key))
                                    totais[key] = new ValoresEFD { MesAno = mesAtual, CodCta = contaCodParaUso };
                                totais[key].BasePis += bPis;
                                totais[key].BaseCofins += bCof;
                            }
                        }
                    }
                }
            }

            // The month list comes from a HashSet, so its order is not guaranteed to be
            // chronological.
            return (totais, mesesEncontradosSet.ToList(), arquivosIgnorados);
        }
    }
}
