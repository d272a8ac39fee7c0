/*
 * Builds a monthly trial balance from one or more ECD (SPED Contábil) text files and writes it to
 * a new Excel workbook. After a license check, the user picks the files, `LerBalanceteMensal`
 * parses them line by line, and `ExportarBalanceteMensal` writes the rows. Parsing gathers the
 * chart of accounts (I050), referential codes (I051), periods (I150) and period balances (I155),
 * plus the CNPJ and overall date range (0000). Balances are then merged per month and account,
 * spread across every account in the chart, and rolled up into their synthetic parents. Zero rows
 * are dropped, and the rest are sorted by month and account code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteMensalECD
    {
        internal static void Executar()
        {
            // When the license check fails, the method returns without showing any dialog or
            // reading any file.
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        internal static void ExecutarLicenciado()
        {
            try
            {
                // Any exception from reading or exporting lands in the catch below. It is logged
                // and reported in one generic message, so the real cause is only in the log.
                MessageBox.Show("PASSO 1: Selecione o(s) arquivo(s) da ECD (SPED Contábil).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var selectArq = Dialogos.SelecionarArquivos("Selecione os arquivos da ECD", "Arquivos TXT (*.txt)|*.txt");
                if (selectArq == null || selectArq.Length == 0) return;

                Logger.LogInfo($"Iniciando geração do Balancete Mensal da ECD.");

                var ecdData = LerBalanceteMensal(selectArq);
                // An empty result means no I155 rows produced a non-zero line, either in the files
                // or after zero rows were filtered out. The export is skipped then, which also
                // keeps its row range from being empty.
                if (ecdData.Linhas.Count == 0)
                {
                    MessageBox.Show("Nenhum saldo periódico encontrado nos registros I150/I155 da ECD!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ExportarBalanceteMensal(ecdData.Linhas, ecdData.Cnpj, ecdData.PrimeiraData, ecdData.UltimaData);
                MessageBox.Show($"Balancete Mensal gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar Balancete Mensal da ECD");
                MessageBox.Show("Ocorreu um erro ao processar o Balancete Mensal. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static (List<LinhaBalanceteMensal> Linhas, string Cnpj, string PrimeiraData, string UltimaData) LerBalanceteMensal(string[] arquivos)
        {
            // Registering the code-pages provider is what makes code page 1252 available through
            // `Encoding.GetEncoding`. The files are read as Windows-1252 so accented account names
            // decode correctly.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var enc1252 = Encoding.GetEncoding(1252);

            var cadastroContas = new Dictionary<string, PlanoContaItem>();
            var saldosPeriodos = new List<SaldoPeriodoItem>();

            string cnpj = "";
            // The dates start at opposite extremes, so the first parsed 0000 date replaces them.
            // If none parse, they stay at the sentinels and come out as empty strings at the end.
            DateTime gPrimeiro = DateTime.MaxValue;
            DateTime gUltimo = DateTime.MinValue;

            foreach (var arq in arquivos)
            {
                // The period and current account are reset per file. I155 rows before any I150 in
                // a file get empty dates, and I051 rows before any I050 are ignored.
                string currentDtIni = "";
                string currentDtFin = "";
                string currentMesAno = "";
                PlanoContaItem? contaAtual = null;

                using (var sr = new StreamReader(arq, enc1252))
                {
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // A valid record begins with a pipe. After splitting, `cols[0]` is always
                        // the empty text before that pipe and `cols[1]` is the record name, so
                        // field N of the layout sits at `cols[N+1]`.
                        if (string.IsNullOrWhiteSpace(line) || line.Length < 5 || line[0] != '|') continue;

                        int pos = line.IndexOf('|', 1);
                        if (pos <= 1) continue;
                        
                        string reg = line.Substring(1, pos - 1);
                        var cols = line.Split('|');

                        if (reg == "0000")
                        {
                            // Only the first non-empty CNPJ is kept. The start and end dates are
                            // folded into a minimum and maximum across all files.
                            if (string.IsNullOrEmpty(cnpj) && cols.Length > 6) cnpj = cols[6].Trim();
                            if (cols.Length > 4)
                            {
                                if (DateTime.TryParseExact(cols[3], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out var d1)) if (d1 < gPrimeiro) gPrimeiro = d1;
                                if (DateTime.TryParseExact(cols[4], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out var d2)) if (d2 > gUltimo) gUltimo = d2;
                            }
                        }
                        else if (reg == "I050")
                        {
                            string codCta = cols.Length > 6 ? cols[6].Trim() : "";
                            string tipo = cols.Length > 4 ? cols[4].Trim().ToUpperInvariant() : ""; // A or S
                            string nivel = cols.Length > 5 ? cols[5].Trim() : "";
                            string codCtaSuperior = cols.Length > 7 ? cols[7].Trim() : "";
                            string nome = cols.Length > 8 ? cols[8].Trim() : "";

                            // Only the first I050 seen for a code is stored, even across files.
                            // Any value other than "S" becomes "Analítica".
                            if (!string.IsNullOrEmpty(codCta) && !cadastroContas.ContainsKey(codCta))
                            {
                                cadastroContas[codCta] = new PlanoContaItem
                                {
                                    Codigo = codCta,
                                    ContaSuperior = codCtaSuperior,
                                    Nivel = nivel,
                                    Tipo = tipo == "S" ? "Sintética" : "Analítica",
                                    Descricao = nome
                                };
                            }
                            // The current account points at the stored entry, so later I051 rows
                            // update the shared plan item even when this I050 was a repeat.
                            contaAtual = string.IsNullOrEmpty(codCta) ? null : cadastroContas[codCta];
                        }
                        else if (reg == "I051")
                        {
                            var lastCta = contaAtual;
                            if (lastCta != null)
                            {
                                string codCta = "";
                                // The referential code is taken as the last non-blank field,
                                // scanning from the end down to index 2, whatever the record's
                                // column count.
                                for (int k = cols.Length - 1; k >= 2; k--)
                                {
                                    if (!string.IsNullOrWhiteSpace(cols[k]))
                                    {
                                        codCta = cols[k].Trim();
                                        break;
                                    }
                                }

                                if (!string.IsNullOrEmpty(codCta))
                                {
                                    // Several I051 rows for one account are joined with " / ". A
                                    // code is skipped when the existing text already contains it.
                                    if (string.IsNullOrEmpty(lastCta.ContaReferencial))
                                        lastCta.ContaReferencial = codCta;
                                    else if (!lastCta.ContaReferencial.Contains(codCta))
                                        lastCta.ContaReferencial += " / " + codCta;
                                }
                            }
                        }
                        else if (reg == "I150")
                        {
                            currentDtIni = cols.Length > 2 ? cols[2].Trim() : "";
                            currentDtFin = cols.Length > 3 ? cols[3].Trim() : "";
                            
                            // Formar MesAno "MM/yyyy"
                            if (DateTime.TryParseExact(currentDtIni, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out var ini))
                            {
                                // For example, "01032024" gives "03/2024". An unparseable start
                                // date is kept verbatim as the month key.
                                currentMesAno = ini.ToString("MM/yyyy");
                            }
                            else
                            {
                                currentMesAno = currentDtIni; // fallback
                            }
                        }
                        else if (reg == "I155")
                        {
                            string codCta = cols.Length > 2 ? cols[2].Trim() : "";
                            // A missing final indicator defaults to "D", so a short row is treated
                            // as a debit balance.
                            string indDebCred = cols.Length > 9 ? cols[9].Trim().ToUpperInvariant() : "D"; // I155 tem indic dc no final

                            // Puxando os valores de I155: |I155|COD_CTA|COD_CCUS|VL_SLD_INI|IND_DC_INI|VL_DEB|VL_CRD|VL_SLD_FIN|IND_DC_FIN|
                            // Indexes baseados no split('|'):
                            // [0]="" [1]=I155 [2]=CTA [3]=CCUS [4]=VL_SLD_INI [5]=IND_DC_INI [6]=VL_DEB [7]=VL_CRD [8]=VL_SLD_FIN [9]=IND_DC_FIN
                            
                            string ccus = cols.Length > 3 ? cols[3].Trim() : "";
                            double saldoIni = ParseDouble(cols.Length > 4 ? cols[4] : "0");
                            string indDcIni = cols.Length > 5 ? cols[5].Trim().ToUpperInvariant() : "D";
                            double deb = ParseDouble(cols.Length > 6 ? cols[6] : "0");
                            double cred = ParseDouble(cols.Length > 7 ? cols[7] : "0");
                            double saldoFin = ParseDouble(cols.Length > 8 ? cols[8] : "0");

                            saldosPeriodos.Add(new SaldoPeriodoItem
                            {
                                MesAno = currentMesAno,
                                DtIni = currentDtIni,
                                DtFin = currentDtFin,
                                CodigoConta = codCta,
                                CentroCusto = ccus,
                                SaldoInicial = saldoIni,
                                IndDcIni = indDcIni,
                                Debitos = deb,
                                Creditos = cred,
                                SaldoFinal = saldoFin,
                                IndDcFin = indDebCred
                            });
                        }
                    }
                }
            }

// Agrupar saldosPeriodos por MesAno e CodigoConta (somando os saldos repetidos)
var saldosAgrupados = saldosPeriodos
    .GroupBy(x => new { x.MesAno, x.CodigoConta })
    .Select(g => {
        // Rows for the same month and account, such as those split by cost center, are merged into
        // one. Balances are signed, with debit positive and credit negative, before summing. For
        // example, 100 D and 30 C give +70, which becomes 70 "D". A net of zero gets an empty
        // indicator, and the cost center is not carried over.
        var first = g.First();
        double sldI = g.Sum(x => x.IndDcIni == "C" ? -x.SaldoInicial : x.SaldoInicial);
        double sldD = g.Sum(x => x.Debitos);
        double sldC = g.Sum(x => x.Creditos);
        double sldF = g.Sum(x => x.IndDcFin == "C" ? -x.SaldoFinal : x.SaldoFinal);

        return new SaldoPeriodoItem
        {
            MesAno = g.Key.MesAno,
            CodigoConta = g.Key.CodigoConta,
            DtIni = first.DtIni,
            DtFin = first.DtFin,
            SaldoInicial = Math.Abs(sldI),
            IndDcIni = sldI < 0 ? "C" : (sldI > 0 ? "D" : ""),
            Debitos = sldD,
            Creditos = sldC,
            SaldoFinal = Math.Abs(sldF),
            IndDcFin = sldF < 0 ? "C" : (sldF > 0 ? "D" : "")
        };
    }).ToList();

            // Months keep the order in which they first appear. Chronological order is only
            // restored by the final sort.
            var mesesDistintos = saldosAgrupados.Select(x => x.MesAno).Distinct().ToList();
            
            var linhasFinal = new List<LinhaBalanceteMensal>();

            foreach (var mes in mesesDistintos)
            {
                // 1. Coleta todos os saldos analíticos desse mês
                var saldosDoMes = saldosAgrupados.Where(x => x.MesAno == mes).ToDictionary(x => x.CodigoConta, x => x);

                // 2. Preenche a estrutura com o Plano de contas COmpleto (mesmo sintéticos ou sem saldo)
                var linhasDoMes = new Dictionary<string, LinhaBalanceteMensal>();

                // Every account in the chart gets a line each month, even without a balance. I155
                // accounts missing from I050 never reach the output.
                foreach (var cad in cadastroContas.Values)
                {
                    var linha = new LinhaBalanceteMensal
                    {
                        MesAno = mes,
                        CodigoConta = cad.Codigo,
                        ContaSuperior = cad.ContaSuperior,
                        Nivel = cad.Nivel,
                        Tipo = cad.Tipo,
                        Descricao = cad.Descricao,
                        ContaReferencial = cad.ContaReferencial
                    };

                    // Grouping made the (month, account) key unique, so `ToDictionary` cannot fail
                    // on duplicate codes here.
                    if (saldosDoMes.TryGetValue(cad.Codigo, out var saldoAgregado))
                    {
                        linha.SaldoInicial = saldoAgregado.SaldoInicial;
                        linha.IndDcIni = saldoAgregado.IndDcIni;
                        linha.Debitos = saldoAgregado.Debitos;
                        linha.Creditos = saldoAgregado.Creditos;
                        linha.SaldoFinal = saldoAgregado.SaldoFinal;
                        linha.IndDcFin = saldoAgregado.IndDcFin;
                    }

                    linhasDoMes[cad.Codigo] = linha;
                }

                // 3. Propagar saldos (Débitos, Créditos, Saldos Iniciais e Finais) para as contas sintéticas acima
                foreach (var l in linhasDoMes.Values)
                {
                    // Apenas contas analíticas com movimento contribuem para as contas superiores
                    if (l.Tipo == "Analítica" && (l.Debitos != 0 || l.Creditos != 0 || l.SaldoInicial != 0 || l.SaldoFinal != 0))
                    {
                        // `parentes` records every code visited. It stops the climb if the
                        // ContaSuperior links form a cycle, and it also decides whether the
                        // dotted-code fallback runs.
                        var parentes = new HashSet<string>();
                        string pai = l.ContaSuperior;
                        
                        // Balances are re-signed the same way as in grouping, so a parent's net
                        // accumulator can offset debit and credit children.
                        double valorSI = l.IndDcIni == "C" ? -l.SaldoInicial : l.SaldoInicial;
                        double valorSF = l.IndDcFin == "C" ? -l.SaldoFinal : l.SaldoFinal;

                        // The loop climbs the ContaSuperior chain and adds to every ancestor it
                        // finds in the plan, whatever that ancestor's type. It stops at an empty
                        // code, a code already visited, or a code that is not in the plan.
                        while (!string.IsNullOrEmpty(pai) && parentes.Add(pai))
                        {
                            // The code was already added to `parentes` before this lookup. An
                            // unknown parent therefore still counts as visited and blocks the
                            // fallback below.
                            if (!linhasDoMes.TryGetValue(pai, out var linhaPai)) break;
                            
                            linhaPai.Debitos += l.Debitos;
                            linhaPai.Creditos += l.Creditos;
                            
                            // Synthetic balances are built in the net fields and only turned into
                            // absolute values and indicators in step 4.
                            linhaPai.SaldoInicialLiquido += valorSI;
                            linhaPai.SaldoFinalLiquido += valorSF;

                            pai = linhaPai.ContaSuperior;
                        }
                        
                        // Se não achou nada pelo ContaSuperior, tenta inferir o nível pai por 'copy-down' (ex: 1.1.1.02 -> 1.1.1)
                        if (parentes.Count == 0 && l.CodigoConta.Contains("."))
                        {
                            string temp = l.CodigoConta;
                            while (temp.Contains(".") && parentes.Add(temp))
                            {
                                int lastDot = temp.LastIndexOf('.');
                                temp = temp.Substring(0, lastDot);
                                if (linhasDoMes.TryGetValue(temp, out var linhaPaiCopy))
                                {
                                    if(linhaPaiCopy.Tipo == "Sintética")
                                    {
                                        linhaPaiCopy.Debitos += l.Debitos;
                                        linhaPaiCopy.Creditos += l.Creditos;
                                        linhaPaiCopy.SaldoInicialLiquido += valorSI;
                                        linhaPaiCopy.SaldoFinalLiquido += valorSF;
                                    }
                                }
                            }
                        }
                    }
                }

                // 4. Converte os acumuladores Signed de volta em Saldos Inicial e Final absolutos (Debit/Credit)
                foreach (var l in linhasDoMes.Values)
                {
                    if (l.Tipo == "Sintética")
                    {
                        // A zero net leaves the line's own I155 balance and indicator untouched,
                        // if it had one. A non-zero net overwrites them.
                        if (l.SaldoInicialLiquido != 0)
                        {
                            l.SaldoInicial = Math.Abs(l.SaldoInicialLiquido);
                            l.IndDcIni = l.SaldoInicialLiquido < 0 ? "C" : "D";
                        }
                        if (l.SaldoFinalLiquido != 0)
                        {
                            l.SaldoFinal = Math.Abs(l.SaldoFinalLiquido);
                            l.IndDcFin = l.SaldoFinalLiquido < 0 ? "C" : "D";
                        }
                    }
                }
                
                // Populando a lista final
                var sortedOrdemParametrizada = linhasDoMes.Values
                    .Where(x => x.SaldoInicial != 0 || x.Debitos != 0 || x.Creditos != 0 || x.SaldoFinal != 0)
                    .OrderBy(x => x.CodigoConta, StringComparer.Ordinal)
                    .ToList();

                linhasFinal.AddRange(sortedOrdemParametrizada);
            }

            // ORDENAÇÃO FINAL: por mês e depois por código da conta
            linhasFinal.Sort((a, b) => {
                // Month keys are turned into "yyyy_MM", so an ordinal comparison is chronological.
                // For example, "03/2024" becomes "2024_03" and sorts before "01/2025", which
                // becomes "2025_01".
                int cmpDate = string.Compare(ObterChaveDataMes(a.MesAno), ObterChaveDataMes(b.MesAno), StringComparison.Ordinal);
                if (cmpDate != 0) return cmpDate;
                return string.Compare(a.CodigoConta, b.CodigoConta, StringComparison.Ordinal);
            });

            // The dates come from 0000 records only, not from the I150 periods.
            string dtPrimeira = gPrimeiro == DateTime.MaxValue ? "" : gPrimeiro.ToString("dd/MM/yyyy");
            string dtUltima = gUltimo == DateTime.MinValue ? "" : gUltimo.ToString("dd/MM/yyyy");

            return (linhasFinal, cnpj, dtPrimeira, dtUltima);
        }

        private static string ObterChaveDataMes(string mesAno)
        {
            // Mes/Ano
            if (string.IsNullOrWhiteSpace(mesAno)) return "";
            // Only a text with exactly one "/" is swapped. A raw fallback key from I150, or an
            // empty key, is compared as it stands.
            var s = mesAno.Split('/');
            if (s.Length == 2)
            {
                return s[1] + "_" + s[0];
            }
            return mesAno;
        }

        private static double ParseDouble(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            // A decimal comma is turned into a point and parsed with the invariant culture. For
            // example, "1234,56" gives 1234.56. Anything that fails to parse counts as 0.
            if (double.TryParse(valor.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res))
                return res;
            return 0;
        }

        private static void ExportarBalanceteMensal(List<LinhaBalanceteMensal> linhas, string cnpj, string primeiraData, string ultimaData)
        {
            // The Excel object is used through `dynamic` (COM late binding). A new workbook is
            // created each run, and its first sheet is renamed.
            dynamic excel = ExcelDnaUtil.Application;
            dynamic ws = excel.Workbooks.Add().Worksheets[1];
            ws.Name = "Balancete Mensal ECD";

            string[] headers = { "MES_ANO", "COD_CTA", "COD_CTA_SUP", "NIVEL", "TIPO", "DESCRICAO", "COD_CTA_REF", "SALDO_INICIAL", "IND_DC_INI", "DEBITOS", "CREDITOS", "SALDO_FINAL", "IND_DC_FIN" };
            // Data starts on row 8, with the header row at 7 (`startRow - 1`). Rows 4 and 5 hold
            // the summary cards. The caller guarantees at least one line, so `endRow` is at least
            // `startRow`.
            int total = linhas.Count, startRow = 8, endRow = startRow + total - 1;
            // The rows go into one 2-D array, so the sheet can be filled in a single block rather
            // than cell by cell.
            var dados = new object[total, headers.Length];
            for (int i = 0; i < total; i++)
            {
                var l = linhas[i];
                // The leading apostrophe makes Excel store the value as text. Month keys like
                // "03/2024" are not turned into dates, and codes like "01" keep their leading
                // zeros.
                dados[i, 0] = "'" + l.MesAno;
                dados[i, 1] = "'" + l.CodigoConta;
                dados[i, 2] = "'" + l.ContaSuperior;
                dados[i, 3] = l.Nivel;
                dados[i, 4] = l.Tipo;
                dados[i, 5] = l.Descricao;
                dados[i, 6] = "'" + l.ContaReferencial;
                dados[i, 7] = l.SaldoInicial;
                dados[i, 8] = l.IndDcIni;
                dados[i, 9] = l.Debitos;
                dados[i, 10] = l.Creditos;
                dados[i, 11] = l.SaldoFinal;
                dados[i, 12] = l.IndDcFin;
            }

            // The numbers 8, 10, 11 and 12 are the 1-based positions of SALDO_INICIAL, DEBITOS,
            // CREDITOS and SALDO_FINAL in `headers`.
            TabelaECD.Montar(ws, "LORLENIA - BALANCETE MENSAL ECD (SPED CONTÁBIL)", $"CNPJ: {FormatCNPJ(cnpj)} | Período: {primeiraData} a {ultimaData} | {total:N0} linhas", startRow - 1, headers, dados, 8, 10, 11, 12);

            CriarCard(ws, "A4:B4", "A5:B5", "MESES", linhas.Select(l => l.MesAno).Distinct().Count().ToString(), false, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            // Column E is TIPO, J is DEBITOS and K is CREDITOS. Only analytic rows are summed,
            // because synthetic rows already hold their children's amounts and would count them
            // twice.
            CriarCard(ws, "C4:F4", "C5:F5", "DÉBITOS (ANALÍTICAS)", $"=SUMIF(E{startRow}:E{endRow},\"Analítica\",J{startRow}:J{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            CriarCard(ws, "G4:J4", "G5:J5", "CRÉDITOS (ANALÍTICAS)", $"=SUMIF(E{startRow}:E{endRow},\"Analítica\",K{startRow}:K{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);

            // Each synthetic row is made bold through its own COM range call, so large outputs pay
            // one interop call per such row.
            for (int i = 0; i < total; i++)
                if (linhas[i].Tipo == "Sintética") ws.Range[ws.Cells[startRow + i, 1], ws.Cells[startRow + i, headers.Length]].Font.Bold = true;

            // Columns are sized last, after the data, cards and bold formatting are in place.
            AjustarColunas(ws, headers.Length);
        }
    }
}
