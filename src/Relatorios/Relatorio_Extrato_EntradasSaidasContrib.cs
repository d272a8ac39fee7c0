/*
 * Reads one or more SPED Contribuições text files line by line and turns their A, C, D and F block
 * records into row dictionaries, which are finally handed to GerarExcel as named sheets. Each file
 * gets its own lookup maps, built from the 0150, 0200 and 0500 registers, plus the reference month
 * from 0000; these are passed to the Adicionar* and Flush* helpers so rows can carry names,
 * descriptions and account names instead of bare codes. Header records with no buffered children
 * (C100, C395, A100) are remembered so each child line is converted at once. C180, C190, C500 and
 * D100/D500 groups are buffered and only emitted by a flush when a later record closes them. Row
 * lists are shared by all files, so the result is one unified extract.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorleNia.FuncUteis;
using LorleNia.Utils;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public static partial class ExtratoEntradasSaidasContrib
    {
        // =========================================================
        // PONTO DE ENTRADA
        // =========================================================
        internal static void Executar()
        {
            // Entry point that gates the report: when PodeExecutar returns false nothing else
            // runs. ExecutarLicenciado performs no such check itself.
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar())
            {
                // Returning here skips every dialog, so the user gets no prompt from this method.
                return;
            }
            // Only reached when the check above passed.
            ExecutarLicenciado();
        }

        /// <summary>
        /// Runs the whole extract: file selection, parsing of every file, the empty and
        /// large-volume checks, then sheet generation, with status bar feedback in Excel when the
        /// application object is available.
        /// </summary>
        internal static void ExecutarLicenciado()
        {

            // Stays null when the Excel application cannot be obtained, and every status bar
            // update below is guarded by that null check.
            dynamic xlApp = null;
            // Any failure to get the application object is swallowed, so the extract still runs
            // with only the message boxes for feedback.
            try { xlApp = ExcelDna.Integration.ExcelDnaUtil.Application; } catch { }

            try
            {
                // 1. SELECIONAR MÚLTIPLOS ARQUIVOS SPED (.txt)
                System.Windows.Forms.MessageBox.Show("Selecione os arquivos do SPED Contribuições.", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                // The filter limits the dialog to .txt files, and several files can be chosen in
                // one pass.
                string[] caminhosSped = FuncUteis.Dialogos.SelecionarArquivos("Selecione os arquivos", "Arquivos TXT (*.txt)|*.txt");
                // Cancelling or choosing nothing ends the run quietly, and the finally block still
                // resets the status bar.
                if (caminhosSped == null || caminhosSped.Length == 0) return;

                // 2. INICIALIZAR LISTAS UNIFICADAS E DICIONÁRIOS DE LOOKUP
                var listC100_C170 = new List<Dictionary<string, string>>();
                // These lists live outside the file loop, so rows from every selected file land in
                // the same sheet.
                var listC100_C175 = new List<Dictionary<string, string>>();
                var listC180 = new List<Dictionary<string, string>>();
                var listC190 = new List<Dictionary<string, string>>();
                var listC395 = new List<Dictionary<string, string>>();
                var listC500 = new List<Dictionary<string, string>>();
                var listA_A170 = new List<Dictionary<string, string>>();
                var listD100_D500 = new List<Dictionary<string, string>>();
                var listF100 = new List<Dictionary<string, string>>();
                var listF120 = new List<Dictionary<string, string>>();
                var listF130 = new List<Dictionary<string, string>>();
                var listF550 = new List<Dictionary<string, string>>();
                var listF600 = new List<Dictionary<string, string>>();

                // Força leitura ANSI para compatibilidade com a Receita
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Registering the code pages provider first is required on .NET Core and later,
                // where GetEncoding(1252) would otherwise throw.
                Encoding ansi = Encoding.GetEncoding(1252);

                // Counts lines across all files and is never reset, so the progress text shows a
                // running total.
                long linhasContadorGlobal = 0;
                // Holds the counter value at the last progress update, so updates fire every
                // 25,000 lines no matter where the file boundaries fall.
                long dhRef = 0L;

                // 3. ITERAR POR CADA ARQUIVO CONSIDERANDO O HIERARQUIZAÇÃO CONTEXTUAL
                for (int fileIndex = 0; fileIndex < caminhosSped.Length; fileIndex++)
                {
                    // Files are processed in the order the dialog returned them.
                    string filePath = caminhosSped[fileIndex];
                    string currentFileName = Path.GetFileName(filePath);

                    // Instanciar os dicionários de cache e lookup localmente para cada arquivo processado
                    var map0150Nome = new Dictionary<string, string>();
                    // Lookup maps are rebuilt for each file so a participant or item code from one
                    // file never resolves against another file's registers.
                    var map0150Doc = new Dictionary<string, string>();
                    var mapDocToNome = new Dictionary<string, string>();
                    var map0200Desc = new Dictionary<string, string>();
                    var map0200Ncm = new Dictionary<string, string>();
                    var map0500 = new Dictionary<string, string>();
                    // Starts empty and stays empty when a file has no valid 0000 record, so rows
                    // from that file carry an empty period.
                    string mesAnoSped = "";

                    // Variáveis de Contexto de Hierarquia de Blocos (Pai-Filho)
                    string[]? currentCapaC100 = null;
                    // Unlike the buffered headers, C100, C395 and A100 are never cleared by
                    // flushAll; each one stays current until a record of the same kind replaces it
                    // or the file ends.
                    string[]? currentCapaC395 = null;
                    string[]? currentCapaC180 = null;
                    // Child lines are buffered as raw field arrays and only converted when their
                    // header's group is flushed.
                    var filhosC181 = new List<string[]>();
                    var filhosC185 = new List<string[]>();

                    string[]? currentCapaC190 = null;
                    var filhosC191 = new List<string[]>();
                    var filhosC195 = new List<string[]>();

                    string[]? currentCapaC500 = null;
                    var filhosC501 = new List<string[]>();
                    var filhosC505 = new List<string[]>();

                    string[]? currentCapaD = null;
                    var filhosDPis = new List<string[]>();
                    var filhosDCofins = new List<string[]>();

                    string[]? currentCapaA100 = null;

                    // Rotinas de Flush Interno em Closures para Orquestração de Pacotes
                    Action flushC180 = () =>
                    {
                        // Does nothing when no C180 group is open, which lets flushAll call every
                        // flush blindly.
                        if (currentCapaC180 != null)
                        {
                            // The closure reads mesAnoSped and the maps when the flush runs, not
                            // when the header was read, so the period in effect at flush time is
                            // the one used.
                            FlushC180(listC180, currentCapaC180, filhosC181, filhosC185, mesAnoSped, map0200Desc, map0200Ncm, map0500);
                            // Clearing the header and both child lists resets the group, so the
                            // next C180 starts with no leftover children.
                            currentCapaC180 = null;
                            filhosC181.Clear();
                            filhosC185.Clear();
                        }
                    };

                    Action flushC190 = () =>
                    {
                        // Same pattern as the C180 flush; this group also gets mapDocToNome to
                        // resolve names from a document number.
                        if (currentCapaC190 != null)
                        {
                            FlushC190(listC190, currentCapaC190, filhosC191, filhosC195, mesAnoSped, map0200Desc, map0200Ncm, map0500, mapDocToNome);
                            currentCapaC190 = null;
                            filhosC191.Clear();
                            filhosC195.Clear();
                        }
                    };

                    Action flushC500 = () =>
                    {
                        // C500 groups resolve participants through the 0150 maps rather than the
                        // item maps.
                        if (currentCapaC500 != null)
                        {
                            FlushC500(listC500, currentCapaC500, filhosC501, filhosC505, mesAnoSped, map0150Nome, map0150Doc, map0500);
                            currentCapaC500 = null;
                            filhosC501.Clear();
                            filhosC505.Clear();
                        }
                    };

                    Action flushD = () =>
                    {
                        // D100 and D500 share this single slot, so only one transport or service
                        // group can be pending at a time.
                        if (currentCapaD != null)
                        {
                            FlushD(listD100_D500, currentCapaD, filhosDPis, filhosDCofins, mesAnoSped, map0150Nome, map0150Doc, map0500);
                            currentCapaD = null;
                            filhosDPis.Clear();
                            filhosDCofins.Clear();
                        }
                    };

                    // Each header is set only right after flushAll runs, so at most one buffered
                    // group is ever pending and the call order here does not change the output.
                    Action flushAll = () =>
                    {
                        flushC180();
                        flushC190();
                        flushC500();
                        flushD();
                    };

                    // The using block closes the reader even when parsing throws.
                    using (StreamReader sr = new StreamReader(filePath, ansi))
                    {
                        string linha;

                        // ReadLine returns null at end of file, which ends the loop for this file.
                        while ((linha = sr.ReadLine()) != null)
                        {
                            linhasContadorGlobal++;

                            if (linhasContadorGlobal - dhRef >= 25000)
                            {
                                dhRef = linhasContadorGlobal;
                                if (xlApp != null)
                                {
                                    // Status bar errors are ignored so a busy or closed Excel
                                    // cannot stop the parsing.
                                    try { xlApp.StatusBar = $"LorleNia: Lendo arquivo {fileIndex + 1}/{caminhosSped.Length} ({currentFileName}) - {linhasContadorGlobal:N0} linhas processadas..."; } catch { }
                                }
                                // Pumps pending window messages so the host stays responsive
                                // during long reads.
                                System.Windows.Forms.Application.DoEvents();
                            }

                            // Valid records start with a pipe, so blank lines and short or
                            // malformed lines are skipped before splitting.
                            if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5 || linha[0] != '|') continue;
                            // Because the line starts with a pipe, campos[0] is empty and the
                            // register identifier sits in campos[1].
                            string[] campos = linha.Split('|');
                            if (campos.Length < 2) continue;

                            // Everything below branches on this identifier in one else-if chain,
                            // so only the first matching branch runs.
                            string regIdentificador = campos[1];

                            if (regIdentificador == "0000")
                            {
                                // Needs the date field with at least 8 characters, otherwise the
                                // previous period value is kept.
                                if (campos.Length > 6 && campos[6].Length >= 8)
                                {
                                    // Takes characters 2–3 and 4–7 of the field; for example
                                    // "12345678" becomes "34/5678".
                                    mesAnoSped = campos[6].Substring(2, 2) + "/" + campos[6].Substring(4, 4);
                                }
                            }
                            else if (regIdentificador == "0150")
                            {
                                // Code and name are required; document fields default to empty
                                // when the record is shorter.
                                if (campos.Length > 3)
                                {
                                    string codCad = campos[2];
                                    string nome = campos[3];
                                    string cnpj = campos.Length > 5 ? campos[5] : "";
                                    string cpf = campos.Length > 6 ? campos[6] : "";
                                    // Prefers the CNPJ field and falls back to CPF only when the
                                    // CNPJ is empty.
                                    string numeroDoc = !string.IsNullOrEmpty(cnpj) ? cnpj : cpf;

                                    // A repeated participant code overwrites the earlier name and
                                    // document (last wins).
                                    map0150Nome[codCad] = nome;
                                    map0150Doc[codCad] = numeroDoc;
                                    // For the document to name map the first name seen wins, and
                                    // empty documents are never added.
                                    if (!string.IsNullOrEmpty(numeroDoc))
                                        if (!mapDocToNome.ContainsKey(numeroDoc))
                                            mapDocToNome[numeroDoc] = nome;
                                }
                            }
                            else if (regIdentificador == "0200")
                            {
                                // Item code and description are required; NCM defaults to empty
                                // when field 8 is missing.
                                if (campos.Length > 3)
                                {
                                    string codItm = campos[2];
                                    string descr = campos[3];
                                    string ncm = campos.Length > 8 ? campos[8] : "";

                                    // A repeated item code overwrites earlier entries.
                                    map0200Desc[codItm] = descr;
                                    map0200Ncm[codItm] = ncm;
                                }
                            }
                            else if (regIdentificador == "0500")
                            {
                                // Needs at least 8 fields because the code and name are read from
                                // positions 6 and 7.
                                if (campos.Length > 7)
                                {
                                    string codConta = campos[6];
                                    string nomeConta = campos[7];
                                    // A repeated account code keeps the last name read.
                                    map0500[codConta] = nomeConta;
                                }
                            }
                            // =====================================================
                            // BLOCO A: DOCUMENTOS DE SERVIÇOS
                            // =====================================================
                            else if (regIdentificador == "A100")
                            {
                                // Starting a service document closes any pending C or D group so
                                // its children do not spill into this header's context.
                                flushAll();
                                currentCapaA100 = campos;
                            }
                            else if (regIdentificador == "A170" && currentCapaA100 != null)
                            {
                                // A170 rows are written at once against the current A100; an A170
                                // with no A100 seen yet fails this branch and falls to the generic
                                // flush branch below.
                                AdicionarA100_A170(listA_A170, currentCapaA100, campos, mesAnoSped, map0150Nome, map0150Doc, map0200Desc, map0500);
                            }

                            // =====================================================
                            // BLOCO C: DOCUMENTOS FISCAIS
                            // =====================================================
                            else if (regIdentificador == "C100")
                            {
                                // C100 itself is not buffered; it is kept only so the following
                                // C170 and C175 lines can be joined to it.
                                flushAll();
                                currentCapaC100 = campos;
                            }
                            else if (regIdentificador == "C170" && currentCapaC100 != null)
                            {
                                // Each C170 produces a row right away, combining the C100 header
                                // fields with the item fields and the lookup maps.
                                AdicionarC100_C170(listC100_C170, currentCapaC100, campos, mesAnoSped, map0150Nome, map0150Doc, map0200Desc, map0200Ncm, map0500);
                            }
                            else if (regIdentificador == "C175" && currentCapaC100 != null)
                            {
                                // C175 rows use the same C100 header but only participant and
                                // account lookups.
                                AdicionarC100_C175(listC100_C175, currentCapaC100, campos, mesAnoSped, map0150Nome, map0150Doc, map0500);
                            }
                            else if (regIdentificador == "C180")
                            {
                                // flushAll also emits any earlier C180 group, so consecutive C180
                                // headers each produce their own output.
                                flushAll();
                                currentCapaC180 = campos;
                            }
                            else if (regIdentificador == "C181" && currentCapaC180 != null)
                            {
                                // C181 and C185 lines arriving with no open C180 group skip these
                                // branches and reach the generic flush branch instead.
                                filhosC181.Add(campos);
                            }
                            else if (regIdentificador == "C185" && currentCapaC180 != null)
                            {
                                filhosC185.Add(campos);
                            }
                            else if (regIdentificador == "C190")
                            {
                                // Same buffering as C180; the group is emitted when the next
                                // header, block record or end of file arrives.
                                flushAll();
                                currentCapaC190 = campos;
                            }
                            else if (regIdentificador == "C191" && currentCapaC190 != null)
                            {
                                filhosC191.Add(campos);
                            }
                            else if (regIdentificador == "C195" && currentCapaC190 != null)
                            {
                                filhosC195.Add(campos);
                            }
                            else if (regIdentificador == "C395")
                            {
                                flushAll();
                                // C395 works like C100: the header is kept and each C396 is
                                // converted immediately.
                                currentCapaC395 = campos;
                            }
                            else if (regIdentificador == "C396" && currentCapaC395 != null)
                            {
                                AdicionarC395_C396(listC395, currentCapaC395, campos, mesAnoSped, map0150Nome, map0150Doc, map0200Desc, map0200Ncm, map0500);
                            }
                            else if (regIdentificador == "C500")
                            {
                                flushAll();
                                // C500 groups are buffered with their C501 and C505 children until
                                // closed.
                                currentCapaC500 = campos;
                            }
                            else if (regIdentificador == "C501" && currentCapaC500 != null)
                            {
                                filhosC501.Add(campos);
                            }
                            else if (regIdentificador == "C505" && currentCapaC500 != null)
                            {
                                filhosC505.Add(campos);
                            }

                            // =====================================================
                            // BLOCO D: DOCUMENTOS D100 / D500
                            // =====================================================
                            else if (regIdentificador == "D100" || regIdentificador == "D500")
                            {
                                // Both D100 and D500 headers open the same kind of buffered group.
                                flushAll();
                                currentCapaD = campos;
                            }
                            else if ((regIdentificador == "D101" || regIdentificador == "D501") && currentCapaD != null)
                            {
                                // D101 and D501 children share one list, and D105 and D505 share
                                // the other.
                                filhosDPis.Add(campos);
                            }
                            else if ((regIdentificador == "D105" || regIdentificador == "D505") && currentCapaD != null)
                            {
                                filhosDCofins.Add(campos);
                            }

                            // =====================================================
                            // BLOCO F: DEMAIS DOCUMENTOS E OPERAÇÕES
                            // =====================================================
                            else if (regIdentificador == "F100")
                            {
                                // F records have no children, so pending groups are flushed and
                                // the record becomes a row immediately.
                                flushAll();
                                AdicionarF100(listF100, campos, mesAnoSped, map0150Nome, map0150Doc, map0200Desc, map0200Ncm, map0500);
                            }
                            else if (regIdentificador == "F120")
                            {
                                flushAll();
                                AdicionarF120(listF120, campos, mesAnoSped, map0500);
                            }
                            else if (regIdentificador == "F130")
                            {
                                flushAll();
                                AdicionarF130(listF130, campos, mesAnoSped, map0500);
                            }
                            else if (regIdentificador == "F550")
                            {
                                flushAll();
                                AdicionarF550(listF550, campos, mesAnoSped, map0500);
                            }
                            else if (regIdentificador == "F600")
                            {
                                flushAll();
                                // F600 is the only F record given the document to name map.
                                AdicionarF600(listF600, campos, mesAnoSped, map0150Nome, map0150Doc, mapDocToNome, map0500);
                            }
                            else if (regIdentificador.StartsWith("C") || regIdentificador.StartsWith("D") || regIdentificador.StartsWith("F") || regIdentificador.StartsWith("A") || regIdentificador.StartsWith("1") || regIdentificador.StartsWith("9"))
                            {
                                flushAll();
                            }
                        }

                        // Limpeza de encerramento de cada arquivo lido para garantir que pacotes pendentes sejam gravados
                        flushAll();
                    }
                }

                // When no file produced any row the run ends with a notice instead of creating an
                // empty workbook.
                if (listC100_C170.Count == 0 && listC100_C175.Count == 0 && listC180.Count == 0 && listC190.Count == 0 && listC395.Count == 0 && listC500.Count == 0 && listA_A170.Count == 0 && listD100_D500.Count == 0 && listF100.Count == 0 && listF120.Count == 0 && listF130.Count == 0 && listF550.Count == 0 && listF600.Count == 0)
                {
                    if (xlApp != null) { try { xlApp.StatusBar = false; } catch { } }
                    MessageBox.Show("Nenhum registro encontrado nos blocos A, C, D ou F.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // 4. MONTAR RELATÓRIOS NO EXCEL
                long totalRegistros = (long)listC100_C170.Count + listC100_C175.Count + listC180.Count + listC190.Count + listC395.Count + listC500.Count + listA_A170.Count + listD100_D500.Count + listF100.Count + listF120.Count + listF130.Count + listF550.Count + listF600.Count;

                // Above one million rows the user must confirm; any answer other than Yes ends the
                // run.
                if (totalRegistros > 1000000)
                {
                    DialogResult confirmResult = MessageBox.Show(
                        $"Foram identificados {totalRegistros:N0} registros nos arquivos selecionados.\n\n" +
                        "Para garantir máxima performance e evitar que o limite do Excel (1.048.576 linhas) seja excedido, " +
                        "as tabelas com grande volume serão particionadas automaticamente em abas de até 500.000 linhas.\n\n" +
                        "Deseja prosseguir com a montagem no Excel?",
                        "Confirmação de Grande Volume - LorleNia",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (confirmResult != DialogResult.Yes)
                    {
                        if (xlApp != null) { try { xlApp.StatusBar = false; } catch { } }
                        return;
                    }
                }

                if (xlApp != null)
                {
                    try { xlApp.StatusBar = "LorleNia: Inicializando montagem da pasta de trabalho no Excel..."; } catch { }
                }
                // Lets the status text paint before the workbook build starts.
                System.Windows.Forms.Application.DoEvents();

                // Each tuple pairs a sheet name with its row list, in this fixed order; lists stay
                // in the order rows were read, file by file.
                GerarExcel(new[] {
                    ("C100_C170", listC100_C170),
                    ("C100_C175", listC100_C175),
                    ("C180_Consolidado", listC180),
                    ("C190_Consolidado", listC190),
                    ("C395_Consumidor", listC395),
                    ("C500_Energia_Agua", listC500),
                    ("A100_A170", listA_A170),
                    ("D100_D500_Transportes", listD100_D500),
                    ("F100_Demais_Docs", listF100),
                    ("F120_Depreciacao", listF120),
                    ("F130_Ativo_Imob", listF130),
                    ("F550_Consol_Presumido", listF550),
                    ("F600_Retencoes", listF600)
                });

                if (xlApp != null) { try { xlApp.StatusBar = false; } catch { } }
                // Shown only when GerarExcel returns without throwing.
                MessageBox.Show("Extrato gerado com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (xlApp != null) { try { xlApp.StatusBar = false; } catch { } }
                // Any exception from reading, parsing or building the workbook is logged here and
                // the user gets only a generic message.
                Logger.LogError(ex, "Erro no Extrator de Blocos A/C/D/F");
                MessageBox.Show("Ocorreu um erro. Verifique os logs.", "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the status bar never
                // keeps a stale progress message.
                if (xlApp != null) { try { xlApp.StatusBar = false; } catch { } }
            }
        }
    }
}
