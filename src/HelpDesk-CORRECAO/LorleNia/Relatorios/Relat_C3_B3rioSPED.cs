/*
 * Reads SPED Fiscal text files chosen by the user, turns each one into a SpedData record, and
 * passes the full list to GerarRelatorioExcel. ExecutarImportacao drives the flow: a file dialog,
 * one ParseFile call per path in selection order, then the report and a success message. Any
 * exception from parsing or from report generation is logged and shown as an error box rather than
 * propagated. Because ParseFile logs and rethrows, one bad file stops the whole run and no report
 * is produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class rSpedFiscal
    {
        internal static void ExecutarImportacao()
        {
            try
            {
                string[] paths = FuncUteis.Dialogos.SelecionarArquivos(
                    "Selecione os arquivos do SPED Fiscal",
                    "Arquivos de Texto (*.txt)|*.txt|Todos os Arquivos (*.*)|*.*");

                // Cancelling the dialog or choosing no files ends the run silently, with no log
                // entry and no report.
                if (paths == null || paths.Length == 0) return;

                Logger.LogInfo($"{paths.Length} arquivos SPED selecionados para o relatório.");

                var allSpedData = new List<SpedData>();
                foreach (var path in paths)
                {
                    var data = ParseFile(path);
                    allSpedData.Add(data);
                }

                GerarRelatorioExcel(allSpedData);
                System.Windows.Forms.MessageBox.Show("Relatório do SPED gerado com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar o relatório do SPED Fiscal.");
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private static SpedData ParseFile(string filePath)
        {
            var data = new SpedData { Arquivo = Path.GetFileName(filePath) };

            try
            {
                // On .NET Core and later, code page 1252 is only available after this provider is
                // registered; without it, GetEncoding(1252) throws.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var encoding = Encoding.GetEncoding(1252); // Windows-1252
                var lines = File.ReadAllLines(filePath, encoding);

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Each line begins with a pipe, so fields[0] is empty and fields[1] holds the
                    // register code. For example, "|E210|S|..." gives fields[1] = "E210".
                    var fields = line.Split('|');
                    // Only the register field is checked here. A known register with fewer fields
                    // than the code indexes throws IndexOutOfRangeException, which the catch below
                    // logs and rethrows.
                    if (fields.Length < 2) continue;

                    switch (fields[1])
                    {
                        case "0000": // Identificação da entidade
                            // Only "0" maps to Original; any other value, including an empty
                            // field, is labelled Retificador.
                            data.Tipo = fields[3] == "0" ? "Original" : "Retificador";
                            data.DataInicio = FormatDate(fields[4]);
                            data.DataFim = FormatDate(fields[5]);
                            data.NomeEmpresa = fields[6];
                            data.CNPJ = FormatCNPJ(fields[7]);
                            break;
                        case "E110": // Apuração do ICMS
                            // Plain assignment means that if a file has several E110 lines, the
                            // last one wins.
                            data.DebitoIcms = ParseDecimal(fields[2]);
                            data.CreditoIcms = ParseDecimal(fields[6]);
                            data.IcmsARecolher = ParseDecimal(fields[13]);
                            data.SaldoIcmsAnterior = ParseDecimal(fields[10]);
                            data.IcmsCredor = ParseDecimal(fields[14]);
                            break;
                        case "E210": // Apuração do ICMS-ST
                            // E210 values are summed over every E210 line, unlike E110 and E520,
                            // which keep only the last line's values.
                            data.IcmsStARecolher += ParseDecimal(fields[13]);
                            break;
                        case "E520": // Apuração do IPI
                            data.IpiCredorAnterior = ParseDecimal(fields[2]);
                            data.DebitoIpi = ParseDecimal(fields[3]);
                            data.CreditoIpi = ParseDecimal(fields[4]);
                            // Fields 5 to 8 are read only when present; otherwise these properties
                            // keep their defaults.
                            if (fields.Length > 5) data.OutrosDebitosIpi = ParseDecimal(fields[5]);
                            if (fields.Length > 6) data.OutrosCreditosIpi = ParseDecimal(fields[6]);
                            if (fields.Length > 7) data.IpiCredor = ParseDecimal(fields[7]);
                            if (fields.Length > 8) data.IpiARecolher = ParseDecimal(fields[8]);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Erro ao processar o arquivo SPED: {filePath}");
                // Rethrowing keeps the original stack trace and ends the loop in
                // ExecutarImportacao, whose catch then shows the error box.
                throw;
            }

            return data;
        }
    }
}
