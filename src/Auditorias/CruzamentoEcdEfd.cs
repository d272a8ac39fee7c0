/*
 * Cross-checks debit postings from SPED ECD ledger files against values from EFD Contribuições
 * files, for the accounts an analyst flagged in an Excel trial balance. Executar gates the run on
 * the license check, and ExecutarLicenciado then walks through three file-selection steps. It
 * reads the flagged accounts from the workbook, scans the ECD files for debit items on those
 * accounts while collecting the company name and ECD periods, and hands the accounts and periods
 * to the EFD processing and the export. The account dictionary from the first step is the key set
 * that every later step matches codes against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.FuncUteis;
using LorleNia.Licenciamento;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        /// <summary>
        /// Runs the audit only when LicenseManager.PodeExecutar returns true; otherwise it returns
        /// without any message.
        /// </summary>
        internal static void Executar()
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        /// <summary>
        /// The steps must run in this order, because each one's output feeds the next: accounts
        /// drive the ECD filter, and ECD periods drive the EFD filter.
        /// </summary>
        internal static void ExecutarLicenciado()
        {
            try
            {
                // PASSO 1: Selecionar planilha do balancete em que o analista marcou "SIM"
                MessageBox.Show("PASSO 1: Selecione a planilha do Balancete ECD que você salvou (já com os 'SIM' preenchidos na primeira coluna).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A null or empty selection means the dialog was cancelled, and the run ends
                // silently; only the first selected workbook is read.
                string[] arquivosBalancete = Dialogos.SelecionarArquivos("Selecione a Planilha Balancete ECD", "Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm");
                if (arquivosBalancete == null || arquivosBalancete.Length == 0) return;

                // Keys are analytic account codes, already expanded from any selected synthetic
                // accounts.
                Dictionary<string, ContaAnalise> contasAnalise = LerContasDoBalancete(arquivosBalancete[0]);

                if (contasAnalise.Count == 0)
                {
                    MessageBox.Show("Nenhuma conta marcada com 'SIM' foi encontrada na planilha.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                MessageBox.Show($"Foram identificadas {contasAnalise.Count} contas analíticas para auditoria (expandindo contas sintéticas selecionadas).\n\nPASSO 2: Selecione os arquivos TXT da ECD (SPED Contábil) para extrair os lançamentos destas contas.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                string[] arquivosEcd = Dialogos.SelecionarArquivos("Selecione os arquivos da ECD", "Arquivos TXT (*.txt)|*.txt");
                if (arquivosEcd == null || arquivosEcd.Length == 0) return;

                string empresa = "";
                // ProcessarEcd fills periodosEcd as a side effect, adding one entry per 0000
                // record with valid dates, and returns the company name through the out parameter.
                List<(DateTime inicio, DateTime fim)> periodosEcd = new List<(DateTime, DateTime)>();
                List<LancamentoECD> lancamentosEcd = ProcessarEcd(arquivosEcd, contasAnalise, periodosEcd, out empresa);

                // Without at least one ECD period the EFD files cannot be filtered, so the run
                // stops here.
                if (periodosEcd.Count == 0)
                {
                    MessageBox.Show("Não foi possível identificar o período de apuração nos arquivos da ECD selecionados.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The displayed range goes from the earliest start to the latest end. For example,
                // files for 01/01/2022–31/12/2022 and 01/01/2023–31/12/2023 show 01/01/2022 to
                // 31/12/2023, while the full list of periods is what goes to the EFD step.
                DateTime menorDataEcd = periodosEcd.Min(p => p.inicio);
                DateTime maiorDataEcd = periodosEcd.Max(p => p.fim);

                MessageBox.Show($"Período da ECD identificado: {menorDataEcd:dd/MM/yyyy} até {maiorDataEcd:dd/MM/yyyy}.\n\nPASSO 3: Selecione o(s) arquivo(s) TXT da EFD Contribuições (PIS/COFINS).\n\n(Apenas os arquivos da EFD que estiverem dentro do período da ECD serão considerados).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                string[] arquivosEfd = Dialogos.SelecionarArquivos("Selecione a EFD Contribuições", "Arquivos TXT (*.txt)|*.txt");
                if (arquivosEfd == null || arquivosEfd.Length == 0) return;

                Logger.LogInfo("Iniciando cruzamento ECD x EFD.");
                // The tuple holds, in order, the per-account EFD values, the EFD periods actually
                // used and the count of EFD files skipped for falling outside the ECD periods, as
                // the final summary labels them.
                var resultadoEfd = ProcessarEfdContribuicoes(arquivosEfd, contasAnalise, periodosEcd);
                Dictionary<string, ValoresEFD> valoresEfd = resultadoEfd.Item1;
                List<string> periodosEfdUsados = resultadoEfd.Item2;
                int efdIgnoradasPorPeriodo = resultadoEfd.Item3;

                // Export happens before the totals are shown, so an exception here skips the
                // success message and goes to the catch below.
                ExportarResultado(contasAnalise, lancamentosEcd, valoresEfd, periodosEfdUsados, empresa);

                // Bases are summed over every account entry, and the :C2 format uses the current
                // culture's currency symbol.
                double totalBasePis = valoresEfd.Values.Sum(v => v.BasePis);
                double totalBaseCofins = valoresEfd.Values.Sum(v => v.BaseCofins);
                int qtdeArquivosEfdUsados = periodosEfdUsados.Count;

                MessageBox.Show($"Cruzamento concluído com sucesso!\n\nPeríodo ECD: {menorDataEcd:dd/MM/yyyy} a {maiorDataEcd:dd/MM/yyyy}\nEFD Contribuições consideradas: {qtdeArquivosEfdUsados} arquivo(s)/mês(es) dentro do período da ECD\nEFD ignoradas (fora da ECD): {efdIgnoradasPorPeriodo} arquivo(s)\n\nTotal Base PIS apurada: {totalBasePis:C2}\nTotal Base COFINS apurada: {totalBaseCofins:C2}", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure in any step lands here: the exception is logged and the user only
                // sees a generic message.
                Logger.LogError(ex, "Erro ao cruzar ECD x EFD");
                MessageBox.Show("Ocorreu um erro ao processar o cruzamento. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the workbook in the running Excel host and loads the first sheet's used range into
        /// a 1-based array. It locates the header row, builds a map of every account, then returns
        /// the selected analytic accounts plus the analytic descendants of selected synthetic ones.
        /// </summary>
        private static Dictionary<string, ContaAnalise> LerContasDoBalancete(string excelPath)
        {
            // Retorna apenas CONTAS ANALÍTICAS elegíveis para auditoria:
            //  - contas analíticas marcadas diretamente com "SIM"
            //  - contas analíticas descendentes de contas sintéticas marcadas com "SIM" (expansão pela Conta Superior)
            Dictionary<string, ContaAnalise> resultados = new Dictionary<string, ContaAnalise>();
            // Holds every row, not only the selected ones, so a selected synthetic account can be
            // expanded through unselected intermediate accounts.
            Dictionary<string, InfoContaBalancete> arvoreContas = new Dictionary<string, InfoContaBalancete>();

            dynamic excelApp = null;
            dynamic wb = null;

            try
            {
                object objApp = ExcelDnaUtil.Application;
                excelApp = objApp;

                // Opened through the ExcelDna host application; the finally block closes it
                // whatever happens during reading.
                wb = excelApp.Workbooks.Open(excelPath);
                dynamic ws = wb.Worksheets[1];
                dynamic usedRange = ws.UsedRange;
                // Excel returns a 1-based two-dimensional array here, which is why every loop
                // below starts at 1.
                object[,] data = usedRange.Value;

                int numLinhas = data.GetLength(0);
                int numCols = data.GetLength(1);

                int rowHeader = 0;
                int colSim = 0, colCodCta = 0, colCodCtaSup = 0, colTipo = 0, colDescricao = 0;

                // The header row is the first row whose column 1 contains "ANALISAR",
                // case-insensitively; rows above it are ignored.
                for (int r = 1; r <= numLinhas; r++)
                {
                    if (data[r, 1] != null && data[r, 1].ToString().ToUpper().Contains("ANALISAR"))
                    {
                        rowHeader = r;
                        for (int c = 1; c <= numCols; c++)
                        {
                            string hdr = data[r, c]?.ToString()?.ToUpper() ?? "";
                            // ANALISAR is matched as a substring and the other headers by exact
                            // upper-cased text; when a header repeats, the last matching column
                            // wins.
                            if (hdr.Contains("ANALISAR")) colSim = c;
                            if (hdr == "COD_CTA") colCodCta = c;
                            if (hdr == "COD_CTA_SUP") colCodCtaSup = c;
                            if (hdr == "TIPO") colTipo = c;
                            if (hdr == "DESCRICAO") colDescricao = c;
                        }
                        break;
                    }
                }

                // Without the header row, the ANALISAR column or the COD_CTA column, nothing is
                // read and an empty dictionary comes back, which the caller reports as no flagged
                // accounts.
                if (rowHeader > 0 && colSim > 0 && colCodCta > 0)
                {
                    // 1) Construir mapa de toda a árvore de contas a partir da planilha
                    for (int r = rowHeader + 1; r <= numLinhas; r++)
                    {
                        string codCta = data[r, colCodCta]?.ToString()?.Trim() ?? "";
                        // A leading apostrophe is dropped, so '1.01 and 1.01 produce the same key.
                        if (codCta.StartsWith("'")) codCta = codCta.Substring(1);
                        if (string.IsNullOrEmpty(codCta)) continue;

                        string sim = data[r, colSim]?.ToString()?.ToUpper()?.Trim() ?? "";
                        // Only "SIM" or "S" select a row after trimming and upper-casing: "sim "
                        // selects, "X" does not.
                        bool selecionada = (sim == "SIM" || sim == "S");

                        string codCtaSup = colCodCtaSup > 0 ? (data[r, colCodCtaSup]?.ToString()?.Trim() ?? "") : "";
                        if (codCtaSup.StartsWith("'")) codCtaSup = codCtaSup.Substring(1);
                        string tipo = colTipo > 0 ? (data[r, colTipo]?.ToString()?.Trim() ?? "") : "";
                        string descricao = colDescricao > 0 ? (data[r, colDescricao]?.ToString()?.Trim() ?? "") : "";

                        // When a code appears twice, the first row's data, including its selection
                        // flag, is kept and later rows are ignored.
                        if (!arvoreContas.ContainsKey(codCta))
                        {
                            arvoreContas[codCta] = new InfoContaBalancete
                            {
                                CodCta = codCta,
                                CodCtaSup = codCtaSup,
                                Tipo = tipo,
                                Descricao = descricao,
                                Selecionada = selecionada
                            };
                        }
                    }

                    // 2) Expandir contas selecionadas para incluir as analíticas descendentes (recursivamente pela Conta Superior)
                    foreach (var info in arvoreContas.Values)
                    {
                        // Unselected accounts matter only as links in other accounts' parent
                        // chains.
                        if (!info.Selecionada) continue;

                        // Tipo is compared exactly, so spellings other than "Analítica" or
                        // "Sintética" fall to the last branch.
                        if (info.Tipo == "Analítica")
                        {
                            if (!resultados.ContainsKey(info.CodCta))
                            {
                                resultados[info.CodCta] = new ContaAnalise
                                {
                                    CodCta = info.CodCta,
                                    Descricao = info.Descricao
                                };
                            }
                        }
                        else if (info.Tipo == "Sintética")
                        {
                            // Sintética: expandir todas as contas analíticas que "herdam" esta conta via coluna Conta Superior (recursivamente)
                            foreach (var descendente in arvoreContas.Values)
                            {
                                // Only analytic accounts are collected; synthetic accounts are
                                // only passed through while climbing the chain, and each selected
                                // synthetic account rescans the whole map.
                                if (descendente.Tipo != "Analítica") continue;

                                // Caminhar a cadeia de "Conta Superior" do descendente para ver se atinge info.CodCta
                                bool ehDescendente = false;
                                // visitados ends the walk if the parent chain loops, for example
                                // A→B→A, so a cyclic sheet cannot hang the loop.
                                HashSet<string> visitados = new HashSet<string>();
                                string cursor = descendente.CodCtaSup;
                                while (!string.IsNullOrEmpty(cursor) && visitados.Add(cursor))
                                {
                                    if (cursor == info.CodCta) { ehDescendente = true; break; }
                                    InfoContaBalancete paiInfo;
                                    // A parent absent from the sheet ends the chain without a
                                    // match, though the prefix test below can still match.
                                    if (!arvoreContas.TryGetValue(cursor, out paiInfo)) break;
                                    cursor = paiInfo.CodCtaSup;
                                }

                                // Fallback pelo código: se a árvore estiver incompleta (sem Conta Superior), usar prefixo "COD_CTA."
                                if (!ehDescendente && descendente.CodCta.StartsWith(info.CodCta + "."))
                                {
                                    // The prefix includes the dot, so selecting 1.1 captures
                                    // 1.1.05 but not 1.10.
                                    ehDescendente = true;
                                }

                                // Each code is added once, even when several selected ancestors
                                // reach it or it was also flagged directly.
                                if (ehDescendente && !resultados.ContainsKey(descendente.CodCta))
                                {
                                    resultados[descendente.CodCta] = new ContaAnalise
                                    {
                                        CodCta = descendente.CodCta,
                                        Descricao = descendente.Descricao
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Outros tipos (indefinidos): tratar como analítica
                            if (!resultados.ContainsKey(info.CodCta))
                            {
                                // Accounts with an empty or unrecognized Tipo, including every row
                                // when the TIPO column is absent, are kept as they are without
                                // expansion.
                                resultados[info.CodCta] = new ContaAnalise
                                {
                                    CodCta = info.CodCta,
                                    Descricao = info.Descricao
                                };
                            }
                        }
                    }
                }
            }
            finally
            {
                // Closed with false, so the analyst's workbook is not saved; the Excel application
                // itself is not quit.
                if (wb != null) wb.Close(false);
            }

            return resultados;
        }

        /// <summary>
        /// Reads each ECD file line by line as Windows-1252 and tracks the date of the latest I200
        /// entry. It keeps I250 debit items whose account matches a selected one, appends each 0000
        /// period to the caller's list and returns the company name through empresaOut.
        /// </summary>
        private static List<LancamentoECD> ProcessarEcd(string[] arquivos, Dictionary<string, ContaAnalise> contas, List<(DateTime inicio, DateTime fim)> periodosEcd, out string empresaOut)
        {
            // On .NET Core and later, code page 1252 is only available after this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding latin1 = Encoding.GetEncoding(1252);

            List<LancamentoECD> lancamentos = new List<LancamentoECD>();
            string empresa = "";
            // Carries the latest I200 date into the I250 lines that follow; it is declared outside
            // the file loop, so it is shared across all files.
            DateTime dataInicio = DateTime.MinValue;

            foreach (var arq in arquivos)
            {
                using (var sr = new StreamReader(arq, latin1))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Text before the first pipe is discarded, and lines without any pipe are
                        // skipped.
                        int pipeIndex = line.IndexOf('|');
                        if (pipeIndex < 0) continue;
                        if (pipeIndex > 0) line = line.Substring(pipeIndex);

                        // Skips short lines and lines whose register code is empty or lacks a
                        // closing pipe; for example, "||x" and "|0000" are both skipped.
                        if (line.Length < 5 || line.IndexOf('|', 1) <= 1) continue;

                        // After Split, partes[0] is the empty text before the leading pipe, so
                        // "|I250|1.01|..." gives partes[1]="I250" and partes[2]="1.01".
                        string[] partes = line.Split('|');
                        string reg = partes.Length > 1 ? partes[1] : "";

                        if (reg == "0000")
                        {
                            // The company name comes from field 5 of the first 0000 record that
                            // provides it; later files do not overwrite it.
                            if (string.IsNullOrEmpty(empresa) && partes.Length > 5) empresa = partes[5].Trim();
                            string dtIni = GetSafe(partes, 3);
                            string dtFin = GetSafe(partes, 4);
                            // Both dates must be exactly eight characters in ddMMyyyy, for example
                            // 01012023 and 31122023; a 0000 record with bad dates adds no period.
                            if (dtIni.Length == 8 && dtFin.Length == 8 && DateTime.TryParseExact(dtIni, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out DateTime ini) && DateTime.TryParseExact(dtFin, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out DateTime fim))
                            {
                                periodosEcd.Add((ini, fim));
                            }
                        }
                        else if (reg == "I200")
                        {
                            string dt = partes.Length > 3 ? partes[3].Trim() : "";
                            if (dt.Length == 8)
                            {
                                // A failed parse sets dataInicio to DateTime.MinValue, which later
                                // gives an empty MesAno.
                                DateTime.TryParseExact(dt, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out dataInicio);
                            }
                        }
                        else if (reg == "I250")
                        {
                            // Fields used from I250: 2 is the account code, 4 the amount, 5 the
                            // debit/credit indicator and 8 the history text.
                            string codConta = partes.Length > 2 ? partes[2].Trim() : "";
                            string indDC = partes.Length > 5 ? partes[5].Trim() : "";

                            string chaveConta = null;
                            // An exact key match is tried first; otherwise every selected code is
                            // passed through NormalizarCodigo and compared, and the first match is
                            // taken.
                            if (contas.ContainsKey(codConta))
                            {
                                chaveConta = codConta;
                            }
                            else
                            {
                                string norm = NormalizarCodigo(codConta);
                                foreach (var kv in contas)
                                {
                                    if (NormalizarCodigo(kv.Key) == norm) { chaveConta = kv.Key; break; }
                                }
                            }

                            // Only debit items ("D") on matched accounts are kept; credits and
                            // unmatched accounts are dropped.
                            if (indDC == "D" && !string.IsNullOrEmpty(chaveConta))
                            {
                                LancamentoECD l = new LancamentoECD();
                                l.CodCta = chaveConta;
                                l.Descricao = contas[chaveConta].Descricao;
                                l.Data = dataInicio;
                                // For example, an I200 date of 15/03/2023 gives "03/2023".
                                l.MesAno = dataInicio != DateTime.MinValue ? dataInicio.ToString("MM/yyyy") : "";
                                // A missing amount field is parsed as "0".
                                l.Valor = ParseDouble(partes.Length > 4 ? partes[4] : "0");
                                l.Historico = partes.Length > 8 ? partes[8].Trim() : "";
                                lancamentos.Add(l);
                            }
                        }
                    }
                }
            }

            // The returned list keeps file order and then line order within each file.
            empresaOut = empresa;
            return lancamentos;
        }
    }
}
