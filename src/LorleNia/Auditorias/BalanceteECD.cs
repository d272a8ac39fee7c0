/*
 * Reads one or more SPED ECD text files chosen by the user, builds a chart of accounts with summed
 * debit and credit movements, and writes it to a new Excel worksheet as a trial balance. Executar
 * checks the license and then ExecutarLicenciado runs file selection, LerECD parsing and
 * ExportarBalancete output in that order, logging and reporting any exception in a message box.
 * LerECD keys every account by code in one dictionary shared across all the files. Totals for
 * synthetic accounts are rebuilt from their analytic descendants instead of being taken from the
 * file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using LorleNia.Licenciamento;
using LorleNia.Utils;
using LorleNia.FuncUteis;

namespace LorleNia.Auditorias
{
    public static partial class BalanceteECD
    {
        internal static void Executar()
        {
            // Nothing runs, not even the file dialog, when the license check fails.
            if (!LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        internal static void ExecutarLicenciado()
        {
            try
            {
                MessageBox.Show("PASSO 1: Selecione o(s) arquivo(s) da ECD (SPED Contábil).", 
                                "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);

                string[] arquivos = Dialogos.SelecionarArquivos("Selecione os arquivos da ECD", "Arquivos TXT (*.txt)|*.txt");
                // A cancelled dialog ends the run silently, with no log entry.
                if (arquivos == null || arquivos.Length == 0) return;

                Logger.LogInfo("Iniciando geração do Balancete da ECD.");
                var (contas, cnpj, inicio, fim) = LerECD(arquivos);

                // The list comes from I050 records, so it is empty only when no I050 line was
                // read; accounts that never got an I155 still count and show zero totals.
                if (contas.Count == 0)
                {
                    MessageBox.Show("Nenhuma conta ou saldo encontrado (Registros I050/I155)!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ExportarBalancete(contas, cnpj, inicio, fim);
                MessageBox.Show("Balancete gerado com sucesso! Marque um 'SIM' na coluna 'ANALISAR_CREDITO' para as contas desejadas.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar Balancete ECD");
                MessageBox.Show("Ocorreu um erro ao processar a ECD. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static (List<ContaContabil> Contas, string CNPJ, string Inicio, string Fim) LerECD(string[] arquivos)
        {
            // Code page 1252 is not available on .NET Core without this provider, so GetEncoding
            // would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding(1252);

            Dictionary<string, ContaContabil> dictContas = new Dictionary<string, ContaContabil>();
            string cnpj = "";
            // MaxValue and MinValue act as "no date yet" markers, so the period is the widest span
            // over every 0000 record read.
            DateTime minDate = DateTime.MaxValue;
            DateTime maxDate = DateTime.MinValue;
            // Links each I051 to the account of the I050 just before it; an I155 clears it.
            string ultimoI050 = "";

            foreach (string arq in arquivos)
            {
                using (var sr = new StreamReader(arq, enc))
                {
                    string linha;
                    while ((linha = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5) continue;
                        if (linha[0] != '|') continue;

                        // The register name sits between the first two pipes, so "|I155|..."
                        // yields "I155"; a second pipe at index 1 or none at all means no name.
                        int fimDelim = linha.IndexOf('|', 1);
                        if (fimDelim <= 1) continue;

                        string reg = linha.Substring(1, fimDelim - 1);
                        // Splitting keeps the empty text before the leading pipe, so campos[1] is
                        // the register name and the field indexes below count from there.
                        string[] campos = linha.Split('|');

                        if (reg == "0000")
                        {
                            // Only the first nonempty CNPJ is kept, even when later files carry a
                            // different one.
                            if (string.IsNullOrEmpty(cnpj) && campos.Length > 6) cnpj = campos[6].Trim();
                            if (campos.Length > 4)
                            {
                                // With files for 01012023–31122023 and 01012024–31122024, the
                                // period becomes 01/01/2023 to 31/12/2024.
                                if (DateTime.TryParseExact(campos[3], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out DateTime dtIni) && dtIni < minDate) minDate = dtIni;
                                if (DateTime.TryParseExact(campos[4], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out DateTime dtFin) && dtFin > maxDate) maxDate = dtFin;
                            }
                        }
                        else if (reg == "I050")
                        {
                            // Only "S" becomes Sintética; any other value, including an empty
                            // field, is treated as Analítica.
                            string tipoConta = campos.Length > 4 ? campos[4].Trim() : ""; // S ou A
                            string nivel = campos.Length > 5 ? campos[5].Trim() : "";
                            string codigo = campos.Length > 6 ? campos[6].Trim() : "";
                            string conSup = campos.Length > 7 ? campos[7].Trim() : "";
                            string descricao = campos.Length > 8 ? campos[8].Trim() : "";

                            ultimoI050 = codigo;
                            // When the same code appears again, for example in a second file, the
                            // first record's level, parent and description are kept.
                            if (!dictContas.ContainsKey(codigo))
                            {
                                dictContas[codigo] = new ContaContabil
                                {
                                    Codigo = codigo,
                                    Nivel = nivel,
                                    ContaSuperior = conSup,
                                    Descricao = descricao,
                                    Tipo = tipoConta == "S" ? "Sintética" : "Analítica"
                                };
                            }
                        }
                        else if (reg == "I051")
                        {
                            if (!string.IsNullOrEmpty(ultimoI050) && dictContas.TryGetValue(ultimoI050, out var contaI050))
                            {
                                string codRef = "";
                                // Busca pelo último campo de trás pra frente que não seja vazio (indiferente do layout de grupos nulos)
                                for (int i = campos.Length - 1; i >= 2; i--)
                                {
                                    if (!string.IsNullOrWhiteSpace(campos[i]))
                                    {
                                        codRef = campos[i].Trim();
                                        break;
                                    }
                                }
                                if (!string.IsNullOrEmpty(codRef)) contaI050.ContaReferencial = codRef;
                            }
                        }
                        else if (reg == "I155")
                        {
                            // Cleared so an I051 that follows balance lines is not attached to an
                            // old account.
                            ultimoI050 = "";
                            string codCta = campos.Length > 2 ? campos[2].Trim() : "";
                            string vlDeb = campos.Length > 6 ? campos[6] : "0";
                            string vlCred = campos.Length > 7 ? campos[7] : "0";

                            // Balances for codes with no I050 are dropped, and repeated I155 lines
                            // for one account, such as several periods or files, add up.
                            if (dictContas.TryGetValue(codCta, out var conta))
                            {
                                conta.Debitos += ParseDouble(vlDeb);
                                conta.Creditos += ParseDouble(vlCred);
                            }
                        }
                    }
                }
            }

            // 2. Zerar os saldos das contas Sintéticas
            foreach (var conta in dictContas.Values)
            {
                // Synthetic balances from the file are discarded so that the roll-up below does
                // not count them twice.
                if (conta.Tipo == "Sintética")
                {
                    conta.Debitos = 0;
                    conta.Creditos = 0;
                }
            }

            // 3. Rolar os totais das Analíticas para cima
            foreach (var conta in dictContas.Values)
            {
                // Each analytic account with movement adds its own totals to every ancestor, so a
                // synthetic total is the sum of all its analytic descendants.
                if (conta.Tipo == "Analítica" && (conta.Debitos != 0 || conta.Creditos != 0))
                {
                    // Roll up via Conta Superior
                    var visited = new HashSet<string>();
                    string currentSuperior = conta.ContaSuperior;
                    // The visited set stops a loop when parent links form a cycle, and the walk
                    // ends at the first parent code not in the dictionary. For 1.1.01 with parent
                    // 1.1, whose parent is 1, both 1.1 and 1 receive its totals.
                    while (!string.IsNullOrEmpty(currentSuperior) && visited.Add(currentSuperior))
                    {
                        if (dictContas.TryGetValue(currentSuperior, out var pai))
                        {
                            pai.Debitos += conta.Debitos;
                            pai.Creditos += conta.Creditos;
                            currentSuperior = pai.ContaSuperior;
                        }
                        else break;
                    }

                    // Backup fallback via Nome na string se ContaSuperior estiver faltando
                    if (visited.Count == 0 && conta.Codigo.Contains("."))
                    {
                        // Reached only when ContaSuperior is empty, since any nonempty parent was
                        // added to visited above; parents are then found by trimming the code at
                        // its dots, so 1.1.01 tries 1.1 and then 1, and only synthetic matches
                        // receive the totals.
                        string tmpCod = conta.Codigo;
                        while (tmpCod.Contains(".") && visited.Add(tmpCod))
                        {
                            int lastDot = tmpCod.LastIndexOf('.');
                            tmpCod = tmpCod.Substring(0, lastDot);
                            if (dictContas.TryGetValue(tmpCod, out var pai))
                            {
                                if (pai.Tipo == "Sintética")
                                {
                                    pai.Debitos += conta.Debitos;
                                    pai.Creditos += conta.Creditos;
                                }
                            }
                        }
                    }
                }
            }

            List<ContaContabil> listaFinal = new List<ContaContabil>(dictContas.Values);
            // Ordinal comparison sorts by character codes, so "1.10" comes before "1.2".
            listaFinal.Sort((a, b) => StringComparer.Ordinal.Compare(a.Codigo, b.Codigo));

            // Dates stay empty when no 0000 record held a valid date.
            string dtInicio = minDate == DateTime.MaxValue ? "" : minDate.ToString("dd/MM/yyyy");
            string dtFim = maxDate == DateTime.MinValue ? "" : maxDate.ToString("dd/MM/yyyy");

            return (listaFinal, cnpj, dtInicio, dtFim);
        }

        private static void ExportarBalancete(List<ContaContabil> contas, string cnpj, string inicio, string fim)
        {
            // Works on the running Excel instance through late binding, so member names are
            // resolved only at run time.
            dynamic excel = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic ws = excel.Workbooks.Add().Worksheets[1];
            ws.Name = "Balancete ECD";

            string[] headers = { "ANALISAR_CREDITO", "COD_CTA", "COD_CTA_SUP", "NIVEL", "TIPO", "DESCRICAO", "COD_CTA_REF", "DEBITOS", "CREDITOS" };
            // Data starts on row 8 with the header row just above it, at row 7.
            int total = contas.Count, startRow = 8, endRow = startRow + total - 1;
            // Column 0 (ANALISAR_CREDITO) stays empty so the user can fill it in by hand.
            var dados = new object[total, headers.Length];
            for (int i = 0; i < total; i++)
            {
                // The leading apostrophe makes Excel store the code as text, keeping leading zeros
                // and stopping "1.10" from turning into a number.
                dados[i, 1] = "'" + contas[i].Codigo;
                dados[i, 2] = "'" + contas[i].ContaSuperior;
                dados[i, 3] = contas[i].Nivel;
                dados[i, 4] = contas[i].Tipo;
                dados[i, 5] = contas[i].Descricao;
                dados[i, 6] = "'" + contas[i].ContaReferencial;
                dados[i, 7] = contas[i].Debitos;
                dados[i, 8] = contas[i].Creditos;
            }

            TabelaECD.Montar(ws, "LORLENIA - BALANCETE ECD (SPED CONTÁBIL)", $"CNPJ: {FormatCNPJ(cnpj)} | Período: {inicio} a {fim} | {total:N0} contas", startRow - 1, headers, dados, 8, 9);

            // The cards hold formulas over the data range, so they follow later edits; debit and
            // credit cards sum only Analítica rows, because synthetic rows already hold rolled-up
            // values and would double the totals.
            CriarCard(ws, "A4:B4", "A5:B5", "TOTAL DE CONTAS", $"=COUNTA(B{startRow}:B{endRow})", false, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            CriarCard(ws, "C4:E4", "C5:E5", "DÉBITOS (ANALÍTICAS)", $"=SUMIF(E{startRow}:E{endRow},\"Analítica\",H{startRow}:H{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
            CriarCard(ws, "F4:I4", "F5:I5", "CRÉDITOS (ANALÍTICAS)", $"=SUMIF(E{startRow}:E{endRow},\"Analítica\",I{startRow}:I{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);

            // Synthetic rows are bolded across all nine columns to set them apart from the
            // analytic rows they sum.
            for (int i = 0; i < total; i++)
                if (contas[i].Tipo == "Sintética") ws.Range[ws.Cells[startRow + i, 1], ws.Cells[startRow + i, headers.Length]].Font.Bold = true;

            AjustarColunas(ws, headers.Length);
        }
    }
}
