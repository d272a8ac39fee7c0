/*
 * Builds a Livro Diário spreadsheet from an ECD (SPED Contábil) text file chosen by the user.
 * ExecutarLicenciado reads the file twice. The first pass fills the company header and lookup
 * dictionaries for accounts, cost centres and participants. The second pass turns each I250 line
 * into a LinhaDiario, carrying the date, number and type of the most recent I200 line. The
 * resulting list is sorted chronologically and handed to ExportarDiarioExcel, which writes it into
 * a new Excel workbook in blocks of at most MAX_LINHAS_POR_ABA rows per sheet, with summary cards
 * above each table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using LorleNia.Utils;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using System.Text;

namespace LorleNia.Auditorias
{
    public static partial class DiarioECD
    {
        /// <summary>
        /// Row cap per worksheet. With the nine rows above the table it stays under Excel's
        /// 1,048,576-row sheet limit.
        /// </summary>
        private const int MAX_LINHAS_POR_ABA = 800000;
        
        internal static void Executar()
        {
            // When the licence check fails, the method returns without any message or log.
            if (!Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        internal static void ExecutarLicenciado()
        {
            try
            {
                MessageBox.Show("PASSO 1: Selecione o arquivo da ECD (SPED Contábil).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var arquivos = Dialogos.SelecionarArquivos("Selecione o arquivo da ECD", "Arquivos TXT (*.txt)|*.txt");
                // Cancelling the dialog or selecting nothing ends the run quietly. If several
                // files are selected, only the first is processed.
                if (arquivos == null || arquivos.Length == 0) return;
                
                var arquivoPath = arquivos[0];
                
                // ─── MOTOR NATIVO ECD (ZERO INTEROP) ───
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                // Code page 1252 (Windows Latin-1) is read only after the provider above is
                // registered, because .NET Core does not ship legacy code pages by default.
                var enc = System.Text.Encoding.GetEncoding(1252);
                LorleNia.Utils.Logger.LogInfo($"Iniciando extração do Livro Diário da ECD: {arquivoPath}");

                var planoContas = new Dictionary<string, PlanoContaItem>();
                var centrosCustoDict = new Dictionary<string, string>();
                var participantesDict = new Dictionary<string, string>();
                
                var empresa = new EmpresaDiario();
                
                // Variáveis temporais do motor de leitura
                string currentLcto = "";
                string currentDtLctoStr = "";
                DateTime currentDtLcto = DateTime.MinValue;
                string currentTipoLcto = "";

                // One-based sequence of I250 lines in file order, used as the final sort
                // tie-breaker.
                int globalFileOrder = 0;
                var lista = new List<LinhaDiario>();

                // 1ª Passada: Fichário Cadastral e Plano de Contas
                using (var reader = new StreamReader(arquivoPath, enc))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only lines starting with a pipe and at least five characters long are
                        // treated as records.
                        if (string.IsNullOrWhiteSpace(line) || line.Length < 5 || line[0] != '|') continue;

                        // This is the position of the second pipe. A result of -1 (no second pipe)
                        // or 1 (empty register code) skips the line.
                        int pipeCount = line.IndexOf('|', 1);
                        if (pipeCount <= 1) continue;

                        // For "|I050|..." the second pipe is at index 5, so reg is "I050". Because
                        // the line starts with a pipe, vals[0] is empty and field n of the record
                        // sits at vals[n].
                        string reg = line.Substring(1, pipeCount - 1);
                        var vals = line.Split('|');

                        if (reg == "0000")
                        {
                            if (vals.Length > 5) empresa.RazaoSocial = vals[5].Trim();
                            if (vals.Length > 6) empresa.Cnpj = vals[6].Trim();
                            if (vals.Length > 7) empresa.Uf = vals[7].Trim();
                            if (vals.Length > 8) empresa.Ie = vals[8].Trim();
                            if (vals.Length > 9) empresa.CodMun = vals[9].Trim();
                            if (vals.Length > 10) empresa.Im = vals[10].Trim();
                            if (vals.Length > 3) empresa.DtIni = FormatDate(vals[3].Trim());
                            if (vals.Length > 4) empresa.DtFin = FormatDate(vals[4].Trim());
                            
                            // A missing field counts as "0", and any value other than "1" is
                            // reported as Original.
                            var indFinal = vals.Length > 14 ? vals[14].Trim() : "0";
                            empresa.FinalidadeEscrituracao = indFinal == "1" ? "Retificadora" : "Original";
                        }
                        else if (reg == "I010")
                        {
                            var indEscrit = vals.Length > 2 ? vals[2].Trim().ToUpper() : "G";
                            string desc;
                            switch (indEscrit)
                            {
                                case "G": desc = "Livro Diário Geral (Completo)"; break;
                                case "R": desc = "Livro Diário Resumido"; break;
                                case "A": desc = "Livro Diário Auxiliar"; break;
                                case "B": desc = "Livro Balancetes Diários e Balanços"; break;
                                case "Z": desc = "Razão Auxiliar"; break;
                                // Unknown bookkeeping codes are shown as the raw upper-cased code.
                                default: desc = indEscrit; break;
                            }
                            empresa.FormaEscrituracao = desc;
                        }
                        else if (reg == "I030")
                        {
                            if (vals.Length > 3 && !string.IsNullOrEmpty(vals[3])) empresa.NumOrdemLivro = vals[3].Trim();
                            if (vals.Length > 4 && !string.IsNullOrEmpty(vals[4])) empresa.NaturezaLivro = vals[4].Trim();
                            if (vals.Length > 7 && !string.IsNullOrEmpty(vals[7])) empresa.Nire = vals[7].Trim();
                            if (vals.Length > 11 && !string.IsNullOrEmpty(vals[11])) empresa.Municipio = vals[11].Trim();
                        }
                        else if (reg == "0150")
                        {
                            var codP = vals.Length > 2 ? vals[2].Trim() : "";
                            var desP = vals.Length > 3 ? vals[3].Trim() : "";
                            // Only the first occurrence of a participant code is kept, and empty
                            // codes are ignored. The same first-wins rule applies to cost centres
                            // and accounts below.
                            if (!string.IsNullOrEmpty(codP) && !participantesDict.ContainsKey(codP))
                                participantesDict[codP] = desP;
                        }
                        else if (reg == "I075")
                        {
                            var codCC = vals.Length > 2 ? vals[2].Trim() : "";
                            var desCC = vals.Length > 3 ? vals[3].Trim() : "";
                            if (!string.IsNullOrEmpty(codCC) && !centrosCustoDict.ContainsKey(codCC))
                                centrosCustoDict[codCC] = desCC;
                        }
                        else if (reg == "I050")
                        {
                            var codConta = vals.Length > 6 ? vals[6].Trim() : "";
                            var nomeConta = vals.Length > 8 ? vals[8].Trim() : "";
                            // Only "S" marks an account as Sintética. Any other value, including
                            // an empty field, yields Analítica.
                            var tipoS = vals.Length > 4 ? vals[4].Trim().ToUpper() : "";
                            var indG  = vals.Length > 7 ? vals[7].Trim() : "";

                            if (!string.IsNullOrEmpty(codConta) && !planoContas.ContainsKey(codConta))
                            {
                                planoContas[codConta] = new PlanoContaItem
                                {
                                    Codigo = codConta,
                                    Descricao = nomeConta,
                                    Tipo = tipoS == "S" ? "Sintética" : "Analítica",
                                    ContaSuperior = indG
                                };
                            }
                        }
                    }
                }

                // 2ª Passada: Lançamentos Contábeis (I200 / I250)
                using (var reader = new StreamReader(arquivoPath, enc))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.Length < 5 || line[0] != '|') continue;

                        int pipeCount = line.IndexOf('|', 1);
                        if (pipeCount <= 1) continue;

                        string reg = line.Substring(1, pipeCount - 1);
                        var vals = line.Split('|');

                        if (reg == "I200")
                        {
                            currentLcto    = vals.Length > 2 ? vals[2].Trim() : "";
                            currentDtLctoStr = vals.Length > 3 ? FormatDate(vals[3].Trim()) : "";
                            
                            // If the date does not match ddMMyyyy, TryParseExact leaves
                            // currentDtLcto at DateTime.MinValue, so such entries sort first.
                            DateTime.TryParseExact(vals.Length > 3 ? vals[3].Trim() : "", "ddMMyyyy", null, DateTimeStyles.None, out currentDtLcto);
                            
                            ParseDouble(vals.Length > 4 ? vals[4] : "0");
                            currentTipoLcto = vals.Length > 5 ? DecodificarTipoLcto(vals[5].Trim()) : "Normal";
                        }
                        else if (reg == "I250")
                        {
                            // Incremented before the entry is built, so the first I250 gets order
                            // 1.
                            globalFileOrder++;
                            var cod   = vals.Length > 2 ? vals[2].Trim() : "";
                            var cc    = vals.Length > 3 ? vals[3].Trim() : "";
                            double val = ParseDouble(vals.Length > 4 ? vals[4] : "0");
                            // A missing D/C field defaults to "D". Any letter other than "D" or
                            // "C" leaves both the debit and credit values at zero.
                            var dc    = vals.Length > 5 ? vals[5].Trim().ToUpper() : "D";
                            var doc   = vals.Length > 6 ? vals[6].Trim() : "";
                            var ccus  = vals.Length > 7 ? vals[7].Trim() : "";
                            var hist  = vals.Length > 8 ? vals[8].Trim() : "";
                            var part  = vals.Length > 9 ? vals[9].Trim() : "";

                            // The history column is prefixed with the cost-centre description when
                            // the cost-centre code is known. For example, hist "PGTO NF" with a
                            // cost centre described as "ADM" gives "ADM - PGTO NF", while an empty
                            // hist gives just "ADM".
                            var codCustoResolvido = hist;
                            if (!string.IsNullOrEmpty(ccus) && centrosCustoDict.TryGetValue(ccus, out string custoDesc))
                                codCustoResolvido = string.IsNullOrEmpty(codCustoResolvido) ? custoDesc : $"{custoDesc} - {codCustoResolvido}";

                            var participanteResolvido = part;
                            // A known participant becomes "code - name", for example "P01 - name".
                            // An unknown code is kept as it is.
                            if (!string.IsNullOrEmpty(part) && participantesDict.TryGetValue(part, out string participanteDesc))
                                participanteResolvido = $"{part} - {participanteDesc}";

                            // When the account is not in the chart, contaInfo is null, so both the
                            // name and the parent account become empty strings.
                            var contaDesc = planoContas.TryGetValue(cod, out var contaInfo) ? contaInfo.Descricao : "";
                            var contaSup  = contaInfo?.ContaSuperior ?? "";

                            lista.Add(new LinhaDiario
                            {
                                DataStr         = currentDtLctoStr,
                                DataDt          = currentDtLcto,
                                NumLcto         = currentLcto,
                                TipoLcto        = currentTipoLcto,
                                CodConta        = cod,
                                NomeConta       = contaDesc,
                                ContaSuperior   = contaSup,
                                CentroCusto     = cc,
                                TipoDC          = dc,
                                ValorDebito     = dc == "D" ? val : 0.0,
                                ValorCredito    = dc == "C" ? val : 0.0,
                                Historico       = codCustoResolvido,
                                Participante    = participanteResolvido,
                                Documento       = doc,
                                OrdemArquivo    = globalFileOrder
                            });
                        }
                    }
                }

                // With no I250 lines, a warning is shown and no workbook is created.
                if (lista.Count == 0)
                {
                    MessageBox.Show("Nenhum lançamento contábil encontrado (Registros I200/I250)!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Ordenação Cronológica Física
                lista.Sort((a, b) =>
                {
                    // Entries are ordered by date, then by entry number compared ordinally, so
                    // "10" sorts before "9". Last comes file order: List.Sort is not stable, and
                    // OrdemArquivo keeps the I250 lines of one entry in their original sequence.
                    int cmp = a.DataDt.CompareTo(b.DataDt);
                    if (cmp != 0) return cmp;
                    cmp = string.Compare(a.NumLcto, b.NumLcto, StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                    return a.OrdemArquivo.CompareTo(b.OrdemArquivo);
                });

                ExportarDiarioExcel(lista, empresa);
                MessageBox.Show($"Livro Diário gerado com sucesso! Total de {lista.Count:N0} partidas contábeis exportadas.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure while reading or exporting is logged and reported with a generic
                // message, and the method then returns normally.
                LorleNia.Utils.Logger.LogError(ex, "Erro ao gerar Livro Diário da ECD");
                MessageBox.Show("Ocorreu um erro ao gerar o Livro Diário. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void ExportarDiarioExcel(List<LinhaDiario> linhas, EmpresaDiario emp)
        {
            dynamic excel = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic wb = excel.Workbooks.Add();
            dynamic ws = wb.Worksheets[1];

            string[] headers = { "DATA", "NUM_LCTO", "TIPO_LCTO", "COD_CTA", "NOME_CONTA", "COD_CTA_SUP", "CENTRO_CUSTO", "DOCUMENTO", "PARTICIPANTE", "HISTORICO", "D/C", "DEBITO", "CREDITO" };
            // This is ceiling division. For example, 1,700,000 lines give (1,700,000 + 799,999) /
            // 800,000 = 3 sheets, holding 800,000, 800,000 and 100,000 rows.
            int abas = (linhas.Count + MAX_LINHAS_POR_ABA - 1) / MAX_LINHAS_POR_ABA;
            for (int a = 0; a < abas; a++)
            {
                // The first sheet of the new workbook is reused, and each further sheet is
                // inserted after the previous one so the parts stay in order.
                if (a > 0) ws = wb.Worksheets.Add(After: ws);
                ws.Name = abas == 1 ? "Livro Diário" : $"Livro Diário {a + 1}";

                // inicio is the offset of this sheet's block in the sorted list, and total is the
                // size of the block, which is smaller only on the last sheet.
                int inicio = a * MAX_LINHAS_POR_ABA, total = Math.Min(MAX_LINHAS_POR_ABA, linhas.Count - inicio);
                // Data starts at row 10. Row 9 (startRow - 1) is passed to TabelaECD.Montar as the
                // header row, and rows 6–7 hold the cards.
                int startRow = 10, endRow = startRow + total - 1;
                // The rows are filled into a two-dimensional array, one row per entry and one
                // column per header.
                var dados = new object[total, headers.Length];
                for (int i = 0; i < total; i++)
                {
                    var l = linhas[inicio + i];
                    dados[i, 0] = l.DataStr;
                    // The leading apostrophe makes Excel store these codes as text, so leading
                    // zeros and long digit strings are not turned into numbers.
                    dados[i, 1] = "'" + l.NumLcto;
                    dados[i, 2] = l.TipoLcto;
                    dados[i, 3] = "'" + l.CodConta;
                    dados[i, 4] = l.NomeConta;
                    dados[i, 5] = "'" + l.ContaSuperior;
                    dados[i, 6] = "'" + l.CentroCusto;
                    dados[i, 7] = "'" + l.Documento;
                    dados[i, 8] = l.Participante;
                    dados[i, 9] = l.Historico;
                    dados[i, 10] = l.TipoDC;
                    // Debit and credit stay as doubles so the SUM formulas in the cards can add
                    // them.
                    dados[i, 11] = l.ValorDebito;
                    dados[i, 12] = l.ValorCredito;
                }

                // The 12 and 13 match the one-based positions of DEBITO and CREDITO in headers.
                TabelaECD.Montar(ws, "LORLENIA - LIVRO DIÁRIO ECD (SPED CONTÁBIL)", null, startRow - 1, headers, dados, 12, 13);
                MontarQuadroDeclarante(ws, emp, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);

                // The card formulas cover only this sheet's rows. Columns D, L and M are COD_CTA,
                // DEBITO and CREDITO in the order of headers, so each sheet shows its own count
                // and totals.
                CriarCard(ws, "A6:C6", "A7:C7", "PARTIDAS", $"=COUNTA(D{startRow}:D{endRow})", false, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
                CriarCard(ws, "D6:F6", "D7:F7", "TOTAL DÉBITOS", $"=SUM(L{startRow}:L{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
                CriarCard(ws, "G6:I6", "G7:I7", "TOTAL CRÉDITOS", $"=SUM(M{startRow}:M{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);
                // A non-zero value here means debits and credits on this sheet do not balance. On
                // multi-sheet output, a single entry split across two sheets can leave both sheets
                // unbalanced.
                CriarCard(ws, "J6:M6", "J7:M7", "DIFERENÇA (D - C)", $"=SUM(L{startRow}:L{endRow})-SUM(M{startRow}:M{endRow})", true, TabelaECD.CorCardBg, TabelaECD.CorBorda, TabelaECD.CorTextoLabel, TabelaECD.CorEscuroPrim);

                AjustarColunas(ws, headers.Length);
            }
            // After the loop, the last-added sheet is active, so the first sheet is activated
            // again to open the workbook at the start.
            wb.Worksheets[1].Activate();
        }
    }
}
