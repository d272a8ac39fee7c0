/*
 * Converts ECD SPED text files into editable Excel sheets and writes those sheets back out as SPED
 * text files. Import reads each file as Windows-1252 and checks for LECD in the 0000 line. It then
 * gives every line a numeric ID and a parent ID from a fixed table of register levels, and puts
 * the rows on one "Reg_" sheet per register code. The sheet headers come from an optional layout
 * file. Export reads those sheets back by column position and splits them by ID_SPED. For each
 * file it walks the parent links depth-first, rewrites the x990 block totals and rebuilds block 9.
 * The first four sheet columns, written by GerarAbas and read by ExecutarExportacao, are the only
 * link between the two directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils; // Para a classe Logger

namespace LorleNia.EditorSPED
{
    /// <summary>
    /// Holds only static methods and no shared state, so each import or export call works entirely
    /// from its own arguments and the active Excel workbook.
    /// </summary>
    public class EditorSpedECD
    {
        /// <summary>
        /// The success message appears whenever ImportarParaExcel returns without throwing,
        /// including when some chosen files were skipped as non-ECD; any exception is logged and
        /// shown instead.
        /// </summary>
        internal static void ExecutarImportacao()
        {
            try
            {
                var arquivos = LorleNia.FuncUteis.Dialogos.SelecionarArquivos(
                    "Selecione o arquivo SPED Contribuição",
                    "Arquivos TXT (*.txt)|*.txt"
                );

                // A cancelled dialog or an empty selection ends the command without any message.
                if (arquivos == null || arquivos.Length == 0) return;

                ImportarParaExcel(arquivos);
                MessageBox.Show("SPED importado para edição com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Editor SPED - Importação");
                MessageBox.Show("Ocorreu um erro ao importar o SPED: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Holds one sheet row during export. Campos begins with the REG value itself, so joining
        /// it with pipes yields a complete SPED line.
        /// </summary>
        private class SpedRow
        {
            public string IdSped { get; set; } = "";
            public string IdRegistro { get; set; } = "";
            public string IdPai { get; set; } = "";
            public string Reg { get; set; } = "";
            public string[] Campos { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Reads every "Reg_" sheet of the active workbook into SpedRow objects. It writes one text
        /// file per ID_SPED found on 0000 rows into a user-chosen folder. Any exception aborts the
        /// whole export with a logged error.
        /// </summary>
        internal static void ExecutarExportacao()
        {
            try
            {
                dynamic excel = ExcelDnaUtil.Application;
                if (excel.ActiveWorkbook == null)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum arquivo Excel aberto.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                var wb = excel.ActiveWorkbook;
                string folderPath = LorleNia.FuncUteis.Dialogos.SelecionarPasta("Selecione a pasta para salvar os arquivos exportados");
                if (string.IsNullOrEmpty(folderPath)) return;

                // Vamos ler todas as abas cujo nome começa com "Reg_"
                List<SpedRow> allRows = new List<SpedRow>();
                // Only the first "Reg_" sheet in tab order is checked: if it is not Reg_0000, the
                // export stops before any file is written.
                bool firstSheet = true;
                foreach (dynamic ws in wb.Worksheets)
                {
                    string sheetName = (string)ws.Name;
                    if (!sheetName.StartsWith("Reg_"))
                        continue;

                    if (firstSheet)
                    {
                        if (sheetName != "Reg_0000") 
                        {
                            MessageBox.Show("A primeira aba de registro deve ser 'Reg_0000'. Por favor, garanta que a exportação inicie pelo começo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        firstSheet = false;
                    }

                    // SpecialCells(11) gives the last used cell, whose row and column bound the
                    // block that is read with a single Value call.
                    int rowCount = ws.Cells.SpecialCells(11).Row; // xlCellTypeLastCell
                    int colCount = ws.Cells.SpecialCells(11).Column;

                    if (rowCount < 2)
                        continue; // Precisa ter ao menos uma linha de dados abaixo do cabeçalho

                    dynamic rngData = ws.Range[ws.Cells[1, 1], ws.Cells[rowCount, colCount]];
                    // Value on a multi-cell range returns a 1-based two-dimensional array, so
                    // data[i, j] matches sheet row i and column j.
                    object[,] data = rngData.Value;

                    // Quantidade de colunas com cabeçalho preenchido
                    int lastCol = 0;
                    for (int c = 1; c <= colCount; c++)
                    {
                        dynamic valorCabecalho = ws.Cells[1, c].Value;
                        if (valorCabecalho == null || string.IsNullOrEmpty(valorCabecalho?.ToString()))
                            break;
                        lastCol++;
                    }

                    for (int i = 2; i <= rowCount; i++)
                    {
                        // Rows with a blank ID_SPED cell are skipped, and colCount >= 4 ensures
                        // the four key columns lie inside the read range.
                        if (colCount >= 4 && data[i, 1] != null && !string.IsNullOrWhiteSpace(data[i, 1]?.ToString()))
                        {
                            var row = new SpedRow();
                            row.IdSped = data[i, 1]?.ToString() ?? "";
                            row.IdRegistro = data[i, 2]?.ToString() ?? "";
                            row.IdPai = data[i, 3]?.ToString() ?? "";
                            row.Reg = data[i, 4]?.ToString() ?? "";

                            var rawFields = new List<string>();
                            // Starting at column 4 puts REG into Campos[0]; a row with REG 0001
                            // and one field "0" becomes ["0001","0"] and later the line
                            // "|0001|0|".
                            for (int j = 4; j <= lastCol; j++)
                            {
                                string val = data[i, j]?.ToString() ?? "";
                                rawFields.Add(val);
                            }
                            
                            // Campos vazios no final são mantidos
                            row.Campos = rawFields.ToArray();
                            allRows.Add(row);
                        }
                    }
                }

                if (allRows.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum registro encontrado nas abas do Editor (Reg_).", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Descobrir empresas (pode haver multiplos 0000)
                var idSpeds = allRows.Where(x => x.Reg == "0000" && x.IdSped != "0").Select(x => x.IdSped).Distinct().ToList();
                if (idSpeds.Count == 0) 
                {
                    // Without any usable 0000 row, the first row's ID_SPED is used, and only rows
                    // sharing that value are exported.
                    var fallbackId = allRows.FirstOrDefault()?.IdSped ?? "1";
                    idSpeds = new List<string> { fallbackId };
                }

                int exportCount = 0;

                foreach (var idSped in idSpeds)
                {
                    var requestRows = allRows.Where(x => x.IdSped == idSped).ToList();
                    
                    var linhasTxt = new List<string>();
                    var countBlocks = new Dictionary<string, int>();

                    // Indexar filhos por ID_Pai para reconstruir a árvore de registros rapidamente
                    var filhosLookup = requestRows.Where(x => !string.IsNullOrEmpty(x.IdPai)).ToLookup(x => x.IdPai);

                    // Encontrar nós sem pai (ou com IdPai = 0) para iniciar a travessia
                    var rootRows = requestRows.Where(x => string.IsNullOrEmpty(x.IdPai) || x.IdPai == "0").OrderBy(x => 
                        int.TryParse(x.IdRegistro, out int res) ? res : 0).ToList();

                    foreach (var row in rootRows)
                    {
                        // linhasTxt and countBlocks are shared by all roots of this file, so lines
                        // accumulate in root order and counts cover the whole body.
                        ProcessarNo(row, filhosLookup, linhasTxt, countBlocks);
                    }

                    // Atualizar os registros de Encerramento de Bloco e Geral
                    char[] blocos = { '0', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'M', 'P', '1' };
                    foreach (char bloco in blocos)
                    {
                        string keyRegistro = bloco + "990";
                        // Blocks with no counted registers, or with no X990 line, are left
                        // unchanged.
                        if (countBlocks.Keys.Any(k => k.StartsWith(bloco.ToString())))
                        {
                            int totalBloco = countBlocks.Where(k => k.Key.StartsWith(bloco.ToString())).Sum(k => k.Value);
                            for (int i = 0; i < linhasTxt.Count; i++)
                            {
                                if (linhasTxt[i].StartsWith($"|{keyRegistro}|"))
                                {
                                    linhasTxt[i] = $"|{keyRegistro}|{totalBloco}|";
                                    break;
                                }
                            }
                        }
                    }

                    // The body is written first; block 9 is appended directly to the builder and
                    // never goes through ProcessarNo.
                    StringBuilder fileContentBase = new StringBuilder();
                    foreach (var ln in linhasTxt) fileContentBase.AppendLine(ln);

                    int totalLinhasNoBloco9 = linhasTxt.Count;
                    // countBlocks.Count is taken before the four block 9 keys are added, hence the
                    // +4; five distinct body registers give 9.
                    int totalRegistrosDiferentes = countBlocks.Count + 4; // + 9001, 9900, 9990 e 9999

                    // Adicionar 9001
                    fileContentBase.AppendLine("|9001|0|");
                    totalLinhasNoBloco9++;
                    // These entries make the 9900 listing include 9001, 9900, 9990 and 9999
                    // themselves.
                    countBlocks["9001"] = 1;
                    countBlocks["9900"] = totalRegistrosDiferentes;
                    countBlocks["9990"] = 1;
                    countBlocks["9999"] = 1;

                    // 9900
                    foreach (var k in countBlocks.Keys.OrderBy(k => k))
                    {
                        fileContentBase.AppendLine($"|9900|{k}|{countBlocks[k]}|");
                        totalLinhasNoBloco9++;
                    }

                    // 9990 e 9999
                    fileContentBase.AppendLine($"|9990|{totalRegistrosDiferentes + 3}|");
                    totalLinhasNoBloco9++;
                    totalLinhasNoBloco9++; // Própria linha
                    // 9999 carries every line of the file including itself: 100 body lines with
                    // nine 9900 lines give 100 + 1 + 9 + 1 + 1 = 112.
                    fileContentBase.AppendLine($"|9999|{totalLinhasNoBloco9}|");

                    // Re-escaneando os dados do registro 0000 deste IdSped para gerar o nome correto do arquivo
                    string outNome = "";
                    // The file name is built from the first 0000 row of this ID_SPED, and only
                    // when it has at least eight entries.
                    var reg0000 = requestRows.FirstOrDefault(x => x.Reg == "0000");
                    string outputFile = "";
                    
                    if (reg0000 != null && reg0000.Campos.Length >= 8)
                    {
                        // Because Campos[0] holds REG, Campos[k] corresponds to index k + 1 of the
                        // original line split on pipes, so these read split indexes 3, 4 and 5.
                        string dtIni = reg0000.Campos[2] ?? "";
                        string dtFin = reg0000.Campos[3] ?? "";
                        string nome = reg0000.Campos[4] ?? "";
                        // The null-conditional operators turn a missing I030 or J900 register into
                        // an empty string rather than an exception.
                        string numOrdem = requestRows.FirstOrDefault(x => x.Reg == "I030")?.Campos[2] ?? ""; // NUM_ORD do termo de abertura
                        if (string.IsNullOrEmpty(numOrdem)) numOrdem = requestRows.FirstOrDefault(x => x.Reg == "J900")?.Campos[2] ?? ""; // ou do de encerramento
                        
                        string anoMes = "";
                        if (!string.IsNullOrEmpty(dtIni) && !string.IsNullOrEmpty(dtFin))
                        {
                             anoMes = $"{dtIni}-{dtFin}";
                        }
                        
                        // Characters not allowed in file names or paths, and both slash kinds,
                        // become underscores, then runs of underscores collapse to one: "A/B:C"
                        // becomes "A_B_C".
                        char[] invalidos = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Distinct().ToArray();
                        
                        nome = new string(nome.Select(c => invalidos.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
                        nome = System.Text.RegularExpressions.Regex.Replace(nome, @"_+", "_").Trim();
                        
                        // Trim('_') drops separators left by empty parts; with numOrdem and anoMes
                        // both empty and nome "EMPRESA" the result is "EMPRESA".
                        outNome = $"{numOrdem}_{nome}_{anoMes}".Trim('_');
                        outNome = new string(outNome.Select(c => invalidos.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
                    }

                    if (!string.IsNullOrEmpty(outNome))
                    {
                        // With several ID_SPED values the ID is appended so that the files get
                        // distinct names.
                        if (idSpeds.Count > 1)
                            outputFile = Path.Combine(folderPath, $"{outNome}_{idSped}.txt");
                        else
                            outputFile = Path.Combine(folderPath, $"{outNome}.txt");
                    }
                    else
                    {
                        if (idSpeds.Count > 1)
                            outputFile = Path.Combine(folderPath, $"SPED_Exportado_{idSped}.txt");
                        else
                            outputFile = Path.Combine(folderPath, $"SPED_Exportado.txt");
                    }
                    
                    // On .NET Core and later, Encoding.GetEncoding(1252) needs this code-pages
                    // provider to be registered.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    // An existing file with the same name is overwritten; AppendLine uses
                    // Environment.NewLine for line endings.
                    File.WriteAllText(outputFile, fileContentBase.ToString(), System.Text.Encoding.GetEncoding(1252));
                    exportCount++;
                }

                if (exportCount > 0)
                {
                    MessageBox.Show(exportCount == 1 ? "SPED exportado com sucesso!" : $"{exportCount} arquivos SPED exportados com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro na exportação do Editor SPED.");
                MessageBox.Show("Ocorreu um erro ao exportar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends one row and then, depth-first, all of its descendants to linhasTxt, counting
        /// each written register in countBlocks.
        /// </summary>
        private static void ProcessarNo(SpedRow noAtual, ILookup<string, SpedRow> filhosLookup, List<string> linhasTxt, Dictionary<string, int> countBlocks)
        {
            // Não escreve a linha 9 no corpo do arquivo, pois ela é gerada no final
            if (noAtual.Reg.StartsWith("9")) return;

            // Campos already begins with REG, so this yields "|REG|field|...|".
            string linhaTxt = "|" + string.Join("|", noAtual.Campos) + "|";
            linhasTxt.Add(linhaTxt);

            if (!countBlocks.ContainsKey(noAtual.Reg))
                countBlocks[noAtual.Reg] = 0;
            countBlocks[noAtual.Reg]++;

            // A row without ID_Registro cannot be anyone's parent, so the walk stops there.
            if (string.IsNullOrEmpty(noAtual.IdRegistro)) return;

            // Busca os filhos agrupando por Registro
            var filhosPorReg = filhosLookup[noAtual.IdRegistro].Where(x => x.IdRegistro != noAtual.IdRegistro)
                                                               .GroupBy(x => x.Reg)
                                                               .OrderBy(g => ObterOrdemBloco(g.Key))
                                                               .ThenBy(g => g.Key);

            foreach (var grupoReg in filhosPorReg)
            {
                var filhosOrdenados = grupoReg.OrderBy(x => int.TryParse(x.IdRegistro, out int res) ? res : 0);
                foreach (var filho in filhosOrdenados)
                {
                    ProcessarNo(filho, filhosLookup, linhasTxt, countBlocks);
                }
            }
        }

        /// <summary>
        /// Parses every selected file into rows keyed by register code, then builds the workbook
        /// from them in a single GerarAbas call after all files are read.
        /// </summary>
        private static void ImportarParaExcel(string[] caminhosArquivos)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Dictionary<string, List<string[]>> abas = new Dictionary<string, List<string[]>>();
            int idSpedCounter = 1;
            
            // Holds the ID_SPED values already handed out in this import, compared without regard
            // to case.
            var arquivosUsados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // nextIdRegistro is not reset between files, so IDs stay unique across the whole
            // import.
            int nextIdRegistro = 10; // A primeira linha de dados será 10, depois 20, etc., para facilitar inserções futuras

            foreach (var caminhoArquivo in caminhosArquivos)
            {
                // Only the first line starting with "|0000" is checked; a file with no such line
                // is not tested for LECD and is still imported.
                var primeiraLinha = File.ReadLines(caminhoArquivo, Encoding.GetEncoding(1252)).FirstOrDefault(l => l.StartsWith("|0000"));
                if (primeiraLinha != null)
                {
                    var camposInicio = primeiraLinha.Split('|');
                    // Splitting "|0000|LECD|..." gives "" at index 0 and "0000" at index 1, so
                    // index 2 must be LECD.
                    if (camposInicio.Length <= 2 || camposInicio[2] != "LECD")
                    {
                        MessageBox.Show("O arquivo " + Path.GetFileName(caminhoArquivo) + " não parece ser um SPED ECD. (Pode ser Fiscal, Contribuições ou ECF).", "Arquivo Inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                }

                string spedId = "";
                if (primeiraLinha != null)
                {
                    var campos = primeiraLinha.Split('|');
                    string dtIni = campos.Length > 3 ? campos[3].Trim() : "";
                    string dtFin = campos.Length > 4 ? campos[4].Trim() : "";
                    string nome = campos.Length > 6 ? campos[6].Trim() : "";
                    string numOrdem = campos.Length > 13 ? campos[13].Trim() : "0";
                    
                    if (!string.IsNullOrEmpty(nome) || !string.IsNullOrEmpty(dtIni))
                    {
                        // A name N, dates D1 and D2 and order number 5 give "N_D1_D2_5"; Trim
                        // removes edge underscores when some parts are empty.
                        spedId = $"{nome}_{dtIni}_{dtFin}_{numOrdem}".Trim('_');
                    }
                }
                
                if (string.IsNullOrEmpty(spedId))
                {
                    spedId = idSpedCounter.ToString();
                }

                string originalSpedId = spedId;
                int dupCount = 2;
                // A repeated key gets a numeric suffix: the second file becomes "key_2", the third
                // "key_3".
                while (arquivosUsados.Contains(spedId))
                {
                    spedId = $"{originalSpedId}_{dupCount}";
                    dupCount++;
                }
                arquivosUsados.Add(spedId);
                // The counter advances once per file that passed the LECD check, so a fallback ID
                // is that file's position among those files.
                idSpedCounter++;

                var linhasTxt = File.ReadAllLines(caminhoArquivo, Encoding.GetEncoding(1252));
                
                // Maps each level to the ID_Registro last seen at that level in this file. Entries
                // are overwritten but never removed, so a level keeps its older ID until a new
                // line of that level arrives.
                var hierarquiaNiveis = new Dictionary<int, int>();
                hierarquiaNiveis[0] = 0; // Registro 0000 não tem pai

                foreach (var linha in linhasTxt)
                {
                    // Only pipe-delimited lines are parsed; blank or other lines are ignored.
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("|")) continue;
                    var campos = linha.Split('|');
                    if (campos.Length < 3) continue;

                    var reg = campos[1];

                    // 9001 and 9990 lines still reach the sheets, but ProcessarNo skips every
                    // register starting with 9 on export.
                    if (reg == "9999" || reg == "9900") continue; // Gerados novamente na exportação

                    int nivelAtual = ObterNivelRegistro(reg);
                    int idPai = 0;

                    if (nivelAtual > 0)
                    {
                        // The parent is the latest ID at the nearest lower level: 0000 (ID 10) has
                        // parent 0, 0001 (ID 20) gets parent 10, and 0007 (ID 30) gets parent 20.
                        for (int i = nivelAtual - 1; i >= 0; i--)
                        {
                            if (hierarquiaNiveis.ContainsKey(i))
                            {
                                idPai = hierarquiaNiveis[i];
                                break;
                            }
                        }
                    }

                    hierarquiaNiveis[nivelAtual] = nextIdRegistro;

                    var row = new List<string>
                    {
                        spedId,   // 1. ID_SPED
                        nextIdRegistro.ToString(), // 2. ID_Registro (10, 20, 30, 40...)
                        idPai.ToString() // 3. ID_Pai 
                    };
                    
                    // Starting at index 1 drops the empty entry before the leading pipe, so REG
                    // lands in the fourth sheet column.
                    for (int i = 1; i < campos.Length; i++)
                    {
                        if (i == campos.Length - 1 && string.IsNullOrEmpty(campos[i])) continue; // evita adicionar o vazio final que o SPED insere no split
                        row.Add(campos[i]);
                    }

                    // Rows of the same register from all files share one list and therefore one
                    // sheet.
                    if (!abas.ContainsKey(reg))
                        abas[reg] = new List<string[]>();
                    
                    abas[reg].Add(row.ToArray());
                    nextIdRegistro += 10;
                }
            }

            GerarAbas(abas);
        }

        /// <summary>
        /// Loads the optional layout file that maps each register code to its field names. If the
        /// file is missing or unreadable, the result is empty or partial and only a log entry is
        /// written.
        /// </summary>
        private static Dictionary<string, string[]> ExtrairCamposDoManual()
        {
            var campos = new Dictionary<string, string[]>();
            try
            {
                // O manual é procurado junto ao XLL, em pastas acima dele ou na pasta de execução.
                string baseDirXll = "";
                try
                {
                    baseDirXll = Path.GetDirectoryName(ExcelDnaUtil.XllPath) ?? "";
                }
                catch { }

                string baseDirRun = AppDomain.CurrentDomain.BaseDirectory;
                
                // Caminho absoluto de desenvolvimento
                string devAbsPath = @"D:\Projetos (Programação)\Suplemento_LorleNia\Manual SPED\Layout_SPED_ECD.txt";

                // Candidate paths are tried in order: next to the XLL, two and three folders above
                // it, the run folder's "Manual SPED", then a fixed path; the first existing file
                // wins.
                string pathManual = new[] {
                    !string.IsNullOrEmpty(baseDirXll) ? Path.Combine(baseDirXll, "Manual SPED", "Layout_SPED_ECD.txt") : "",
                    !string.IsNullOrEmpty(baseDirXll) ? Path.Combine(baseDirXll, "..", "..", "Manual SPED", "Layout_SPED_ECD.txt") : "",
                    !string.IsNullOrEmpty(baseDirXll) ? Path.Combine(baseDirXll, "..", "..", "..", "Manual SPED", "Layout_SPED_ECD.txt") : "",
                    Path.Combine(baseDirRun, "Manual SPED", "Layout_SPED_ECD.txt"),
                    devAbsPath
                }.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p)) ?? "";
                
                if (!string.IsNullOrEmpty(pathManual))
                {
                    var linhas = File.ReadAllLines(pathManual, Encoding.UTF8);
                    foreach (var l in linhas)
                    {
                        if (string.IsNullOrWhiteSpace(l)) continue;
                        // Each line is expected as "REG|name|name|..."; lines without a pipe are
                        // ignored, and a repeated code overwrites the earlier entry.
                        var parts = l.Split('|');
                        if (parts.Length > 1)
                        {
                            string reg = parts[0];
                            string[] cmps = new string[parts.Length - 1];
                            Array.Copy(parts, 1, cmps, 0, cmps.Length);
                            campos[reg] = cmps;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao extrair campos do arquivo Layout_SPED_ECD.txt");
            }
            return campos;
        }

        /// <summary>
        /// Creates a new workbook with one sheet per register code. Each sheet gets a formatted
        /// header, its rows written as text in a single range assignment, auto-fitted columns and a
        /// frozen first row.
        /// </summary>
        private static void GerarAbas(Dictionary<string, List<string[]>> abas)
        {
            var camposPorRegistro = ExtrairCamposDoManual();
            
            dynamic excel = ExcelDnaUtil.Application;
            dynamic wb = excel.Workbooks.Add();
            bool firstSheet = true;

            foreach (var regGrupo in abas)
            {
                string reg = regGrupo.Key;
                var rows = regGrupo.Value;
                
                if (rows.Count == 0) continue;

                // Rows shorter than maxCols leave their trailing cells null, which Excel shows as
                // empty.
                int maxCols = rows.Max(r => r.Length); // IdSped, IdRegistro, IdPai, Registro + Campos
                int rowCount = rows.Count;
                
                object[,] dataArray = new object[rowCount, maxCols];

                string[] columnHeaders = new string[maxCols];
                columnHeaders[0] = "ID_SPED";
                columnHeaders[1] = "ID_Registro";
                columnHeaders[2] = "ID_Pai";
                columnHeaders[3] = "REG";
                
                string[]? campos = null;
                if (camposPorRegistro.ContainsKey(reg))
                {
                    campos = camposPorRegistro[reg];
                }

                // Column index c takes layout name campos[c - 3], so campos[0] is never used and c
                // = 4 takes campos[1]. Past the layout's names, c - 1 is used instead: c = 4 gives
                // CAMPO_03 and c = 12 gives CAMPO_11.
                for (int c = 4; c < maxCols; c++)
                {
                    if (campos != null && c - 3 < campos.Length)
                    {
                        columnHeaders[c] = campos[c - 3];
                    }
                    else
                    {
                        columnHeaders[c] = $"CAMPO_{(c - 1):D2}"; // Ex: CAMPO_04 já que 0 é ID_SPED, 1 idReg, 2 IdPai, 3 Reg
                    }
                }

                for (int i = 0; i < rowCount; i++)
                {
                    var fields = rows[i];
                    for (int j = 0; j < maxCols; j++)
                    {
                        if (j < fields.Length)
                            dataArray[i, j] = fields[j];
                    }
                }

                // The first register reuses the new workbook's first sheet; later ones go after
                // the last sheet, so tab order follows the enumeration order of abas.
                dynamic worksheet;
                if (firstSheet)
                {
                    worksheet = wb.Worksheets[1];
                    firstSheet = false;
                }
                else
                {
                    dynamic lastSheet = wb.Worksheets[wb.Worksheets.Count];
                    worksheet = wb.Worksheets.Add(After: lastSheet);
                }

                // Only letters and digits are kept, up to 25 characters, with "Desc" when nothing
                // remains, so "Reg_" plus the name stays short enough for an Excel sheet name.
                string safeName = new string(reg.Where(c => char.IsLetterOrDigit(c)).ToArray()); // Remove qualquer caractere especial
                if (safeName.Length > 25) safeName = safeName.Substring(0, 25); // Espaco para Reg_
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "Desc";

                worksheet.Name = "Reg_" + safeName;

                for (int c = 0; c < maxCols; c++)
                {
                    worksheet.Cells[1, c + 1].Value = columnHeaders[c];
                }

                dynamic header = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[1, maxCols]];
                header.Font.Bold = true;
                header.Font.Name = "Segoe UI";
                header.Font.Size = 10;
                header.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                header.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
                header.VerticalAlignment = -4108; // xlCenter

                worksheet.Rows[1].RowHeight = 26;

                // Setting the text format "@" before assigning values keeps Excel from converting
                // strings such as "0001" into numbers.
                var rngRaw = worksheet.Range[worksheet.Cells[2, 1], worksheet.Cells[rowCount + 1, maxCols]];
                rngRaw.NumberFormat = "@";
                rngRaw.Value = dataArray;

                worksheet.Columns.AutoFit();

                // Freezing panes works on the active window, so the sheet is activated first; any
                // failure here is ignored, so the sheet stays as written.
                try
                {
                    // Congela a linha de cabeçalho
                    worksheet.Activate();
                    dynamic janela = worksheet.Application.ActiveWindow;
                    janela.SplitRow = 1;
                    janela.FreezePanes = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Ranks a register by its first character: 0 first, then C, I, J, K, and 9 near the end;
        /// any other character ranks 99 and is then ordered by code in ProcessarNo.
        /// </summary>
        private static int ObterOrdemBloco(string reg)
        {
            if (string.IsNullOrEmpty(reg)) return 99;
            char bloco = reg[0];
            switch (bloco)
            {
                case '0': return 0;
                case 'C': return 1;
                case 'I': return 2;
                case 'J': return 3;
                case 'K': return 4;
                case '9': return 9;
                default: return 99;
            }
        }

        /// <summary>
        /// Returns the nesting depth used at import to pick each line's parent: I250 gives 4, while
        /// unlisted codes such as J801 fall to 2.
        /// </summary>
        private static int ObterNivelRegistro(string reg)
        {
            if (reg == "0000") return 0;
            // Block openings ending in 001 and closings ending in 990 sit directly under 0000 at
            // level 1.
            if (reg.EndsWith("001") || reg.EndsWith("990") || reg == "9999") return 1;

            var nivel3 = new HashSet<string> {
                "0180", "C050", "C150", "C600", "I012", "I020", "I030", "I050", "I075", "I100", "I150", "I200",
                "I300", "I350", "I500", "I510", "I550", "J100", "J150", "J200", "J210", "J930", "J932", "J935", "K100", "K200", "K300"
            };
            if (nivel3.Contains(reg)) return 3;

            var nivel4 = new HashSet<string> {
                "C051", "C052", "C155", "C650", "I015", "I051", "I052", "I053", "I155", "I250", "I310", "I355", "I555",
                "J215", "K110", "K210", "K310"
            };
            if (nivel4.Contains(reg)) return 4;

            var nivel5 = new HashSet<string> { "I157", "K115", "K315" };
            if (nivel5.Contains(reg)) return 5;

            return 2; // 0007, 0020, 0035, 0150, C040, I010, J005, J800, J801, J900, K030, 9900...
        }
    }
}
