/*
 * Builds a general-ledger report for one account from a pipe-delimited ECD text file and writes it
 * to a new Excel workbook. The file is read twice. The first pass collects the company header,
 * participants, standard histories, the chart of accounts and opening balances, then rolls
 * analytical opening balances up into their synthetic ancestors. After the user picks an account
 * in a dialog, the second pass keeps only the I250 entry lines for that account or its analytical
 * descendants, stamping each with the date, number and type from the preceding I200 header. The
 * lines are sorted, a running signed balance is computed from the chosen account's opening
 * balance, and the export helper fills the worksheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using System.Runtime.InteropServices;
using LorleNia.UI;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class RazaoECD
    {
        /// <summary>
        /// Returns without doing anything when the license check refuses; otherwise runs the full
        /// flow.
        /// </summary>
        internal static void Executar()
        {
            if (!Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        /// <summary>
        /// Runs the whole flow with no license check of its own. The single try/catch means any
        /// exception from parsing, the dialogs or the Excel export ends in a log entry and an error
        /// box instead of propagating to the caller.
        /// </summary>
        internal static void ExecutarLicenciado()
        {
            try
            {
                MessageBox.Show("PASSO 1: Selecione o arquivo da ECD (SPED Contábil).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var arquivos = FuncUteis.Dialogos.SelecionarArquivos("Selecione o arquivo da ECD", "Arquivos TXT (*.txt)|*.txt");
                // A cancelled or empty selection ends silently. If several files come back, only
                // the first is used.
                if (arquivos == null || arquivos.Length == 0) return;

                string caminhoEcd = arquivos[0];

                // Configurar encoding Windows-1252 das ECDs
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // On runtimes that ship only the base encodings, this call throws unless the
                // code-pages provider was registered first, so the registration must stay before
                // it.
                Encoding encLatin = Encoding.GetEncoding(1252);

                Logger.LogInfo($"Iniciando leitura da ECD para o Razão: {caminhoEcd}");

                // Keyed by account code. The first I050 seen for a code wins, and later duplicates
                // are ignored.
                var contasMap = new Dictionary<string, UI.ContaRazaoItem>();
                var participantesMap = new Dictionary<string, string>(); // 0150: cod_part -> nome
                var historPadMap = new Dictionary<string, string>(); // historico padronizado
                EmpresaECD empresa = new EmpresaECD();
                // Counts I150 period headers seen so far. Only I155 balances read while the count
                // is 0 or 1 are kept, so the opening balances come from the first period alone.
                int periodosI150 = 0;

                // --- PASSO 1: Parse Registros ECD ---
                using (var srd = new StreamReader(caminhoEcd, encLatin))
                {
                    string linha;
                    while ((linha = srd.ReadLine()) != null)
                    {
                        // Skips anything that cannot be a record: blank lines, lines shorter than
                        // 5 characters, and lines not starting with a pipe.
                        if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5 || linha[0] != '|') continue;

                        // The record code is the text between the first and second pipes. A second
                        // pipe at index 1 means an empty code, so the line is skipped.
                        int pipeIdx = linha.IndexOf('|', 1);
                        if (pipeIdx <= 1) continue;

                        // For "|I250|X|...", reg is "I250". Because the line starts with a pipe,
                        // campos[0] is empty and campos[1] is the record code, so layout field n
                        // is campos[n].
                        string reg = linha.Substring(1, pipeIdx - 1);
                        var campos = linha.Split('|');

                        // Every field is guarded by a length check, so a short 0000 line leaves
                        // the later company properties at their defaults.
                        if (reg == "0000")
                        {
                            if (campos.Length > 5) empresa.RazaoSocial = campos[5].Trim();
                            if (campos.Length > 6) empresa.Cnpj = campos[6].Trim();
                            if (campos.Length > 7) empresa.Uf = campos[7].Trim();
                            if (campos.Length > 8) empresa.Ie = campos[8].Trim();
                            if (campos.Length > 9) empresa.CodMun = campos[9].Trim();
                            if (campos.Length > 10) empresa.Im = campos[10].Trim();
                            if (campos.Length > 3) empresa.DtIni = FormatDate(campos[3].Trim());
                            if (campos.Length > 4) empresa.DtFin = FormatDate(campos[4].Trim());
                            // Only the value "1" marks the book as a rectifying filing. A missing
                            // or any other value means Original.
                            string ident_mf = campos.Length > 14 ? campos[14].Trim() : "0";
                            empresa.FinalidadeEscrituracao = (ident_mf == "1") ? "Retificadora" : "Original";
                        }
                        else if (reg == "I010")
                        {
                            // A missing field defaults to G. An unknown code is shown as "Forma "
                            // followed by the raw code.
                            string indEsc = campos.Length > 2 ? campos[2].Trim().ToUpper() : "G";
                            empresa.FormaEscrituracao = indEsc switch
                            {
                                "G" => "Livro Diário Geral (Completo)",
                                "R" => "Livro Diário com Escrituração Resumida",
                                "A" => "Livro Diário Auxiliar",
                                "B" => "Livro de Balancetes Diários e Balanços",
                                "Z" => "Livro Razão Auxiliar",
                                _ => "Forma " + indEsc
                            };
                        }
                        else if (reg == "I030")
                        {
                            // Only non-empty fields overwrite, so a later I030 with blank fields
                            // keeps the values already stored.
                            if (campos.Length > 3 && !string.IsNullOrEmpty(campos[3])) empresa.NumOrdemLivro = campos[3].Trim();
                            if (campos.Length > 4 && !string.IsNullOrEmpty(campos[4])) empresa.NaturezaLivro = campos[4].Trim();
                            if (campos.Length > 7 && !string.IsNullOrEmpty(campos[7])) empresa.Nire = campos[7].Trim();
                            if (campos.Length > 11 && !string.IsNullOrEmpty(campos[11])) empresa.Municipio = campos[11].Trim();
                        }
                        else if (reg == "0150")
                        {
                            // 0150|COD_PART|NOME|...
                            if (campos.Length > 3)
                            {
                                // A repeated participant code overwrites the earlier name. The
                                // last 0150 wins.
                                string cod_part = campos[2].Trim();
                                string nome = campos[3].Trim();
                                participantesMap[cod_part] = nome;
                            }
                        }
                        else if (reg == "I075")
                        {
                            // I075|COD_HIST|DESCR_HIST|
                            if (campos.Length > 3)
                            {
                                // As with participants, a repeated history code keeps the last
                                // description read.
                                string cod_hist = campos[2].Trim();
                                string descr_hist = campos[3].Trim();
                                historPadMap[cod_hist] = descr_hist;
                            }
                        }
                        else if (reg == "I050")
                        {
                            // I050|DT_ALT|COD_NAT|IND_CTA|NIVEL|COD_CTA|COD_CTA_SUP|CTA|...
                            string codCta = campos.Length > 6 ? campos[6].Trim() : "";
                            string contaSuperior = campos.Length > 7 ? campos[7].Trim() : "";
                            string nomeCta = campos.Length > 8 ? campos[8].Trim() : "";
                            string indCta = campos.Length > 4 ? campos[4].Trim().ToUpper() : "";
                            string nivelCta = campos.Length > 5 ? campos[5].Trim() : "";
                            string codNat = campos.Length > 3 ? campos[3].Trim() : "";

                            // Lines with an empty account code are dropped. The indicator "S"
                            // makes the account synthetic, and anything else, including empty,
                            // makes it analytical.
                            if (!string.IsNullOrEmpty(codCta))
                            {
                                if (!contasMap.ContainsKey(codCta))
                                {
                                    contasMap[codCta] = new UI.ContaRazaoItem
                                    {
                                        Codigo = codCta,
                                        ContaSuperior = contaSuperior,
                                        Descricao = nomeCta,
                                        Tipo = (indCta == "S" ? "Sintética" : "Analítica"),
                                        Nivel = nivelCta,
                                        CodNat = codNat,
                                        NaturezaDesc = ObterDescricaoNatureza(codNat)
                                    };
                                }
                            }
                        }
                        else if (reg == "I150")
                        {
                            periodosI150++;
                        }
                        else if (reg == "I155" && periodosI150 <= 1)
                        {
                            // I155|COD_CCUS|COD_CTA|VL_SLD_INI|DT_ALT|VL_CTA|IND_CTA|
                            string codCta = campos.Length > 2 ? campos[2].Trim() : "";
                            // Only accounts already defined by an earlier I050 receive a balance.
                            // This code reads field 2 as the account, field 4 as the amount and
                            // field 5 as the debit/credit indicator.
                            if (!string.IsNullOrEmpty(codCta) && contasMap.TryGetValue(codCta, out var conta))
                            {
                                double vlrSaldo = ParseDouble(campos.Length > 4 ? campos[4] : "0");
                                string indDc = campos.Length > 5 ? campos[5].Trim().ToUpper() : "D";
                                // An empty indicator counts as a debit.
                                if (string.IsNullOrEmpty(indDc)) indDc = "D";

                                // Several I155 lines for one account, for example one per cost
                                // center, are summed with sign, debit positive and credit
                                // negative. An existing 100 C plus a new 30 D gives -100 + 30 =
                                // -70, stored as 70 with indicator C. A stored indicator other
                                // than "C" counts the stored balance as a debit.
                                double soma = (conta.IndDcInicial == "C" ? -conta.SaldoInicial : conta.SaldoInicial) + (indDc == "C" ? -vlrSaldo : vlrSaldo);
                                conta.SaldoInicial = Math.Abs(soma);
                                conta.IndDcInicial = soma < 0 ? "C" : "D";
                            }
                        }
                    }
                }

                // Fallback labels for the report subtitle when no I030 or I010 filled them.
                if (string.IsNullOrEmpty(empresa.NaturezaLivro)) empresa.NaturezaLivro = "Livro Diário";
                if (string.IsNullOrEmpty(empresa.FormaEscrituracao)) empresa.FormaEscrituracao = "Livro Diário Geral";

                // Without a chart of accounts there is nothing to select, so the flow warns and
                // stops before the dialog.
                if (contasMap.Count == 0)
                {
                    MessageBox.Show("Nenhum plano de contas (registro I050) encontrado na ECD!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Totalizar Saldos Iniciais Hierarquicos (Somar Analíticas nas Sintéticas recursivamente)
                TotalizarSaldosIniciaisHierarquicos(contasMap);

                var listaContasOrdenada = contasMap.Values.OrderBy(c => c.Codigo, new NaturalStringComparer()).ToList();

                UI.ContaRazaoItem contaSelecionada = null;
                bool incluirFilhas = true;
                using (var frm = new UI.frmSelecionarContaECD(listaContasOrdenada, empresa))
                {
                    // A cancelled dialog or no chosen account ends the flow. IncluirFilhas is read
                    // only on OK.
                    if (frm.ShowDialog() != DialogResult.OK || frm.ContaSelecionada == null) return;
                    contaSelecionada = frm.ContaSelecionada;
                    incluirFilhas = frm.IncluirFilhas;
                }

                // --- PASSO 3: Parse Lançamentos I200 e I250 ---
                var contasFilhaParaIncluir = new HashSet<string>();
                // An analytical account, or a synthetic one with children excluded, matches only
                // its own code in the I250 lines.
                if (contaSelecionada.Tipo == "Analítica" || !incluirFilhas)
                {
                    contasFilhaParaIncluir.Add(contaSelecionada.Codigo);
                }
                else
                {
                    // For a synthetic account with children included, every analytical account
                    // below it in the hierarchy is collected.
                    foreach (var c in contasMap.Values)
                    {
                        if (c.Tipo == "Analítica" && IsDescendente(c, contaSelecionada.Codigo, contasMap))
                        {
                            contasFilhaParaIncluir.Add(c.Codigo);
                        }
                    }
                    // If no analytical descendant is found, the synthetic code itself is used, so
                    // the set is never empty.
                    if (contasFilhaParaIncluir.Count == 0) contasFilhaParaIncluir.Add(contaSelecionada.Codigo);
                }

                var linhasRazao = new List<LinhaRazao>();
                // Counts only the I250 lines that match. It keeps their order in the file for the
                // final tie-break in the sort.
                int ordemArquivo = 0;

                using (var srd = new StreamReader(caminhoEcd, encLatin))
                {
                    string linha;
                    // State of the most recent I200 header, carried into each following I250. An
                    // I250 before any I200 gets an empty number and date and DateTime.MinValue.
                    string numLctoAtual = "";
                    string dataLctoAtualStr = "";
                    DateTime dataLctoAtualDt = DateTime.MinValue;
                    string tipoLctoAtual = "";

                    while ((linha = srd.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5 || linha[0] != '|') continue;

                        int pipeIdx = linha.IndexOf('|', 1);
                        if (pipeIdx <= 1) continue;

                        string reg = linha.Substring(1, pipeIdx - 1);
                        var campos = linha.Split('|');

                        if (reg == "I200")
                        {
                            numLctoAtual = campos.Length > 2 ? campos[2].Trim() : "";
                            dataLctoAtualStr = campos.Length > 3 ? FormatDate(campos[3].Trim()) : "";
                            DateTime d;
                            // If the ddMMyyyy parse fails, d stays DateTime.MinValue, so entries
                            // with unreadable dates sort first.
                            DateTime.TryParseExact(campos.Length > 3 ? campos[3].Trim() : "", "ddMMyyyy", null, DateTimeStyles.None, out d);
                            dataLctoAtualDt = d;
                            // A missing type field gives "Normal". An unknown code is kept as its
                            // raw text.
                            tipoLctoAtual = campos.Length > 5 ? DecodificarTipoLcto(campos[5].Trim()) : "Normal";
                        }
                        else if (reg == "I250")
                        {
                            string codCta = campos.Length > 2 ? campos[2].Trim() : "";
                            // Non-matching I250 lines are skipped without advancing ordemArquivo.
                            if (contasFilhaParaIncluir.Contains(codCta))
                            {
                                ordemArquivo++;
                                string indCcus = campos.Length > 3 ? campos[3].Trim() : "";
                                double valor = ParseDouble(campos.Length > 4 ? campos[4] : "0");
                                string indDc = campos.Length > 5 ? campos[5].Trim().ToUpper() : "D";
                                string numDoc = campos.Length > 6 ? campos[6].Trim() : "";
                                string codHistPad = campos.Length > 7 ? campos[7].Trim() : "";
                                string txtHist = campos.Length > 8 ? campos[8].Trim() : "";
                                string codPart = campos.Length > 9 ? campos[9].Trim() : "";

                                string hist = txtHist;
                                // When the standard history code is known, its description comes
                                // first. For example, description "P" with free text "T" gives "P
                                // - T", and an empty free text gives just "P". An unknown code
                                // leaves only the free text.
                                if (!string.IsNullOrEmpty(codHistPad) && historPadMap.TryGetValue(codHistPad, out var descHistPad))
                                {
                                    hist = string.IsNullOrEmpty(hist) ? descHistPad : $"{descHistPad} - {hist}";
                                }

                                // Montar detalhes do participante
                                string participanteStr = codPart;
                                // A known participant shows as "code - name". An unknown one shows
                                // the bare code.
                                if (!string.IsNullOrEmpty(codPart) && participantesMap.TryGetValue(codPart, out var nomeParticipante))
                                {
                                    participanteStr = $"{codPart} - {nomeParticipante}";
                                }

                                // When the lookup misses, c is null, which is why the superior
                                // account is read through a null check.
                                string nomeConta = contasMap.TryGetValue(codCta, out var c) ? c.Descricao : "";
                                string contaSuperiorLinha = c != null ? c.ContaSuperior : "";

                                linhasRazao.Add(new LinhaRazao
                                {
                                    DataStr = dataLctoAtualStr,
                                    DataDt = dataLctoAtualDt,
                                    NumLcto = numLctoAtual,
                                    CodConta = codCta,
                                    NomeConta = nomeConta,
                                    ContaSuperior = contaSuperiorLinha,
                                    CentroCusto = indCcus,
                                    Documento = numDoc,
                                    Participante = participanteStr,
                                    Historico = hist,
                                    Valor = valor,
                                    TipoDC = indDc,
                                    TipoLcto = tipoLctoAtual,
                                    OrdemArquivo = ordemArquivo
                                });
                            }
                        }
                    }
                }

                // Ordenar cronologicamente: Data, Número do Lançamento e ORDEM DO ARQUIVO (Cronológica Real)
                linhasRazao.Sort((a, b) =>
                {
                    // Orders by date, then by entry number as an ordinal string ("10" sorts before
                    // "9"), then by file order. OrdemArquivo makes every key unique, so the
                    // unstable List.Sort still gives a repeatable order.
                    int cmp = a.DataDt.CompareTo(b.DataDt);
                    if (cmp != 0) return cmp;
                    cmp = string.Compare(a.NumLcto, b.NumLcto, StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                    return a.OrdemArquivo.CompareTo(b.OrdemArquivo);
                });

                // Calcular Saldo e Débito/Crédito contínuo
                double saldoAtual = contaSelecionada.SaldoInicial;
                // An account with no opening indicator starts as a debit.
                string saldoIndDcAtual = string.IsNullOrEmpty(contaSelecionada.IndDcInicial) ? "D" : contaSelecionada.IndDcInicial;
                double saldoNumericoAtual = saldoIndDcAtual == "D" ? saldoAtual : -saldoAtual;

                foreach (var lin in linhasRazao)
                {
                    // Any indicator other than "D", including an empty one, is posted as a credit.
                    if (lin.TipoDC == "D")
                    {
                        lin.Debito = lin.Valor;
                        saldoNumericoAtual += lin.Valor;
                    }
                    else
                    {
                        lin.Credito = lin.Valor;
                        saldoNumericoAtual -= lin.Valor;
                    }

                    // A zero balance is shown as D.
                    if (saldoNumericoAtual >= 0)
                    {
                        lin.SaldoApos = saldoNumericoAtual;
                        lin.IndDcApos = "D";
                    }
                    else
                    {
                        lin.SaldoApos = Math.Abs(saldoNumericoAtual);
                        lin.IndDcApos = "C";
                    }
                }

                // Passes the opening balance as an absolute value with its indicator, for the
                // first row of the sheet.
                ExportarRazaoExcel(contaSelecionada, linhasRazao, empresa, saldoAtual, saldoIndDcAtual);

                MessageBox.Show($"Livro Razão da conta '{contaSelecionada.Codigo} - {contaSelecionada.Descricao}' gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar Livro Razão ECD");
                MessageBox.Show("Ocorreu um erro ao processar o Livro Razão da ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Walks up the ContaSuperior links from the account's parent. The visited set stops the
        /// walk on a cycle, and a superior code missing from the map ends it. The account itself is
        /// not counted, since the walk starts above it.
        /// </summary>
        private static bool IsDescendente(UI.ContaRazaoItem c, string codPai, Dictionary<string, UI.ContaRazaoItem> map)
        {
            // Percorre a árvore pelas contas superiores até encontrar a conta pai
            var visited = new HashSet<string>();
            string curSup = c.ContaSuperior;
            while (!string.IsNullOrEmpty(curSup) && visited.Add(curSup))
            {
                if (curSup == codPai) return true;
                if (!map.TryGetValue(curSup, out var supCta)) break;
                curSup = supCta.ContaSuperior;
            }

            // When the links do not reach the parent, the code prefix decides: "1.1.02" counts as
            // a descendant of "1.1".
            if (c.Codigo.StartsWith(codPai + ".")) return true;

            return false;
        }

        /// <summary>
        /// First resets every synthetic balance to 0 D, discarding any I155 amounts read for them.
        /// Then it adds each non-zero analytical balance, signed, to every account up its superior
        /// chain. For example, 1.1.01 at 100 D and 1.1.02 at 150 C under 1.1, under 1, give -50 for
        /// both, stored as 50 C. Synthetic accounts with no contributing children stay at 0 D.
        /// </summary>
        private static void TotalizarSaldosIniciaisHierarquicos(Dictionary<string, UI.ContaRazaoItem> map)
        {
            foreach (var c in map.Values)
            {
                if (c.Tipo == "Sintética")
                {
                    c.SaldoInicial = 0;
                    c.IndDcInicial = "D";
                }
            }

            var somasParciais = new Dictionary<string, double>();

            foreach (var c in map.Values)
            {
                if (c.Tipo == "Analítica" && c.SaldoInicial != 0)
                {
                    double valor = (c.IndDcInicial == "D") ? c.SaldoInicial : -c.SaldoInicial;

                    var visitados = new HashSet<string>();
                    string supAtual = c.ContaSuperior;

                    // The walk stops at the first superior code not in the map. Ancestors reached
                    // before that still receive the value.
                    while (!string.IsNullOrEmpty(supAtual) && visitados.Add(supAtual))
                    {
                        if (!map.TryGetValue(supAtual, out var pai)) break;
                        if (!somasParciais.ContainsKey(supAtual)) somasParciais[supAtual] = 0;
                        somasParciais[supAtual] += valor;
                        supAtual = pai.ContaSuperior;
                    }

                    // This runs only when the account has no superior at all. A non-empty but
                    // unknown superior has already been added to visitados, so it does not reach
                    // here.
                    if (visitados.Count == 0 && c.Codigo.Contains("."))
                    {
                        string codHierarquico = c.Codigo;
                        // Strips one dot segment at a time, "1.1.01" to "1.1" to "1", and credits
                        // each prefix that exists as a synthetic account.
                        while (codHierarquico.Contains(".") && visitados.Add(codHierarquico))
                        {
                            int ldx = codHierarquico.LastIndexOf('.');
                            codHierarquico = codHierarquico.Substring(0, ldx);
                            if (map.TryGetValue(codHierarquico, out var paiSint) && paiSint.Tipo == "Sintética")
                            {
                                if (!somasParciais.ContainsKey(codHierarquico)) somasParciais[codHierarquico] = 0;
                                somasParciais[codHierarquico] += valor;
                            }
                        }
                    }
                }
            }

            // Writes each sum back as an absolute value with its indicator. A sum of exactly zero
            // is stored as D.
            foreach (var kvp in somasParciais)
            {
                if (map.TryGetValue(kvp.Key, out var paiSint))
                {
                    if (kvp.Value >= 0)
                    {
                        paiSint.SaldoInicial = kvp.Value;
                        paiSint.IndDcInicial = "D";
                    }
                    else
                    {
                        paiSint.SaldoInicial = Math.Abs(kvp.Value);
                        paiSint.IndDcInicial = "C";
                    }
                }
            }
        }

        /// <summary>
        /// Unknown nature codes are returned unchanged, so they still show in the report.
        /// </summary>
        private static string ObterDescricaoNatureza(string codNat)
        {
            return codNat switch
            {
                "01" => "Ativo",
                "02" => "Passivo",
                "03" => "Patrimônio Líquido",
                "04" => "Resultado",
                "05" => "Compensação",
                "09" => "Outras",
                _ => codNat
            };
        }

        /// <summary>
        /// Unknown entry-type codes are returned unchanged.
        /// </summary>
        private static string DecodificarTipoLcto(string ind)
        {
            return ind switch
            {
                "N" => "Normal",
                "E" => "Encerramento",
                "X" => "Extemporâneo",
                _ => ind
            };
        }

        /// <summary>
        /// An eight-character value that parses as an integer is split by position into the first
        /// two, next two and last four characters, joined with slashes. Anything else, including
        /// null, is returned as is.
        /// </summary>
        private static string FormatDate(string dt)
        {
            if (!string.IsNullOrEmpty(dt) && dt.Length == 8)
            {
                if (long.TryParse(dt, out _))
                {
                    return $"{dt.Substring(0, 2)}/{dt.Substring(2, 2)}/{dt.Substring(4, 4)}";
                }
            }
            return dt;
        }

        /// <summary>
        /// Replaces the comma decimal separator before parsing with the invariant culture, so
        /// "1234,56" becomes 1234.56. Blank or unparseable text yields 0 without an error.
        /// </summary>
        private static double ParseDouble(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            if (double.TryParse(valor.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return 0;
        }

        /// <summary>
        /// Keeps only the digits. With exactly 14 digits, the zero placeholders of the custom
        /// format print the mask with leading zeros intact. Any other length returns the input
        /// unchanged, and blank input returns an empty string.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            if (string.IsNullOrWhiteSpace(cnpj)) return "";
            string num = new string(cnpj.Where(char.IsDigit).ToArray());
            if (num.Length == 14)
            {
                return Convert.ToUInt64(num).ToString(@"00\.000\.000\/0000\-00");
            }
            return cnpj;
        }

        private static void ExportarRazaoExcel(UI.ContaRazaoItem conta, List<LinhaRazao> linhas, EmpresaECD emp, double saldoInicial, string indDcInicial)
        {
            // Excel is driven late-bound through the dynamic COM object, so a wrong member name
            // fails only at runtime and is caught by the caller's try block.
            dynamic excel = ExcelDnaUtil.Application;
            dynamic ws = excel.Workbooks.Add().Worksheets[1];
            ws.Name = "Razão ECD";

            string[] headers = { "DATA", "NUM_LCTO", "TIPO_LCTO", "COD_CTA", "NOME_CONTA", "CENTRO_CUSTO", "DOCUMENTO", "PARTICIPANTE", "HISTORICO", "DEBITO", "CREDITO", "SALDO", "D/C" };
            var dados = new object[linhas.Count + 1, headers.Length];
            // Row 0 is the opening-balance row. It holds the period start date, the label, the
            // balance and its indicator, and its other cells stay null.
            dados[0, 0] = emp.DtIni;
            dados[0, 8] = "SALDO ANTERIOR";
            dados[0, 11] = saldoInicial;
            dados[0, 12] = indDcInicial;
            for (int i = 0; i < linhas.Count; i++)
            {
                var l = linhas[i];
                dados[i + 1, 0] = l.DataStr;
                // The leading apostrophe makes Excel keep these codes as text, so leading zeros
                // and long digit strings are not turned into numbers.
                dados[i + 1, 1] = "'" + l.NumLcto;
                dados[i + 1, 2] = l.TipoLcto;
                dados[i + 1, 3] = "'" + l.CodConta;
                dados[i + 1, 4] = l.NomeConta;
                dados[i + 1, 5] = "'" + l.CentroCusto;
                dados[i + 1, 6] = "'" + l.Documento;
                dados[i + 1, 7] = l.Participante;
                dados[i + 1, 8] = l.Historico;
                // Each line has only one side set. The other side keeps its default of 0.
                dados[i + 1, 9] = l.Debito;
                dados[i + 1, 10] = l.Credito;
                dados[i + 1, 11] = l.SaldoApos;
                dados[i + 1, 12] = l.IndDcApos;
            }

            string titulo = $"LORLENIA - LIVRO RAZÃO ECD - CONTA {conta.Codigo} - {conta.Descricao} ({conta.Tipo}, {ObterDescricaoNatureza(conta.CodNat)})";
            string subtitulo = $"{emp.RazaoSocial} | CNPJ: {FormatarCnpj(emp.Cnpj)} | Período: {emp.DtIni} a {emp.DtFin} | {emp.FormaEscrituracao} ({emp.FinalidadeEscrituracao}) | {linhas.Count:N0} lançamentos";
            TabelaECD.Montar(ws, titulo, subtitulo, 4, headers, dados, 10, 11, 12);
            ws.Range[ws.Cells[5, 1], ws.Cells[5, headers.Length]].Font.Bold = true;
            ws.Columns.AutoFit();
        }
    }
}
