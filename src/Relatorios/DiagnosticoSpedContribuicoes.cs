/*
 * Runs a licensed diagnostic over one or more SPED text files chosen by the user and judges how
 * far each can be audited from the file alone. ExecutarLicenciado resets the SQLite database once
 * per run. For each file, ProcessarArquivoTxt reads it line by line, records header facts on a
 * DiagnosticoItem, and inserts one row per counted record into per-record tables tagged with the
 * file name. CalcularAgregadosViaSQL then queries those tables back into counts and totals on the
 * same item, and GerarParecer turns them into a verdict and a recommendation. The finished items
 * go to GerarRelatorioExcel, and every failure is caught, logged and reported in one message box.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorleNia.Utils;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
using LorleNia.Licenciamento;

namespace LorleNia.Relatorios
{
    public static partial class DiagnosticoSpedContribuicoes
    {
        /// <summary>
        /// Entry point that puts the diagnostic behind the license check; when
        /// LicenseManager.PodeExecutar returns false, it returns without any dialog or log from
        /// this class.
        /// </summary>
        internal static void Executar()
        {
            if (!LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        /// <summary>
        /// Drives the whole run: file picking, database reset, per-file parsing and verdict, and
        /// the final report. All of it sits in one try block, so an exception from any file stops
        /// the run and shows a generic error instead of a partial report.
        /// </summary>
        internal static void ExecutarLicenciado()
        {

            try
            {
                string[] selectedPaths = FuncUteis.Dialogos.SelecionarArquivos("Selecione os arquivos do SPED Contribuições para Diagnóstico", "Arquivos TXT (*.txt)|*.txt");
                // A null or empty selection means the user cancelled; nothing is logged and the
                // database is left untouched.
                if (selectedPaths == null || selectedPaths.Length == 0) return;

                Logger.LogInfo($"{selectedPaths.Length} arquivos SPED selecionados para Diagnóstico e Viabilidade.");
                
                // Called once per run, before any file is parsed, so rows from earlier runs never
                // enter the aggregates. Rows from all files of this run share the same tables and
                // are told apart only by the Arquivo column.
                SQLiteHelper.RecreateDatabase();

                var diagnosticos = new List<DiagnosticoItem>();

                foreach (var path in selectedPaths)
                {
                    // Parsing and aggregation happen together inside this call, so the item
                    // already carries its counts and totals when it reaches GerarParecer.
                    var item = ProcessarArquivoTxt(path);
                    if (item != null)
                    {
                        // Must come after ProcessarArquivoTxt because the verdict reads the counts
                        // and totals filled in by CalcularAgregadosViaSQL.
                        GerarParecer(item);
                        diagnosticos.Add(item);
                    }
                }

                // Only returned items are added, so an empty list means no file produced an item;
                // the Excel step is skipped in that case.
                if (diagnosticos.Count == 0)
                {
                    MessageBox.Show("Nenhum dado válido pôde ser extraído dos arquivos selecionados.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Receives the items in the same order as the selected files.
                GerarRelatorioExcel(diagnosticos);

                MessageBox.Show($"Diagnóstico de Viabilidade concluído com sucesso!\n{diagnosticos.Count} arquivos processados.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from file reading, SQL or report writing all end here; items already
                // processed are not reported.
                Logger.LogError(ex, "Erro ao executar Diagnóstico e Viabilidade do SPED Contribuições.");
                MessageBox.Show("Ocorreu um erro ao processar o diagnóstico. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads one SPED text file and returns its DiagnosticoItem. Header records (0000, 0110,
        /// C010) set descriptive fields directly on the item, while the counted records are written
        /// to SQLite inside one transaction and then summed by CalcularAgregadosViaSQL. Exceptions
        /// from reading or inserting propagate to the caller.
        /// </summary>
        private static DiagnosticoItem? ProcessarArquivoTxt(string filePath)
        {
            // Only the file name, without its folder, is kept; it is the key used in every insert
            // and every aggregate query, so two selected files with the same name share their
            // rows.
            var item = new DiagnosticoItem { Arquivo = Path.GetFileName(filePath) };

            // Code page 1252 (Windows-1252) is not available on .NET Core until the code pages
            // provider is registered; registering it again for each file has no further effect.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encoding = Encoding.GetEncoding(1252);

            // CSTs de Crédito / Aquisição
            var cstsCredito = new HashSet<string> { "50", "51", "52", "53", "54", "55", "56", "60", "61", "62", "63", "64", "65", "66" };

            // Each file gets its own connection and transaction, and every insert for the file is
            // committed together after the last line is read.
            using (SqliteConnection cn = SQLiteHelper.GetConnection())
            using (SqliteTransaction trans = cn.BeginTransaction())
            {
                // Prepara Comandos SQL de Inserção
                using (var cmdC100 = cn.CreateCommand())
                {
                    // Each insert command is created once per file with its parameters declared
                    // once; the loop below only overwrites parameter values and executes.
                    cmdC100.CommandText = "INSERT INTO C100 (IndOper, VlDoc, Arquivo, Linha) VALUES (@i,@v,@a,@l)";
                    cmdC100.Parameters.Add("@i", SqliteType.Text); cmdC100.Parameters.Add("@v", SqliteType.Real); cmdC100.Parameters.Add("@a", SqliteType.Text); cmdC100.Parameters.Add("@l", SqliteType.Integer);
                
                    using (var cmdC170 = cn.CreateCommand())
                    {
                        // Only the CST, the file name and the physical line number are kept for
                        // C170 items, because the aggregates only count items by CST.
                        cmdC170.CommandText = "INSERT INTO C170 (CstPis, Arquivo, Linha) VALUES (@c,@a,@l)";
                        cmdC170.Parameters.Add("@c", SqliteType.Text); cmdC170.Parameters.Add("@a", SqliteType.Text); cmdC170.Parameters.Add("@l", SqliteType.Integer);

                        using (var cmdC180 = cn.CreateCommand())
                        {
                            // A C180 row holds nothing but the file name, since only the number of
                            // occurrences is queried later; the F100, F120/F130 and F500/F550
                            // tables work the same way.
                            cmdC180.CommandText = "INSERT INTO C180 (Arquivo) VALUES (@a)";
                            cmdC180.Parameters.Add("@a", SqliteType.Text);

                            using (var cmdA100 = cn.CreateCommand())
                            {
                                cmdA100.CommandText = "INSERT INTO A100 (IndOper, Arquivo) VALUES (@i,@a)";
                                cmdA100.Parameters.Add("@i", SqliteType.Text); cmdA100.Parameters.Add("@a", SqliteType.Text);

                                using (var cmdD100 = cn.CreateCommand())
                                {
                                    cmdD100.CommandText = "INSERT INTO D100 (IndOper, Arquivo) VALUES (@i,@a)";
                                    cmdD100.Parameters.Add("@i", SqliteType.Text); cmdD100.Parameters.Add("@a", SqliteType.Text);

                                    using (var cmdF100 = cn.CreateCommand())
                                    {
                                        cmdF100.CommandText = "INSERT INTO F100 (Arquivo) VALUES (@a)";
                                        cmdF100.Parameters.Add("@a", SqliteType.Text);

                                        using (var cmdF120F130 = cn.CreateCommand())
                                        {
                                            cmdF120F130.CommandText = "INSERT INTO F120_F130 (Arquivo) VALUES (@a)";
                                            cmdF120F130.Parameters.Add("@a", SqliteType.Text);

                                            using (var cmdF500F550 = cn.CreateCommand())
                                            {
                                                cmdF500F550.CommandText = "INSERT INTO F500_F550 (Arquivo) VALUES (@a)";
                                                cmdF500F550.Parameters.Add("@a", SqliteType.Text);

                                                using (var cmdF600 = cn.CreateCommand())
                                                {
                                                    // Withheld PIS and COFINS are stored separately and
                                                    // added together only in the aggregate query.
                                                    cmdF600.CommandText = "INSERT INTO F600 (RetPis, RetCofins, Arquivo) VALUES (@p,@c,@a)";
                                                    cmdF600.Parameters.Add("@p", SqliteType.Real); cmdF600.Parameters.Add("@c", SqliteType.Real); cmdF600.Parameters.Add("@a", SqliteType.Text);

                                                    using (var cmdM100 = cn.CreateCommand())
                                                    {
                                                        cmdM100.CommandText = "INSERT INTO M100 (Credito, Arquivo) VALUES (@v,@a)";
                                                        cmdM100.Parameters.Add("@v", SqliteType.Real); cmdM100.Parameters.Add("@a", SqliteType.Text);

                                                        using (var cmdM500 = cn.CreateCommand())
                                                        {
                                                            cmdM500.CommandText = "INSERT INTO M500 (Credito, Arquivo) VALUES (@v,@a)";
                                                            cmdM500.Parameters.Add("@v", SqliteType.Real); cmdM500.Parameters.Add("@a", SqliteType.Text);

                                                            using (var cmdM200 = cn.CreateCommand())
                                                            {
                                                                // Debito and Recolher are stored per M200 line;
                                                                // Debito is already a sum of two fields when
                                                                // inserted.
                                                                cmdM200.CommandText = "INSERT INTO M200 (Debito, Recolher, Arquivo) VALUES (@d,@r,@a)";
                                                                cmdM200.Parameters.Add("@d", SqliteType.Real); cmdM200.Parameters.Add("@r", SqliteType.Real); cmdM200.Parameters.Add("@a", SqliteType.Text);

                                                                using (var cmdM600 = cn.CreateCommand())
                                                                {
                                                                    cmdM600.CommandText = "INSERT INTO M600 (Debito, Recolher, Arquivo) VALUES (@d,@r,@a)";
                                                                    cmdM600.Parameters.Add("@d", SqliteType.Real); cmdM600.Parameters.Add("@r", SqliteType.Real); cmdM600.Parameters.Add("@a", SqliteType.Text);

                                                                    // One-based physical line counter, incremented
                                                                    // before any skip, so the Linha stored for C100 and
                                                                    // C170 matches the line in the file, counting blank
                                                                    // and ignored lines too.
                                                                    int linhaAtual = 0;

                                                                    // Reads with the Windows-1252 encoding one line at a
                                                                    // time, so the whole file is never held in memory.
                                                                    using (var reader = new StreamReader(filePath, encoding))
                                                                    {
                                                                        string? line;
                                                                        while ((line = reader.ReadLine()) != null)
                                                                        {
                                                                            linhaAtual++;
                                                                            // Skips blank lines, lines shorter than five
                                                                            // characters and lines not starting with a pipe, so
                                                                            // only pipe-delimited records reach the code
                                                                            // extraction.
                                                                            if (string.IsNullOrWhiteSpace(line) || line.Length < 5 || line[0] != '|') continue;

                                                                            // Searching from index 1 skips the leading pipe. A
                                                                            // result of 1 means the line starts with "||" (an
                                                                            // empty code), and -1 means there is no closing
                                                                            // pipe; both are skipped.
                                                                            int secondPipe = line.IndexOf('|', 1);
                                                                            if (secondPipe <= 1) continue;

                                                                            // For "|C100|0|..." secondPipe is 5, so the code is
                                                                            // Substring(1, 4) = "C100". Records not named in the
                                                                            // switch are ignored.
                                                                            string reg = line.Substring(1, secondPipe - 1);

                                                                            switch (reg)
                                                                            {
                                                                                case "0000":
                                                                                    // Because the line starts with a pipe, Split puts an
                                                                                    // empty string at index 0, the record code at index
                                                                                    // 1 and the first field after it at index 2. For
                                                                                    // example, "|0000|a|b|" gives ["", "0000", "a", "b",
                                                                                    // ""]. Each Length check guards against a truncated
                                                                                    // line and leaves the item field unchanged.
                                                                                    var f0000 = line.Split('|');
                                                                                    // Any value other than "0", including an empty
                                                                                    // field, is labelled Retificadora. If a file holds
                                                                                    // several 0000 lines, the last one read wins for
                                                                                    // every field set here.
                                                                                    if (f0000.Length > 3) item.TipoEscrituracao = f0000[3] == "0" ? "Original" : "Retificadora";
                                                                                    if (f0000.Length > 6) item.Periodo = FormatarCompetencia(f0000[6]);
                                                                                    if (f0000.Length > 8) item.RazaoSocial = f0000[8];
                                                                                    if (f0000.Length > 9) item.CNPJ = FormatarCNPJ(f0000[9]);
                                                                                    break;

                                                                                case "0110":
                                                                                    var f0110 = line.Split('|');
                                                                                    if (f0110.Length > 2)
                                                                                    {
                                                                                        string cod = f0110[2];
                                                                                        // Codes 1 to 3 map to readable labels; any other
                                                                                        // value, including an empty field, is stored as it
                                                                                        // appears.
                                                                                        if (cod == "1") item.RegimeIncidencia = "Não-Cumulativo (Real)";
                                                                                        else if (cod == "2") item.RegimeIncidencia = "Cumulativo (Presumido)";
                                                                                        else if (cod == "3") item.RegimeIncidencia = "Misto (Real e Presumido)";
                                                                                        else item.RegimeIncidencia = cod;
                                                                                    }
                                                                                    if (f0110.Length > 5)
                                                                                    {
                                                                                        // Only codes 1, 2 and 9 set CriterioPresumido; other
                                                                                        // values leave it unchanged. The "F500" and "F550"
                                                                                        // text in these labels is what later makes
                                                                                        // EstruturaGeral and GerarParecer treat the file as
                                                                                        // Presumido, even when no F500 or F550 line exists.
                                                                                        string critCode = f0110[5];
                                                                                        if (critCode == "1") item.CriterioPresumido = "Caixa Consolidado (F500)";
                                                                                        else if (critCode == "2") item.CriterioPresumido = "Competência Consolidado (F550)";
                                                                                        else if (critCode == "9") item.CriterioPresumido = "Competência Detalhada";
                                                                                    }
                                                                                    break;

                                                                                case "C010":
                                                                                    var f010 = line.Split('|');
                                                                                    if (f010.Length > 3)
                                                                                    {
                                                                                        // Codes other than 1 and 2 leave
                                                                                        // EscrituracaoMercadorias unchanged. The words
                                                                                        // "Consolidada" and "Individualizada" in these
                                                                                        // labels are matched later by substring to pick the
                                                                                        // structure and the verdict.
                                                                                        string indEscrit = f010[3];
                                                                                        if (indEscrit == "1") item.EscrituracaoMercadorias = "Consolidada (C180/C190)";
                                                                                        else if (indEscrit == "2") item.EscrituracaoMercadorias = "Individualizada (C100/C170)";
                                                                                    }
                                                                                    break;

                                                                                case "C100":
                                                                                    var f100 = line.Split('|');
                                                                                    // IndOper is stored as raw text and later compared
                                                                                    // with '0' and '1'. Any other value, or the empty
                                                                                    // string used when the field is missing, still adds
                                                                                    // a row but counts as neither entry nor exit.
                                                                                    cmdC100.Parameters["@i"].Value = f100.Length > 2 ? f100[2] : "";
                                                                                    // A missing value field stores 0.0, so the row still
                                                                                    // counts toward the quantities without adding to the
                                                                                    // totals.
                                                                                    cmdC100.Parameters["@v"].Value = f100.Length > 12 ? ParseDouble(f100[12]) : 0.0;
                                                                                    cmdC100.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdC100.Parameters["@l"].Value = linhaAtual;
                                                                                    cmdC100.ExecuteNonQuery();
                                                                                    break;

                                                                                case "C170":
                                                                                    var f170 = line.Split('|');
                                                                                    // Only the CST at index 25 is kept. A short line
                                                                                    // stores the empty string, which never matches the
                                                                                    // credit CST list, so that item counts only toward
                                                                                    // the total.
                                                                                    cmdC170.Parameters["@c"].Value = f170.Length > 25 ? f170[25] : "";
                                                                                    cmdC170.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdC170.Parameters["@l"].Value = linhaAtual;
                                                                                    cmdC170.ExecuteNonQuery();
                                                                                    break;

                                                                                case "C180":
                                                                                    // No field is parsed here; each C180 line simply
                                                                                    // adds one row to be counted.
                                                                                    cmdC180.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdC180.ExecuteNonQuery();
                                                                                    break;

                                                                                case "A100":
                                                                                    var fA100 = line.Split('|');
                                                                                    cmdA100.Parameters["@i"].Value = fA100.Length > 2 ? fA100[2] : "";
                                                                                    cmdA100.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdA100.ExecuteNonQuery();
                                                                                    break;

                                                                                case "D100":
                                                                                    var fD100 = line.Split('|');
                                                                                    cmdD100.Parameters["@i"].Value = fD100.Length > 2 ? fD100[2] : "";
                                                                                    cmdD100.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdD100.ExecuteNonQuery();
                                                                                    break;

                                                                                case "F100":
                                                                                    cmdF100.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdF100.ExecuteNonQuery();
                                                                                    break;

                                                                                // F120 and F130 share one table and one command, so
                                                                                // their lines are counted together; F500 and F550
                                                                                // below are handled the same way.
                                                                                case "F120":
                                                                                case "F130":
                                                                                    cmdF120F130.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdF120F130.ExecuteNonQuery();
                                                                                    break;

                                                                                case "F500":
                                                                                case "F550":
                                                                                    cmdF500F550.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdF500F550.ExecuteNonQuery();
                                                                                    break;

                                                                                case "F600":
                                                                                    var fF600 = line.Split('|');
                                                                                    // Withheld PIS and COFINS come from indexes 9 and
                                                                                    // 10. Missing fields store 0.0, so the row still
                                                                                    // counts as a withholding.
                                                                                    cmdF600.Parameters["@p"].Value = fF600.Length > 9 ? ParseDouble(fF600[9]) : 0.0;
                                                                                    cmdF600.Parameters["@c"].Value = fF600.Length > 10 ? ParseDouble(fF600[10]) : 0.0;
                                                                                    cmdF600.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdF600.ExecuteNonQuery();
                                                                                    break;

                                                                                case "M100":
                                                                                    var fM100 = line.Split('|');
                                                                                    // M100 and M500 take the credit from index 12; a
                                                                                    // short line adds a row worth 0.0.
                                                                                    cmdM100.Parameters["@v"].Value = fM100.Length > 12 ? ParseDouble(fM100[12]) : 0.0;
                                                                                    cmdM100.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdM100.ExecuteNonQuery();
                                                                                    break;

                                                                                case "M500":
                                                                                    var fM500 = line.Split('|');
                                                                                    cmdM500.Parameters["@v"].Value = fM500.Length > 12 ? ParseDouble(fM500[12]) : 0.0;
                                                                                    cmdM500.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdM500.ExecuteNonQuery();
                                                                                    break;

                                                                                case "M200":
                                                                                    var fM200 = line.Split('|');
                                                                                    // The stored debit is index 2 plus index 9; for
                                                                                    // example, values 100 and 20 store 120. Index 2
                                                                                    // always goes through ParseDouble, as an empty
                                                                                    // string when absent, while a missing index 9 adds
                                                                                    // 0.0 directly.
                                                                                    cmdM200.Parameters["@d"].Value = ParseDouble(fM200.Length > 2 ? fM200[2] : "") + (fM200.Length > 9 ? ParseDouble(fM200[9]) : 0.0);
                                                                                    // The amount to pay comes from index 13, or 0.0 when
                                                                                    // the line is shorter.
                                                                                    cmdM200.Parameters["@r"].Value = fM200.Length > 13 ? ParseDouble(fM200[13]) : 0.0;
                                                                                    cmdM200.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdM200.ExecuteNonQuery();
                                                                                    break;

                                                                                case "M600":
                                                                                    var fM600 = line.Split('|');
                                                                                    // Same layout as M200: the debit is index 2 plus
                                                                                    // index 9, and the amount to pay is index 13.
                                                                                    cmdM600.Parameters["@d"].Value = ParseDouble(fM600.Length > 2 ? fM600[2] : "") + (fM600.Length > 9 ? ParseDouble(fM600[9]) : 0.0);
                                                                                    cmdM600.Parameters["@r"].Value = fM600.Length > 13 ? ParseDouble(fM600[13]) : 0.0;
                                                                                    cmdM600.Parameters["@a"].Value = item.Arquivo;
                                                                                    cmdM600.ExecuteNonQuery();
                                                                                    break;
                                                                            }
                                                                        }
                                                                    }

                                                                    // The commit happens only after the whole file is
                                                                    // read. An exception while reading leaves the
                                                                    // transaction uncommitted, so it is rolled back when
                                                                    // disposed and the exception propagates.
                                                                    trans.Commit();

                                                                    // Executa cálculos agregados via SQL
                                                                    item = CalcularAgregadosViaSQL(cn, item, cstsCredito);

                                                                    // Leaving through this return disposes every
                                                                    // command, then the transaction and the connection,
                                                                    // in reverse order of creation.
                                                                    return item;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads back the rows stored under item.Arquivo, copies counts and totals onto the same
        /// item instance and returns it. It then sets EstruturaGeral from the first test that
        /// matches: Presumido signals beat consolidation, consolidation beats detailed C100 lines,
        /// and only when none apply is the raw regime label or "Não Identificado" used. For
        /// example, a file with 4 C180 lines, 10 entry C100 lines and no exit C100 lines becomes
        /// "Real/Misto Consolidado".
        /// </summary>
        private static DiagnosticoItem CalcularAgregadosViaSQL(SqliteConnection cn, DiagnosticoItem item, HashSet<string> cstsCredito)
        {
            using (var cmd = cn.CreateCommand())
            {
                // 1. C100 Entradas e Saídas
                cmd.CommandText = @"SELECT 
                                    SUM(CASE WHEN IndOper='0' THEN 1 ELSE 0 END),
                                    SUM(CASE WHEN IndOper='0' THEN VlDoc ELSE 0 END),
                                    SUM(CASE WHEN IndOper='1' THEN 1 ELSE 0 END),
                                    SUM(CASE WHEN IndOper='1' THEN VlDoc ELSE 0 END)
                                FROM C100 WHERE Arquivo = @a";
                // Added only once; every later CommandText on this command reuses it, so each
                // query filters by the same file name.
                cmd.Parameters.AddWithValue("@a", item.Arquivo);
                using (var reader = cmd.ExecuteReader())
                {
                    // An aggregate query without GROUP BY always returns one row, so Read succeeds
                    // even when the file has no C100 lines. SQLite's SUM over no rows is NULL, and
                    // the IsDBNull checks turn that into zero.
                    if (reader.Read())
                    {
                        // Entries are rows with IndOper '0' and exits are rows with '1'. For
                        // example, rows '0' worth 10, '0' worth 20 and '1' worth 5 give 2 entries
                        // totalling 30 and 1 exit totalling 5.
                        item.QtdC100Entradas = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        item.ValorC100Entradas = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                        item.QtdC100Saidas = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        item.ValorC100Saidas = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3);
                    }
                }

                // 2. C170 Itens e Itens com Crédito
                cmd.CommandText = "SELECT COUNT(*) FROM C170 WHERE Arquivo = @a";
                // COUNT(*) always returns a number, so these scalar reads need no NULL check.
                item.QtdC170ItensTotal = Convert.ToInt32(cmd.ExecuteScalar());

                // The CST set is written into the SQL as quoted literals, as in IN
                // ('50','51',...), covering 50 to 56 and 60 to 66. Items whose CST falls outside
                // the set count only toward the total.
                cmd.CommandText = "SELECT COUNT(*) FROM C170 WHERE Arquivo = @a AND CstPis IN (" + string.Join(",", cstsCredito.Select(c => "'" + c + "'")) + ")";
                item.QtdC170ItensCredito = Convert.ToInt32(cmd.ExecuteScalar());

                // 3. C180 Consolidado
                cmd.CommandText = "SELECT COUNT(*) FROM C180 WHERE Arquivo = @a";
                item.QtdC180Consolidadas = Convert.ToInt32(cmd.ExecuteScalar());

                // 4. A100 e D100
                cmd.CommandText = "SELECT SUM(CASE WHEN IndOper='0' THEN 1 ELSE 0 END), SUM(CASE WHEN IndOper='1' THEN 1 ELSE 0 END) FROM A100 WHERE Arquivo = @a";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A100 and D100 are counted by direction only; no values are stored for
                        // them.
                        item.QtdA100Entradas = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        item.QtdA100Saidas = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    }
                }

                cmd.CommandText = "SELECT SUM(CASE WHEN IndOper='0' THEN 1 ELSE 0 END), SUM(CASE WHEN IndOper='1' THEN 1 ELSE 0 END) FROM D100 WHERE Arquivo = @a";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item.QtdD100Entradas = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        item.QtdD100Saidas = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    }
                }

                // 5. Bloco F
                cmd.CommandText = "SELECT COUNT(*) FROM F100 WHERE Arquivo = @a";
                item.QtdF100 = Convert.ToInt32(cmd.ExecuteScalar());

                cmd.CommandText = "SELECT COUNT(*) FROM F120_F130 WHERE Arquivo = @a";
                item.QtdF120_F130_Ativo = Convert.ToInt32(cmd.ExecuteScalar());

                cmd.CommandText = "SELECT COUNT(*) FROM F500_F550 WHERE Arquivo = @a";
                item.QtdF500_F550_Presumido = Convert.ToInt32(cmd.ExecuteScalar());

                // RetPis + RetCofins is added per row; for example, a withholding of 1.0 PIS and
                // 4.6 COFINS contributes 5.6 to ValorF600_Retido.
                cmd.CommandText = "SELECT COUNT(*), SUM(RetPis + RetCofins) FROM F600 WHERE Arquivo = @a";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item.QtdF600_Retencoes = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        item.ValorF600_Retido = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                    }
                }

                // 6. Bloco M (Créditos, Débitos e Contribuições)
                cmd.CommandText = "SELECT SUM(Credito) FROM M100 WHERE Arquivo = @a";
                var m100Cred = cmd.ExecuteScalar();
                // ExecuteScalar gives DBNull when the file has no M100 row, and both that and a
                // null result become 0.0.
                item.TotalCreditoPIS_M100 = m100Cred == DBNull.Value || m100Cred == null ? 0.0 : Convert.ToDouble(m100Cred);

                cmd.CommandText = "SELECT SUM(Credito) FROM M500 WHERE Arquivo = @a";
                var m500Cred = cmd.ExecuteScalar();
                item.TotalCreditoCOFINS_M500 = m500Cred == DBNull.Value || m500Cred == null ? 0.0 : Convert.ToDouble(m500Cred);

                cmd.CommandText = "SELECT SUM(Debito), SUM(Recolher) FROM M200 WHERE Arquivo = @a";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Each stored Debito already holds index 2 plus index 9, so this total
                        // covers both fields over every M200 line of the file.
                        item.TotalDebitoPIS_M200 = reader.IsDBNull(0) ? 0.0 : reader.GetDouble(0);
                        item.TotalRecolherPIS_M200 = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                    }
                }

                cmd.CommandText = "SELECT SUM(Debito), SUM(Recolher) FROM M600 WHERE Arquivo = @a";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item.TotalDebitoCOFINS_M600 = reader.IsDBNull(0) ? 0.0 : reader.GetDouble(0);
                        item.TotalRecolherCOFINS_M600 = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                    }
                }

                // 7. Determina Estrutura Geral
                if (item.QtdF500_F550_Presumido > 0 || item.CriterioPresumido.Contains("F550") || item.CriterioPresumido.Contains("F500"))
                    item.EstruturaGeral = "Presumido Consolidado (F500/F550)";
                else if (item.EscrituracaoMercadorias.Contains("Consolidada") || (item.QtdC180Consolidadas > 0 && item.QtdC100Saidas == 0))
                    item.EstruturaGeral = "Real/Misto Consolidado (C180)";
                else if (item.QtdC100Entradas > 0 || item.QtdC100Saidas > 0 || item.EscrituracaoMercadorias.Contains("Individualizada"))
                    item.EstruturaGeral = "Detalhado (C100/C170)";
                else
                    item.EstruturaGeral = string.IsNullOrEmpty(item.RegimeIncidencia) ? "Não Identificado" : item.RegimeIncidencia;

                return item;
            }
        }

        /// <summary>
        /// Sets ParecerViabilidade and DetalheRecomendacao from figures already on the item, so it
        /// must run after CalcularAgregadosViaSQL. The tests run in a fixed order and the first
        /// match returns, so a file with both F500 lines and detailed C100 lines is reported as not
        /// auditable from SPED alone.
        /// </summary>
        private static void GerarParecer(DiagnosticoItem item)
        {
            // Same Presumido test as EstruturaGeral: any F500/F550 row, or a criterion label
            // naming either record.
            if (item.QtdF500_F550_Presumido > 0 || item.CriterioPresumido.Contains("F550") || item.CriterioPresumido.Contains("F500"))
            {
                item.ParecerViabilidade = "🔴 Inviável só com SPED";
                item.DetalheRecomendacao = "Empresa no Presumido com receitas consolidadas em F500/F550. Obrigatório solicitar XMLs de saída para auditar receitas/produtos.";
                return;
            }

            // Consolidated sales means C010 said so, or C180 rows exist with no exit C100 row. For
            // example, 4 C180 rows and 0 exits land here even with 10 entry C100 rows.
            if (item.EscrituracaoMercadorias.Contains("Consolidada") || (item.QtdC180Consolidadas > 0 && item.QtdC100Saidas == 0))
            {
                item.ParecerViabilidade = "🟡 Parcialmente Auditável";
                item.DetalheRecomendacao = "Saídas consolidadas no C180/C190. Créditos de entradas (C100/C170) são auditáveis no SPED, mas auditoria de vendas exige XMLs ou SPED Fiscal.";
                return;
            }

            // Here A100 document counts also qualify a file as fully auditable, while the C010
            // "Individualizada" label alone does not.
            if (item.QtdC100Entradas > 0 || item.QtdC100Saidas > 0 || item.QtdA100Entradas > 0 || item.QtdA100Saidas > 0)
            {
                item.ParecerViabilidade = "🟢 100% Auditável no SPED";
                item.DetalheRecomendacao = "Arquivo detalhado item a item. Permite auditoria completa de créditos de insumos, classificação de produtos e exclusões tributárias.";
                return;
            }

            // Only the three PIS totals are checked, so a file that reaches this point with all of
            // them at zero is labelled without movement, whatever its COFINS values or Bloco F
            // counts.
            if (item.TotalDebitoPIS_M200 == 0 && item.TotalCreditoPIS_M100 == 0 && item.TotalRecolherPIS_M200 == 0)
            {
                item.ParecerViabilidade = "⚪ Sem Movimentação";
                item.DetalheRecomendacao = "Arquivo sem movimentação relevante de débitos ou créditos no período analisado.";
                return;
            }

            // Fallback for files with PIS movement but no C100, A100 or consolidation signal, such
            // as files holding only D100 or Bloco F records.
            item.ParecerViabilidade = "🟢 Auditável no SPED";
            item.DetalheRecomendacao = "Operações declaradas em Bloco F ou outros blocos especializados.";
        }
    }
}
