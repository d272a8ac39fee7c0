/*
 * Converts pipe-delimited SPED ECF text files into an Excel workbook with one worksheet per record
 * code, and rebuilds text files from those sheets. Import reads each file as code page 1252 and
 * gives every line a sequential ID_Registro and an ID_Pai taken from a fixed level table.
 * GerarAbas then writes the rows under four ID columns and headers read from an embedded layout
 * resource. Export reads the "Reg_" sheets of the active workbook back and groups the rows by
 * ID_SPED. For each group it walks the ID_Pai tree depth first, recounts the x990 totals, appends
 * a fresh block 9 and writes one file. Line order in the exported file comes only from ID_Registro
 * and ID_Pai, not from sheet or row order, so rows added by hand need IDs that fit that tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;
using System.Drawing;
using System.Reflection;

namespace LorleNia.EditorSPED
{
    /// <summary>
    /// Stateless entry points for the editor; the only data shared between import and export is the
    /// workbook itself, through its sheet names and its first four columns.
    /// </summary>
    public class EditorSpedECF
    {
        /// <summary>
        /// Cell-type argument for Range.SpecialCells that returns the last used cell, which gives
        /// the row and column bounds of a sheet.
        /// </summary>
        private const int xlCellTypeLastCell = 11;

        /// <summary>
        /// Asks for one or more text files and imports them. A cancelled dialog returns silently.
        /// Any exception is logged and shown instead of being rethrown to Excel.
        /// </summary>
        internal static void ExecutarImportacao()
        {
            try
            {
                string[] caminhos = FuncUteis.Dialogos.SelecionarArquivos("Selecione o arquivo SPED Contribuição", "Arquivos TXT (*.txt)|*.txt");
                if (caminhos == null || caminhos.Length == 0) return;

                ImportarParaExcel(caminhos);
                System.Windows.Forms.MessageBox.Show("SPED importado para edição com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError(ex, "Erro no Editor SPED - Importação");
                System.Windows.Forms.MessageBox.Show($"Ocorreu um erro ao importar o SPED: {ex.Message}", "Erro", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one text file per distinct ID_SPED found in 0000 rows of the "Reg_" sheets. It
        /// first checks that a workbook is open and that a destination folder was chosen.
        /// </summary>
        internal static void ExecutarExportacao()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                if (app.ActiveWorkbook == null)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum arquivo Excel aberto.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string pastaDestino = FuncUteis.Dialogos.SelecionarPasta("Selecione a pasta para salvar os arquivos exportados");
                if (string.IsNullOrEmpty(pastaDestino)) return;

                List<SpedRow> registros = new List<SpedRow>();
                
                bool primeiraAba = true;
                foreach (dynamic sheet in app.ActiveWorkbook.Worksheets)
                {
                    string nomeAba = (string)sheet.Name;
                    // Sheets without the "Reg_" prefix are ignored, so extra sheets such as notes
                    // do not reach the output.
                    if (nomeAba.StartsWith("Reg_"))
                    {
                        // Only the first "Reg_" sheet is checked. If it is not Reg_0000 the whole
                        // export stops before anything is written.
                        if (primeiraAba)
                        {
                            if (nomeAba != "Reg_0000")
                            {
                                System.Windows.Forms.MessageBox.Show("A primeira aba de registro deve ser 'Reg_0000'. Por favor, garanta que a exportação inicie pelo começo.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                            primeiraAba = false;
                        }

                        int lastRow = (int)sheet.Cells.SpecialCells(xlCellTypeLastCell).Row;
                        int lastCol = (int)sheet.Cells.SpecialCells(xlCellTypeLastCell).Column;
                        
                        // Row 1 is the header, so a sheet whose last used row is 1 has no records.
                        if (lastRow >= 2)
                        {
                            dynamic range = sheet.Range[sheet.Cells[1, 1], sheet.Cells[lastRow, lastCol]];
                            object[,] vals = range.Value;

                            // Counts header cells from column 1 up to the first empty one. Data in
                            // columns past that gap is not exported even if it lies inside the
                            // used range.
                            int colunasValidas = 0;
                            for (int c = 1; c <= lastCol; c++)
                            {
                                dynamic cabecalho = sheet.Cells[1, c].Value;
                                if (cabecalho == null || string.IsNullOrEmpty(cabecalho?.ToString())) break;
                                colunasValidas++;
                            }

                            for (int r = 2; r <= lastRow; r++)
                            {
                                // A row is taken only when the sheet has at least the four ID/REG
                                // columns and ID_SPED is not blank. Blank rows left after
                                // deletions are skipped this way.
                                if (lastCol >= 4 && vals[r, 1] != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(vals[r, 1]?.ToString()))
                                    {
                                        SpedRow row = new SpedRow();
                                        row.IdSped = vals[r, 1]?.ToString() ?? "";
                                        row.IdRegistro = vals[r, 2]?.ToString() ?? "";
                                        row.IdPai = vals[r, 3]?.ToString() ?? "";
                                        row.Reg = vals[r, 4]?.ToString() ?? "";

                                        List<string> camposTemp = new List<string>();
                                        // Starts at column 4, so Campos[0] is the REG code and the
                                        // joined fields give "|REG|f1|f2|...|". Empty cells become
                                        // empty fields, which keeps field positions intact.
                                        for (int c = 4; c <= colunasValidas; c++)
                                        {
                                            string val = vals[r, c]?.ToString() ?? "";
                                            camposTemp.Add(val);
                                        }
                                        row.Campos = camposTemp.ToArray();
                                        registros.Add(row);
                                    }
                                }
                            }
                        }
                    }
                }

                if (registros.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum registro encontrado nas abas do Editor (Reg_).", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Each distinct ID_SPED on a 0000 row, other than "0", becomes one output file.
                List<string> listaIdsSped = registros.Where(x => x.Reg == "0000" && x.IdSped != "0").Select(x => x.IdSped).Distinct().ToList();
                if (listaIdsSped.Count == 0)
                {
                    // Without any usable 0000 row, everything is exported under the first row's
                    // ID_SPED.
                    var idsSpedUnicos = registros.FirstOrDefault()?.IdSped ?? "1";
                    listaIdsSped = new List<string> { idsSpedUnicos };
                }

                int arquivosGerados = 0;

                foreach (string idSped in listaIdsSped)
                {
                    List<SpedRow> regsDoSped = registros.Where(x => x.IdSped == idSped).ToList();

                    List<string> linhasTxt = new List<string>();
                    Dictionary<string, int> countBlocks = new Dictionary<string, int>();

                    // Children indexed by ID_Pai. The lookup holds only rows of the current
                    // ID_SPED, so IDs repeated in another file cannot attach here.
                    var filhosLookup = regsDoSped.Where(x => !string.IsNullOrEmpty(x.IdPai)).ToLookup(x => x.IdPai);

                    // Roots are rows with an empty or "0" parent, which after import is normally
                    // only 0000. They are sorted numerically, and a non-numeric ID sorts as 0.
                    var raizes = regsDoSped.Where(x => string.IsNullOrEmpty(x.IdPai) || x.IdPai == "0")
                                           .OrderBy(x => int.TryParse(x.IdRegistro, out int v) ? v : 0).ToList();
                    
                    foreach (var raiz in raizes)
                    {
                        ProcessarNo(raiz, filhosLookup, linhasTxt, countBlocks);
                    }

                    // Same block order as ObterOrdemBloco. For each block with counted records,
                    // the first "|x990|" line is overwritten with the sum of all counts whose REG
                    // starts with that letter. Because the x990 line was counted during the walk,
                    // it includes itself. Example: block C with one C001, three C100 and one C990
                    // gives "|C990|5|".
                    char[] blocosComZero = { '0', 'C', 'E', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'T', 'U', 'V', 'W', 'X', 'Y', '1' };
                    foreach (char b in blocosComZero)
                    {
                        string col = $"{b}990";
                        if (countBlocks.Keys.Any(k => k.StartsWith(b.ToString())))
                        {
                            int cta = countBlocks.Where(k => k.Key.StartsWith(b.ToString())).Sum(k => k.Value);
                            for (int i = 0; i < linhasTxt.Count; i++)
                            {
                                if (linhasTxt[i].StartsWith("|" + col + "|"))
                                {
                                    linhasTxt[i] = $"|{col}|{cta}|";
                                    break;
                                }
                            }
                        }
                    }

                    StringBuilder txtFinal = new StringBuilder();
                    foreach (string l in linhasTxt) txtFinal.AppendLine(l);

                    int totalLinhas = linhasTxt.Count;
                    // Number of distinct REG codes written plus the four block 9 codes added
                    // below, which equals the number of 9900 lines.
                    int totalBlocos = countBlocks.Count + 4;

                    // Block 9 is always regenerated here, since ProcessarNo drops every REG
                    // starting with "9".
                    txtFinal.AppendLine("|9001|0|");
                    totalLinhas++;

                    countBlocks["9001"] = 1;
                    countBlocks["9900"] = totalBlocos; 
                    countBlocks["9990"] = 1;
                    countBlocks["9999"] = 1;

                    // One 9900 line per REG code, sorted by code, with its line count. After the
                    // four additions countBlocks.Count equals totalBlocos, so the 9900 self-count
                    // matches.
                    foreach (string k in countBlocks.Keys.OrderBy(k => k).ToList())
                    {
                        txtFinal.AppendLine($"|9900|{k}|{countBlocks[k]}|");
                        totalLinhas++;
                    }

                    // Block 9 holds 9001, totalBlocos 9900 lines, 9990 and 9999, hence totalBlocos
                    // + 3. Example: 30 distinct codes give totalBlocos 34 and 9990 = 37.
                    txtFinal.AppendLine($"|9990|{totalBlocos + 3}|");
                    totalLinhas++; 
                    // Counts the 9990 line and the 9999 line about to be written. Example: 100
                    // tree lines and totalBlocos 34 give 100 + 1 + 34 + 2 = 137 in 9999.
                    totalLinhas++; 

                    txtFinal.AppendLine($"|9999|{totalLinhas}|");

                    string nomeArquivo = "";
                    var reg0000Obj = registros.FirstOrDefault(x => x.IdSped == idSped && x.Reg == "0000");
                    string sufixo = "";
                
                    if (reg0000Obj != null && reg0000Obj.Campos.Length >= 8)
                    {
                        // Campos[k] holds token k+1 of the original pipe-split line. Indexes 9 and
                        // 10 are the tokens the import uses as dates in ID_SPED, and index 3 is
                        // its first ID_SPED token.
                        string dtIni = reg0000Obj.Campos[9] ?? "";
                        string dtFin = reg0000Obj.Campos[10] ?? "";
                        string numRec = reg0000Obj.Campos[12] ?? "";
                        string competencia = reg0000Obj.Campos[3] ?? ""; // CNPJ, como no ID_SPED da importação
                        if (string.IsNullOrEmpty(competencia) && reg0000Obj.Campos.Length >= 9) competencia = reg0000Obj.Campos[8] ?? "";

                        string datasStrings = "";
                        if (!string.IsNullOrEmpty(dtIni) && !string.IsNullOrEmpty(dtFin))
                        {
                            datasStrings = dtIni + "-" + dtFin;
                        }

                        // Characters invalid in file names or paths, plus both slashes, become
                        // "_". Runs of "_" in numRec are collapsed so the name stays short.
                        char[] invalidos = Path.GetInvalidFileNameChars()
                                               .Concat(Path.GetInvalidPathChars())
                                               .Distinct()
                                               .ToArray();

                        numRec = new string(numRec.Select(c => (invalidos.Contains(c) || c == '/' || c == '\\') ? '_' : c).ToArray());
                        numRec = System.Text.RegularExpressions.Regex.Replace(numRec, @"_+", "_").Trim();

                        // Empty parts are dropped only at the ends by Trim('_'). A missing middle
                        // part leaves a double underscore, e.g. "12345__20230101-20231231".
                        sufixo = $"{competencia}_{numRec}_{datasStrings}".Trim('_');
                        sufixo = new string(sufixo.Select(c => (invalidos.Contains(c) || c == '/' || c == '\\') ? '_' : c).ToArray());
                    }

                    if (!string.IsNullOrEmpty(sufixo))
                    {
                        // With several files the ID_SPED is appended, so files from one export
                        // with the same header data do not overwrite each other.
                        if (listaIdsSped.Count > 1)
                            nomeArquivo = Path.Combine(pastaDestino, sufixo + "_" + idSped + ".txt");
                        else
                            nomeArquivo = Path.Combine(pastaDestino, sufixo + ".txt");
                    }
                    else
                    {
                        if (listaIdsSped.Count > 1)
                            nomeArquivo = Path.Combine(pastaDestino, "SPED_Exportado_" + idSped + ".txt");
                        else
                            nomeArquivo = Path.Combine(pastaDestino, "SPED_Exportado.txt");
                    }
                    
                    // Registration makes code page 1252 available where the runtime does not ship
                    // it; import uses the same encoding, so accented text round-trips.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    File.WriteAllText(nomeArquivo, txtFinal.ToString(), Encoding.GetEncoding(1252));
                    arquivosGerados++;
                }

                // Only a count above zero gets the success message. Early returns above leave the
                // user with their own warning instead.
                if (arquivosGerados > 0)
                {
                    string msgFinal = arquivosGerados == 1 ? "SPED exportado com sucesso!" : $"{arquivosGerados} arquivos SPED exportados com sucesso!";
                    System.Windows.Forms.MessageBox.Show(msgFinal, "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError(ex, "Erro na exportação do Editor SPED.");
                System.Windows.Forms.MessageBox.Show($"Ocorreu um erro ao exportar: {ex.Message}", "Erro", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Depth-first writer: a record's line comes before all of its descendants. Children are
        /// grouped by REG and ordered by block rank, then REG text, then numeric ID_Registro. Under
        /// 0000 this gives 0001 with its subtree, then 0990, then C001, and so on.
        /// </summary>
        private static void ProcessarNo(SpedRow noAtual, ILookup<string, SpedRow> filhosLookup, List<string> linhasTxt, Dictionary<string, int> countBlocks)
        {
            // Drops every block 9 record, including the 9001 and 9990 rows kept by the import.
            // Their children are dropped with them.
            if (noAtual.Reg.StartsWith("9")) return; 

            linhasTxt.Add("|" + string.Join("|", noAtual.Campos) + "|");

            // Counts lines per REG code. This feeds both the x990 totals and the 9900 lines.
            if (!countBlocks.ContainsKey(noAtual.Reg)) countBlocks[noAtual.Reg] = 0;
            countBlocks[noAtual.Reg]++;

            if (!string.IsNullOrEmpty(noAtual.IdRegistro))
            {
                // Excludes a row listed as its own parent, which would otherwise recurse on
                // itself.
                var filhosOrdenados = filhosLookup[noAtual.IdRegistro]
                    .Where(x => x.IdRegistro != noAtual.IdRegistro)
                    .GroupBy(x => x.Reg)
                    .OrderBy(g => ObterOrdemBloco(g.Key))
                    .ThenBy(g => g.Key)
                    .SelectMany(g => g.OrderBy(x => int.TryParse(x.IdRegistro, out int v) ? v : 0));

                foreach (var filho in filhosOrdenados)
                {
                    ProcessarNo(filho, filhosLookup, linhasTxt, countBlocks);
                }
            }
        }
        
        /// <summary>
        /// One sheet row: the three ID columns plus Campos, which starts with the REG code.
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
        /// Builds one list of rows per REG code across all selected files, then hands them to
        /// GerarAbas in a single new workbook.
        /// </summary>
        private static void ImportarParaExcel(string[] caminhosArquivos)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Dictionary<string, List<string[]>> abas = new Dictionary<string, List<string[]>>();
            // Fallback ID_SPED for a file without usable 0000 data: its position among accepted
            // files, starting at 1.
            int blocoCounter = 1;
            HashSet<string> nomesGeradosAbas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Shared by all files and increased by 10 per line, so IDs are unique in the workbook.
            // The gaps let a row inserted by hand take, say, 15 to sort between 10 and 20 on
            // export.
            int globalIdRegistro = 10;
            
            foreach (string arquivoPath in caminhosArquivos)
            {
                // Reads only up to the first 0000 line. A file with no 0000 line is not rejected
                // and is imported with the numeric fallback ID.
                string? linha0000 = File.ReadLines(arquivoPath, Encoding.GetEncoding(1252)).FirstOrDefault(l => l.StartsWith("|0000"));
                if (linha0000 != null)
                {
                    string[] tokens = linha0000.Split('|');
                    // Token 2 of the 0000 line must be "LECF". Otherwise the file is skipped with
                    // a warning and the rest are still imported.
                    if (tokens.Length <= 2 || tokens[2] != "LECF")
                    {
                         System.Windows.Forms.MessageBox.Show($"O arquivo {Path.GetFileName(arquivoPath)} não parece ser um SPED ECF. (Pode ser Fiscal, Contribuições ou ECD).", "Arquivo Inválido", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                         continue;                    
                    }
                }

                string idSped = "";
                if (linha0000 != null)
                {
                    string[] tokens = linha0000.Split('|');
                    string competencia = tokens.Length > 4 ? tokens[4].Trim() : "";
                    string numRec = tokens.Length > 9 ? tokens[9].Trim() : "";
                    string dtIni = tokens.Length > 10 ? tokens[10].Trim() : "";
                    string dtFin = tokens.Length > 11 ? tokens[11].Trim() : "";

                    if (!string.IsNullOrEmpty(competencia) || !string.IsNullOrEmpty(numRec))
                    {
                        // Example: tokens 4, 9, 10 and 11 of "A", "", "X", "Y" give "A__X_Y".
                        // Empty end parts are trimmed.
                        idSped = $"{competencia}_{numRec}_{dtIni}_{dtFin}".Trim('_');
                    }
                }
                
                if (string.IsNullOrEmpty(idSped)) idSped = blocoCounter.ToString();
                
                string idSpedOriginal = idSped;
                int dupSuffix = 2;
                // Comparison ignores case. A second file with the same ID becomes "ID_2", a third
                // "ID_3", which keeps export from merging them.
                while (nomesGeradosAbas.Contains(idSped))
                {
                    idSped = $"{idSpedOriginal}_{dupSuffix}";
                    dupSuffix++;
                }
                nomesGeradosAbas.Add(idSped);
                blocoCounter++;
                
                string[] linhas = File.ReadAllLines(arquivoPath, Encoding.GetEncoding(1252));
                // Maps each level to the last ID seen at that level in this file. A record's
                // parent is the nearest entry below its own level. Example: 0000 (ID 10, level 0),
                // 0001 (ID 20, parent 10), 0010 (ID 30, parent 20).
                Dictionary<int, int> ultimoIdPorNivel = new Dictionary<int, int>();
                ultimoIdPorNivel[0] = 0;

                foreach (string linha in linhas)
                {
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("|")) continue;
                    string[] campos = linha.Split('|');
                    if (campos.Length < 3) continue;

                    string reg = campos[1];
                    
                    // These two are rebuilt on export, so keeping them would only add stale
                    // counts.
                    if (reg == "9999" || reg == "9900") continue;

                    int myLevel = ObterNivelRegistro(reg);
                    int parentId = 0;

                    if (myLevel > 0)
                    {
                        for (int lvl = myLevel - 1; lvl >= 0; lvl--)
                        {
                            if (ultimoIdPorNivel.ContainsKey(lvl))
                            {
                                parentId = ultimoIdPorNivel[lvl];
                                break;
                            }
                        }
                    }

                    // Recorded after the parent search so a record never becomes its own parent.
                    ultimoIdPorNivel[myLevel] = globalIdRegistro;
                    
                    List<string> camposList = new List<string>();
                    camposList.Add(idSped);
                    camposList.Add(globalIdRegistro.ToString());
                    camposList.Add(parentId.ToString());

                    // Index 0 is the empty text before the leading pipe, and the last empty token
                    // comes from the closing pipe. Example: "|0000|LECF|x|" becomes [ID_SPED, ID,
                    // parent, "0000", "LECF", "x"]. Empty fields in between are kept.
                    for (int i = 1; i < campos.Length; i++)
                    {
                        bool isLastEmpty = i == campos.Length - 1 && string.IsNullOrEmpty(campos[i]);
                        if (isLastEmpty) continue;
                        camposList.Add(campos[i]);
                    }

                    if (!abas.ContainsKey(reg)) abas[reg] = new List<string[]>();
                    abas[reg].Add(camposList.ToArray());

                    globalIdRegistro += 10;
                }
            }

            GerarAbas(abas);
        }

        /// <summary>
        /// Creates a new workbook and writes one formatted "Reg_" sheet per REG code with a frozen
        /// header row.
        /// </summary>
        private static void GerarAbas(Dictionary<string, List<string[]>> abas)
        {
            Dictionary<string, string[]> camposManual = ExtrairCamposDoManual();

            dynamic app = ExcelDnaUtil.Application;
            dynamic? destWb = app.Workbooks.Add();

            bool primeiraAba = true;

            foreach (var kvp in abas)
            {
                string reg = kvp.Key;
                List<string[]> linhasRaw = kvp.Value;
                if (linhasRaw.Count == 0) continue;

                // Rows of one code can differ in length. The widest sets the column count, and
                // shorter rows leave trailing cells null.
                int maxColunas = linhasRaw.Max(l => l.Length);
                int qtdLinhas = linhasRaw.Count;

                object[,] arrayDados = new object[qtdLinhas, maxColunas];
                string[] headers = new string[maxColunas];

                // IDs fixos primeiro
                headers[0] = "ID_SPED";
                headers[1] = "ID_Registro";
                headers[2] = "ID_Pai";
                headers[3] = "REG";

                string[]? camposDoReg = null;
                if (camposManual.ContainsKey(reg))
                {
                    camposDoReg = camposManual[reg];
                }

                for (int c = 4; c < maxColunas; c++)
                {
                    // Layout entry index 0 lines up with column index 3 (REG), so column index c
                    // uses entry c - 3.
                    if (camposDoReg != null && (c - 3) < camposDoReg.Length)
                    {
                        headers[c] = camposDoReg[c - 3];
                    }
                    else
                    {
                        // Fallback name when the layout lacks the code or is short: column index 4
                        // becomes CAMPO_03.
                        headers[c] = $"CAMPO_{(c - 1):D2}";
                    }
                }

                for (int l = 0; l < qtdLinhas; l++)
                {
                    string[] linha = linhasRaw[l];
                    for (int c = 0; c < maxColunas; c++)
                    {
                        if (c < linha.Length)
                            arrayDados[l, c] = linha[c];
                    }
                }

                dynamic destWs;
                if (primeiraAba)
                {
                    // A new workbook already contains a sheet, which is reused for the first code.
                    // Later sheets are appended at the end.
                    destWs = destWb.Worksheets[1];
                    primeiraAba = false;
                }
                else
                {
                    destWs = destWb.Worksheets.Add(After: destWb.Worksheets[destWb.Worksheets.Count]);
                }

                // Keeps only letters and digits, up to 25 characters, with "Desc" when nothing is
                // left. The "Reg_" prefix is what export looks for.
                string nomeAbaSafe = new string(reg.Where(c => char.IsLetterOrDigit(c)).ToArray());
                if (nomeAbaSafe.Length > 25) nomeAbaSafe = nomeAbaSafe.Substring(0, 25);
                if (string.IsNullOrWhiteSpace(nomeAbaSafe)) nomeAbaSafe = "Desc";

                destWs.Name = "Reg_" + nomeAbaSafe;

                for (int i = 0; i < headers.Length; i++)
                {
                    destWs.Cells[1, i + 1].Value = headers[i];
                }

                dynamic rangeHeaders = destWs.Range[destWs.Cells[1, 1], destWs.Cells[1, maxColunas]];
                rangeHeaders.Font.Bold = true;
                rangeHeaders.Font.Name = "Segoe UI";
                rangeHeaders.Font.Size = 10;
                rangeHeaders.Font.Color = ColorTranslator.ToOle(Color.White);
                rangeHeaders.Interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#0B251F"));
                rangeHeaders.VerticalAlignment = -4108;
                destWs.Rows[1].RowHeight = 26;

                dynamic rangeDados = destWs.Range[destWs.Cells[2, 1], destWs.Cells[qtdLinhas + 1, maxColunas]];
                // Text format is set before the values are assigned, so codes and numbers with
                // leading zeros stay text. The whole block is written in one assignment.
                rangeDados.NumberFormat = "@";
                rangeDados.Value = arrayDados;

                destWs.Columns.AutoFit();
                
                // Freezing panes acts on the active window, so the sheet is activated first.
                // Failures here are ignored so they cannot stop the import.
                try
                {
                    destWs.Activate();
                    dynamic janela = destWs.Application.ActiveWindow;
                    janela.SplitRow = 1;
                    janela.FreezePanes = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the embedded resource whose name ends with "Layout_SPED_ECF.txt". Each non-blank
        /// line "REG|name1|name2..." maps REG to the names after it, and a repeated REG keeps its
        /// last line. Errors are logged and whatever was read is returned, possibly an empty map.
        /// </summary>
        internal static Dictionary<string, string[]> ExtrairCamposDoManual()
        {
            Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string? resourceName = asm.GetManifestResourceNames()
                                          .FirstOrDefault(r => r != null && r.EndsWith("Layout_SPED_ECF.txt"));

                if (!string.IsNullOrEmpty(resourceName))
                {
                    using (Stream? stream = asm.GetManifestResourceStream(resourceName))
                    using (StreamReader reader = new StreamReader(stream!, Encoding.UTF8))
                    {
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            string[] partes = line.Split('|');
                            if (partes.Length > 1)
                            {
                                string regName = partes[0];
                                string[] props = new string[partes.Length - 1];
                                Array.Copy(partes, 1, props, 0, props.Length);
                                dic[regName] = props;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError(ex, "Erro ao extrair campos do resource Layout_SPED_ECF.txt");
            }
            return dic;
        }

        /// <summary>
        /// Rank of a REG code's block, taken from its first character, for sorting siblings on
        /// export. Block 9, unknown letters and empty codes all rank 99, after every other block.
        /// </summary>
        private static int ObterOrdemBloco(string reg)
        {
            if (string.IsNullOrEmpty(reg)) return 99;
            switch (reg[0])
            {
                case '0': return 0;
                case 'C': return 1;
                case 'E': return 2;
                case 'J': return 3;
                case 'K': return 4;
                case 'L': return 5;
                case 'M': return 6;
                case 'N': return 7;
                case 'P': return 8;
                case 'Q': return 9;
                case 'T': return 10;
                case 'U': return 11;
                case 'V': return 12;
                case 'W': return 13;
                case 'X': return 14;
                case 'Y': return 15;
                case '1': return 16;
                case '9': return 99;
                default: return 99;
            }
        }

        /// <summary>
        /// Nesting level used by the import to pick each record's parent. Checks run in order: 0000
        /// is 0. Codes ending in 001 or 990 and the listed 9xxx codes are 1. The lists give 2 to 5,
        /// and any other code defaults to 2, becoming a child of the latest level-1 record.
        /// </summary>
        private static int ObterNivelRegistro(string reg)
        {
            if (reg == "0000") return 0;
            
            // Covers every block opening and closing record at once, so they hang directly under
            // 0000.
            if (reg.EndsWith("001") || reg.EndsWith("990") || reg == "9999" || reg == "9001" || reg == "9900") return 1;
            
            var nivel2 = new HashSet<string>
            {
                "0010","0020","0030","0930",
                "C040","C050","C100","E010","E020","E030",
                "J050","J100","J800","J930",
                "K030","L030","M010","M030","N030","P030","T030","U030","V030","W030","X030","Y030"
            };
            if (nivel2.Contains(reg)) return 2;
            var nivel3 = new HashSet<string>
            {
                "C051","C053","C155","C355","E015","E155","E355",
                "J051","J053","J200","J210","J215",
                "K155","K355",
                "L100","L200","L210","L300",
                "M300","M350","M410","M500",
                "N500","N600","N610","N615","N620","N630","N650","N660","N670",
                "P100","P130","P150","P200","P300","P400","P500",
                "T150","T170","U100","U150","U180"
            };
            if (nivel3.Contains(reg)) return 3;
            var nivel4 = new HashSet<string>
            {
                "C157","K156","K356",
                "M305","M310","M315","M355","M360","M365","M415","M510"
            };
            if (nivel4.Contains(reg)) return 4;
            var nivel5 = new HashSet<string>
            {
                "M312","M362"
            };
            // Example: M312 is level 5, so its parent is the latest level-4 record, such as M310.
            if (nivel5.Contains(reg)) return 5;
            return 2;
        }
    }
}
