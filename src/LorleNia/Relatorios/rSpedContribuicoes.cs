/*
 * Reads one or more SPED Contribuições text files chosen by the user and builds an Excel workbook
 * that summarises the PIS and COFINS figures of each file on its own sheet. ExecutarImportacaoTxt
 * drives the flow: it parses every selected file with ParseFileTxt into a SpedContribuicoesData
 * object, then passes the whole list to GerarRelatorioExcelTxt. Parsing keeps the raw lines in
 * Linhas because the report later scans them again for the M100 sections. A failure in any file is
 * logged, rethrown and caught at the top, so the success message is shown only when every file
 * parsed and the workbook was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        public static void ExecutarImportacaoTxt()
        {
            try
            {
                string[] selectedFiles = Dialogos.SelecionarArquivos("Selecione os arquivos do SPED Contribuições", "Arquivos TXT (*.txt)|*.txt");
                // A cancelled dialog or an empty selection ends silently, with no log entry and no
                // message.
                if (selectedFiles == null || selectedFiles.Length == 0)
                {
                    return;
                }

                Logger.LogInfo($"{selectedFiles.Length} arquivos SPED selecionados para o relatório.");
                
                var allData = new List<SpedContribuicoesData>();
                // All files are parsed before any sheet is created, so one bad file stops the run
                // before the report is generated.
                foreach (string filePath in selectedFiles)
                {
                    SpedContribuicoesData fileData = ParseFileTxt(filePath);
                    allData.Add(fileData);
                }

                GerarRelatorioExcelTxt(allData);

                MessageBox.Show("Resumo do SPED Contribuições gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Parse errors reach this catch after ParseFileTxt has already logged them with
                // the file path, so those failures are logged twice, once with the path and once
                // here.
                Logger.LogError(ex, "Erro ao gerar o relatório do SPED Contribuições (TXT).");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static SpedContribuicoesData ParseFileTxt(string filePath)
        {
            // Only the file name is kept, without its directory; the report uses it for the sheet
            // name and the header line.
            var data = new SpedContribuicoesData { Arquivo = Path.GetFileName(filePath) };
            
            try
            {
                // Code page 1252 is not available by default on .NET Core and later, so the
                // provider must be registered before GetEncoding(1252) is called.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding win1252 = Encoding.GetEncoding(1252);
                // Reading as Windows-1252 keeps accented Portuguese characters intact; the raw
                // lines are stored so the report can scan them again for M100 blocks.
                string[] lines = File.ReadAllLines(filePath, win1252);
                data.Linhas = lines;

                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Because each line starts with a pipe, "|M100|A|B|" splits into "", "M100",
                    // "A", "B", "", so the record type is always at index 1.
                    string[] parts = line.Split('|');
                    // Layout 0: |REGISTRO|CAMPO1|CAMPO2...
                    // Array index 0 empty, 1 is register, 2 is CAMPO1
                    if (parts.Length < 2) continue;

                    string reg = parts[1];

                    switch (reg)
                    {
                        case "0000":
                            // Any value other than "0" in parts[3] is labelled Retificador,
                            // including an empty field.
                            data.Tipo = parts[3] == "0" ? "Original" : "Retificador";
                            data.DataInicio = parts.Length > 6 ? FormatDate(parts[6]) : "";
                            data.DataFim = parts.Length > 7 ? FormatDate(parts[7]) : "";
                            data.NomeEmpresa = parts.Length > 8 ? parts[8] : "";
                            data.CNPJ = parts.Length > 9 ? FormatCNPJ(parts[9]) : "";
                            break;

                        case "0110":
                            string cod = parts.Length > 2 ? parts[2] : "";
                            // Codes other than 1, 2 or 3 leave RegimeTributario with whatever
                            // value it already held.
                            if (cod == "1") data.RegimeTributario = "Não-Cumulativo";
                            else if (cod == "2") data.RegimeTributario = "Cumulativo";
                            else if (cod == "3") data.RegimeTributario = "Misto (Cum. e Não Cum.)";
                            break;

                        case "1100":
                            // The 1100, 1500, M100 and M500 values are summed, so a file with
                            // several such records yields their total, for example 100.00 and
                            // 50.00 give 150.00.
                            if (parts.Length > 18) data.SaldoCredorAntPis += ParseDouble(parts[18]);
                            break;

                        case "1500":
                            if (parts.Length > 18) data.SaldoCredorAntCofins += ParseDouble(parts[18]);
                            break;

                        case "M100":
                            if (parts.Length > 12) data.ValorCredPisM100 += ParseDouble(parts[12]);
                            break;

                        case "M500":
                            if (parts.Length > 12) data.ValorCredCofinsM500 += ParseDouble(parts[12]);
                            break;

                        case "M200":
                            // Blocos PIS (Layout fixo na posição 2 a 13)
                            data.ApuracaoPis.TotalNaoCumulativo = ParseDouble(parts[2]);
                            data.ApuracaoPis.CreditoDescontado = ParseDouble(parts[3]);
                            data.ApuracaoPis.CreditoDescAnt = ParseDouble(parts[4]);
                            data.ApuracaoPis.RetidoFonteNC = ParseDouble(parts[6]);
                            data.ApuracaoPis.OutrasDeducoesNC = ParseDouble(parts[7]);
                            data.ApuracaoPis.NaoCumulativoRecolher = ParseDouble(parts[8]);
                            
                            data.ApuracaoPis.TotalCumulativo = ParseDouble(parts[9]);
                            data.ApuracaoPis.RetidoFonteCum = ParseDouble(parts[10]);
                            data.ApuracaoPis.OutrasDeducoesCum = ParseDouble(parts[11]);
                            data.ApuracaoPis.CumulativoRecolher = ParseDouble(parts[12]);

                            data.ApuracaoPis.TotalRecolher = ParseDouble(parts[13]);
                            break;

                        case "M600":
                            // Blocos Cofins (mesmo layout do M200)
                            data.ApuracaoCofins.TotalNaoCumulativo = ParseDouble(parts[2]);
                            data.ApuracaoCofins.CreditoDescontado = ParseDouble(parts[3]);
                            data.ApuracaoCofins.CreditoDescAnt = ParseDouble(parts[4]);
                            data.ApuracaoCofins.RetidoFonteNC = ParseDouble(parts[6]);
                            data.ApuracaoCofins.OutrasDeducoesNC = ParseDouble(parts[7]);
                            data.ApuracaoCofins.NaoCumulativoRecolher = ParseDouble(parts[8]);
                            
                            data.ApuracaoCofins.TotalCumulativo = ParseDouble(parts[9]);
                            data.ApuracaoCofins.RetidoFonteCum = ParseDouble(parts[10]);
                            data.ApuracaoCofins.OutrasDeducoesCum = ParseDouble(parts[11]);
                            data.ApuracaoCofins.CumulativoRecolher = ParseDouble(parts[12]);

                            data.ApuracaoCofins.TotalRecolher = ParseDouble(parts[13]);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Erro ao processar o arquivo SPED: {filePath}");
                // Rethrowing aborts the whole batch; the caller's catch shows the error message to
                // the user.
                throw;
            }

            return data;
        }

        private static void GerarRelatorioExcelTxt(List<SpedContribuicoesData> listDados)
        {
            // A new workbook is created for each run; nothing is written to the workbook already
            // open.
            dynamic workbook = ExcelDnaUtil.Application.Workbooks.Add();
            bool isFirst = true;

            foreach (var dados in listDados)
            {
                // The first file reuses sheet 1 of the new workbook, and each later file adds a
                // sheet after the last one, so the sheet order follows the order of the selected
                // files.
                dynamic worksheet = isFirst ? workbook.Sheets[1] : workbook.Sheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
                isFirst = false;

                string nomeAba = Path.GetFileNameWithoutExtension(dados.Arquivo);
                // Excel sheet names are limited to 31 characters, so a 40-character file name
                // keeps only its first 31 characters; two files sharing those 31 characters would
                // get the same name.
                worksheet.Name = nomeAba.Length > 31 ? nomeAba.Substring(0, 31) : nomeAba;

                worksheet.Range["A1:H1"].Merge();
                worksheet.Cells[1, 1].Value = "LORLENIA - RESUMO SPED CONTRIBUIÇÕES (APURAÇÃO PIS / COFINS)";
                dynamic titulo = worksheet.Range["A1:H1"];
                titulo.Interior.Color = corVerdeEscuro;
                titulo.Font.Color = corBranco;
                titulo.Font.Name = "Segoe UI";
                titulo.Font.Size = 12;
                titulo.Font.Bold = true;
                worksheet.Rows[1].RowHeight = 35;
                // Row 2 gathers the values parsed from records 0000 and 0110 into a single italic
                // header line.
                worksheet.Cells[2, 1].Value = $"{dados.Arquivo} ({dados.Tipo}) | Período: {dados.DataInicio} a {dados.DataFim} | Empresa: {dados.CNPJ} - {dados.NomeEmpresa} | Regime: {dados.RegimeTributario}";
                worksheet.Cells[2, 1].Font.Italic = true;

                // The six cards fill rows 4–5 and 7–8 across columns A–H, so the detail sections
                // start at row 10.
                CriarCard(worksheet, "A4:B4", "A5:B5", "PIS A RECOLHER (M200)", dados.ApuracaoPis.TotalRecolher.ToString("N2"), true, corFundoSuave, corVerdeAgil, corVerdeEscuro, corVerdeEscuro);
                CriarCard(worksheet, "C4:D4", "C5:D5", "COFINS A RECOLHER (M600)", dados.ApuracaoCofins.TotalRecolher.ToString("N2"), true, corFundoSuave, corVerdeAgil, corVerdeEscuro, corVerdeEscuro);
                CriarCard(worksheet, "E4:F4", "E5:F5", "CRÉDITO PIS (M100)", dados.ValorCredPisM100.ToString("N2"), true, corZebra, corBorda, corVerdeEscuro, corVerdeEscuro);
                CriarCard(worksheet, "G4:H4", "G5:H5", "CRÉDITO COFINS (M500)", dados.ValorCredCofinsM500.ToString("N2"), true, corZebra, corBorda, corVerdeEscuro, corVerdeEscuro);
                CriarCard(worksheet, "A7:D7", "A8:D8", "SALDO CREDOR PIS (1100)", dados.SaldoCredorAntPis.ToString("N2"), true, corZebra, corBorda, corVerdeEscuro, corVerdeEscuro);
                CriarCard(worksheet, "E7:H7", "E8:H8", "SALDO CREDOR COFINS (1500)", dados.SaldoCredorAntCofins.ToString("N2"), true, corZebra, corBorda, corVerdeEscuro, corVerdeEscuro);

                // GerarAbaApuracao returns the row where the next block should begin, so the
                // COFINS block is placed right after the PIS block.
                int currentRow = GerarAbaApuracao(worksheet, 10, "APURAÇÃO PIS (M200)", dados.ApuracaoPis);
                currentRow = GerarAbaApuracao(worksheet, currentRow, "APURAÇÃO COFINS (M600)", dados.ApuracaoCofins);

                // The raw lines are scanned again, and the M110/M510 section is written once for
                // each line starting with "|M100|"; currentRow is passed by ref so each section
                // lands below the previous one.
                for (int i = 0; i < dados.Linhas.Length; i++)
                {
                    if (dados.Linhas[i].StartsWith("|M100|")) ProcessarSecaoM110_M510Schemaless(worksheet, dados.Linhas, i, ref currentRow);
                }

                // Column H receives an accounting-style format that shows zero as a dash and
                // negatives with a minus sign.
                worksheet.Range["H:H"].NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
                AjustarColunas(worksheet, 9);
            }
        }
    }
}
