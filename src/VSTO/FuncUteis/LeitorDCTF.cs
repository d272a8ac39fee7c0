/*
 * Lets the user pick one or more DCTF files, pulls debit and credit amounts out of their
 * fixed-position records, and writes them as rows to a new worksheet named "Extrato_DCTF". LerDCTF
 * drives the flow: file selection, one ProcessarArquivo call per file appending into a shared row
 * list, a copy into a two-dimensional array, then sheet creation. ProcessarArquivo carries
 * company, CNPJ and period forward from line to line, so each amount row is tagged with the header
 * values read before it. ParseValor turns implied-cents fields into decimals and ObterGrupoTributo
 * maps two-digit tax group codes to names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    public class LeitorDCTF
    {
        /// <summary>
        /// Any exception while reading any file is logged and shown; since the sheet is created
        /// only after every file is parsed, a failure in one file means no sheet is written.
        /// </summary>
        public static void LerDCTF()
        {
            try
            {
                string[] arquivos = LorleNia.FuncUteis.Dialogos.SelecionarArquivos(
                    "Selecione os arquivos DCTF (.dec ou .txt)",
                    "Arquivos DCTF (*.dec;*.txt)|*.dec;*.txt");

                // Null or empty selection is treated as a cancel and returns quietly.
                if (arquivos == null || arquivos.Length == 0) return;

                // 2. Coletar dados
                var linhasExcel = new List<object[]>();

                foreach (string file in arquivos)
                {
                    ProcessarArquivo(file, linhasExcel);
                }

                // 3. Exibir no Excel
                if (linhasExcel.Count > 0)
                {
                    // This order must match the object array built in ProcessarArquivo, column for
                    // column.
                    string[] cabecalhos = new[]
                    {
                        "Arquivo", "Empresa", "CNPJ", "Período", "Descrição Registro", "Tipo", "Grupo Tributo", "Código Receita", "Valor"
                    };

                    // Rows are copied into a rectangular array for CriarPlanilhaComDados; every
                    // row has exactly nine entries, so the inner index stays in range.
                    var matriz = new object[linhasExcel.Count, cabecalhos.Length];
                    for (int i = 0; i < linhasExcel.Count; i++)
                    {
                        for (int j = 0; j < cabecalhos.Length; j++)
                        {
                            matriz[i, j] = linhasExcel[i][j];
                        }
                    }

                    LorleNia.FuncUteis.ExcelUtils.CriarPlanilhaComDados("Extrato_DCTF", cabecalhos, matriz);
                    MessageBox.Show("Extração da DCTF concluída com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Nenhum débito ou crédito encontrado nos arquivos selecionados.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no LeitorDCTF");
                MessageBox.Show("Ocorreu um erro ao processar a DCTF: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the whole file as Windows-1252 text; empresa, cnpj and periodo persist across
        /// lines and are overwritten as header and R1/R2/R3 lines are met.
        /// </summary>
        private static void ProcessarArquivo(string file, List<object[]> linhasExcel)
        {
            // Registers the code-page provider so GetEncoding(1252) works on runtimes that do not
            // include legacy code pages by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var lines = File.ReadAllLines(file, Encoding.GetEncoding(1252));
            string cnpj = "";
            string empresa = "";
            string periodo = "";
            string nomeArquivo = Path.GetFileName(file);

            foreach (var line in lines)
            {
                // Skipping short lines also guarantees the three-character Substring below is in
                // range.
                if (line.Length < 3) continue;

                // The DCTFM header supplies company name (columns 39–98) and CNPJ (21–34); each
                // field is read only when the line is long enough, and the line is never treated
                // as an amount.
                if (line.StartsWith("DCTFM"))
                {
                    if (line.Length >= 99) empresa = line.Substring(39, 60).Trim(); 
                    if (line.Length >= 35) cnpj = line.Substring(21, 14).Trim();
                    continue;
                }

                string reg = line.Substring(0, 3);

                // Any record starting R1, R2 or R3 refreshes CNPJ (columns 3–16) and period
                // (17–22) before its amount is read.
                if (reg.StartsWith("R1") || reg.StartsWith("R2") || reg.StartsWith("R3"))
                {
                    if (line.Length >= 17) cnpj = line.Substring(3, 14).Trim();
                    if (line.Length >= 23) periodo = line.Substring(17, 6).Trim();
                }

                // Per-line values start empty each iteration, so a line from an unlisted register
                // keeps tipoMov empty and is not exported.
                string tipoMov = "";
                string descRegistro = "";
                decimal valor = 0;
                string codGrupo = "";
                string codReceita = "";

                if (reg.StartsWith("R1") || reg.StartsWith("R2") || reg.StartsWith("R3"))
                {
                    // Tax group code sits at columns 32–33 and revenue code at 34–39.
                    if (line.Length >= 34) codGrupo = ObterGrupoTributo(line.Substring(32, 2).Trim());
                    if (line.Length >= 40) codReceita = line.Substring(34, 6).Trim();
                }

                // Amount offsets differ by register: 70 for debits, compensations and suspensions,
                // 163 for DARF payments and deductions, 93 for installments, always 14 characters
                // long.
                if (reg == "R10") { tipoMov = "Débito"; descRegistro = "Débito Apurado"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R11") { tipoMov = "Crédito"; descRegistro = "Pagamento com DARF"; valor = ParseValor(line, 163, 14); }
                else if (reg == "R12") { tipoMov = "Crédito"; descRegistro = "Compensação"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R14") { tipoMov = "Crédito"; descRegistro = "Suspensão"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R15") { tipoMov = "Crédito"; descRegistro = "Parcelamento"; valor = ParseValor(line, 93, 14); }
                else if (reg == "R16") { tipoMov = "Crédito"; descRegistro = "Dedução com DARF"; valor = ParseValor(line, 163, 14); }
                else if (reg == "R20") { tipoMov = "Débito"; descRegistro = "Débito (Trim. Anterior)"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R21") { tipoMov = "Crédito"; descRegistro = "Pagamento (Trim. Anterior)"; valor = ParseValor(line, 163, 14); }
                else if (reg == "R22") { tipoMov = "Crédito"; descRegistro = "Compensação (Trim. Anterior)"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R24") { tipoMov = "Crédito"; descRegistro = "Suspensão (Trim. Anterior)"; valor = ParseValor(line, 70, 14); }
                else if (reg == "R25") { tipoMov = "Crédito"; descRegistro = "Parcelamento (Trim. Anterior)"; valor = ParseValor(line, 93, 14); }
                else if (reg == "R31") { tipoMov = "Crédito"; descRegistro = "Pagamento da Quota"; valor = ParseValor(line, 163, 14); }
                else if (reg == "R32") { tipoMov = "Crédito"; descRegistro = "Compensação da Quota"; valor = ParseValor(line, 70, 14); }

                // Only recognized registers with a positive amount become rows; zero, blank,
                // unparsable or negative fields are left out.
                if (!string.IsNullOrEmpty(tipoMov) && valor > 0)
                {
                    string periodoFormatado = periodo;
                    // A six-character period is read as year then month: "202601" becomes
                    // "01/2026"; any other length is kept unchanged.
                    if (periodo.Length == 6)
                    {
                        periodoFormatado = periodo.Substring(4, 2) + "/" + periodo.Substring(0, 4);
                    }

                    // The apostrophe on the period also stops Excel from turning "01/2026" into a
                    // date.
                    linhasExcel.Add(new object[] {
                        nomeArquivo,
                        empresa,
                        "'" + cnpj, // Força texto para acertar 0 à esquerda
                        "'" + periodoFormatado,
                        descRegistro,
                        tipoMov,
                        codGrupo,
                        "'" + codReceita, // Força texto para preservar 0 na frente, ex: 0561
                        valor
                    });
                }
            }
        }

        /// <summary>
        /// Reads a fixed-width integer field in cents, e.g. "00000000012345" gives 123.45; a line
        /// too short for the field, a blank field or a non-integer gives 0. long.TryParse accepts a
        /// leading sign, so negative values can come back and are dropped by the caller's valor
        /// &gt; 0 test.
        /// </summary>
        private static decimal ParseValor(string line, int startIndex, int length)
        {
            if (line.Length < startIndex + length) return 0m;
            string valStr = line.Substring(startIndex, length).Trim();
            if (string.IsNullOrEmpty(valStr)) return 0m;

            if (long.TryParse(valStr, out long cents))
            {
                return (decimal)cents / 100m;
            }
            return 0m;
        }

        /// <summary>
        /// Maps a two-digit tax group code to its name; any code not listed, including an empty
        /// one, is returned as given, so "14" stays "14".
        /// </summary>
        private static string ObterGrupoTributo(string codigo)
        {
            switch (codigo)
            {
                case "01": return "IRPJ";
                case "02": return "IRRF";
                case "03": return "IPI";
                case "04": return "IOF";
                case "05": return "CSLL";
                case "06": return "PIS/PASEP";
                case "07": return "COFINS";
                case "08": return "CPMF";
                case "09": return "CIDE";
                case "10": return "RET";
                case "11": return "CSRF";
                case "12": return "COSIRF";
                case "13": return "CONTRIBUIÇÕES PREVIDENCIÁRIAS";
                default: return codigo; // Se não achar a varrição, retorna o próprio código
            }
        }
    }
}
