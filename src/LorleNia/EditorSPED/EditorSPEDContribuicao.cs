using System;
using System.Collections.Generic;
using System.Data;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
        internal static void ExecutarExportacao(bool isFiscal = false)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    MessageBox.Show("Nenhum arquivo Excel aberto.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                OpcoesExportacaoSped opcoes = FormOpcoesSped.MostrarOpcoesExportacao(isFiscal ? "Opções de Exportação - SPED Fiscal" : "Opções de Exportação - SPED Contribuições", isFiscal);
                if (opcoes == null)
                {
                    return;
                }

                string pasta = LorleNia.FuncUteis.Dialogos.SelecionarPasta("Selecione a pasta para salvar os arquivos exportados");
                if (string.IsNullOrEmpty(pasta))
                {
                    return;
                }

                var registros = new List<SpedRow>();
                bool primeiraAba = true;

                // Percorre as abas
                foreach (dynamic ws in workbook.Worksheets)
                {
                    string nomeAba = ws.Name;
                    if (nomeAba.StartsWith("Reg_"))
                    {
                        // Only the first sheet with the Reg_ prefix, in workbook order, must be
                        // Reg_0000. Sheets without the prefix are ignored.
                        if (primeiraAba)
                        {
                            if (nomeAba != "Reg_0000")
                            {
                                MessageBox.Show("A primeira aba de registro deve ser 'Reg_0000'. Por favor, garanta que a exportação inicie pelo começo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                            primeiraAba = false;
                        }
                        // SpecialCells(11) gives the last cell Excel considers used, which can lie
                        // past the real data.
                        int maxLin = ws.Cells.SpecialCells(11).Row;
                        int maxCol = ws.Cells.SpecialCells(11).Column;
                        if (maxLin >= 2)
                        {
                            // maxLin is at least 2, so Value returns a 1-based object[,] rather
                            // than a single scalar.
                            object valObj = ws.Range[ws.Cells[1, 1], ws.Cells[maxLin, maxCol]].Value;
                            object[,] vals = (object[,])valObj;

                            int nRows = maxLin;
                            int nCols = maxCol;
                            int colsNecessarias = 0;

                            // Only the run of non-empty headers starting at column 1 counts as
                            // fields.
                            for (int col = 1; col <= nCols; col++)
                            {
                                var cabecalho = ws.Cells[1, col].Value;
                                if (cabecalho == null || string.IsNullOrEmpty(cabecalho?.ToString()))
                                {
                                    break;
                                }
                                colsNecessarias++;
                            }

                            for (int lin = 2; lin <= nRows; lin++)
                            {
                                // A sheet with fewer than 4 columns cannot supply REG, so all its
                                // rows are skipped. Rows with an empty column 1 are skipped too.
                                if (nCols < 4 || vals[lin, 1] == null || string.IsNullOrWhiteSpace(vals[lin, 1]?.ToString()))
                                {
                                    continue;
                                }

                                var regRow = new SpedRow();
                                regRow.IdSped = vals[lin, 1]?.ToString() ?? "";
                                regRow.IdRegistro = vals[lin, 2]?.ToString() ?? "";
                                regRow.IdPai = vals[lin, 3]?.ToString() ?? "";
                                regRow.Reg = vals[lin, 4]?.ToString() ?? "";

                                var campos = new List<string>();
                                // Column 4 (REG) is included, so campos[0] is the register code
                                // and campos[1] is the first field after it. Fields stop at the
                                // first blank header.
                                for (int col = 4; col <= colsNecessarias; col++)
                                {
                                    string cellVal = vals[lin, col]?.ToString() ?? "";
                                    campos.Add(cellVal);
                                }

                                if (!isFiscal && (regRow.Reg == "1100" || regRow.Reg == "1500"))
                                {
                                    if (campos.Count >= 3)
                                    {
                                        // In 1100/1500, a 5-character value in campos[1] is
                                        // left-padded, e.g. "12345" becomes "012345". A
                                        // 1-character value in campos[2] becomes two characters,
                                        // e.g. "3" becomes "03".
                                        string campo4Val = (campos[1] ?? "").Trim();
                                        if (campo4Val.Length == 5)
                                        {
                                            campos[1] = "0" + campo4Val;
                                        }
                                        
                                        string campo5Val = (campos[2] ?? "").Trim();
                                        if (campo5Val.Length == 1)
                                        {
                                            campos[2] = "0" + campo5Val;
                                        }
                                    }
                                }

                                regRow.Campos = campos.ToArray();
                                registros.Add(regRow);
                            }
                        }
                    }
                }

                if (registros.Count == 0)
                {
                    MessageBox.Show("Nenhum registro encontrado nas abas do Editor (Reg_).", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Correção automática de C170 antes de exportar
                if (!EditorSpedContribuicao.ValidarEAjustarSequencialC170(registros, workbook))
                {
                    return; // O usuário decidiu cancelar
                }

                // Agrupar por ID SPED
                var idSpeds = registros
                    .Where(x => x.Reg == "0000" && x.IdSped != "0")
                    .Select(x => x.IdSped)
                    .Distinct()
                    .ToList();

                // Fallback: Se não encontrou 0000, tenta usar "1" ou o primeiro ID disponível
                if (idSpeds.Count == 0)
                {
                    // registros is non-empty here, so the fallback exports only the first row's
                    // IdSped.
                    string firstId = registros.FirstOrDefault()?.IdSped ?? "1";
                    idSpeds = new List<string> { firstId };
                }

                int arquivosExportados = 0;

                foreach (string idSped in idSpeds)
                {
                    var subRegistros = registros.Where(x => x.IdSped == idSped).ToList();

                    var linhas = new List<string>();
                    var contagem = new Dictionary<string, int>();

                    var lookupPai = subRegistros.Where(x => !string.IsNullOrEmpty(x.IdPai)).ToLookup(x => x.IdPai);

                    // Top-level rows have an empty or "0" parent and are emitted in numeric
                    // IdRegistro order. A non-numeric id sorts as 0.
                    foreach (var raiz in subRegistros.Where(x => string.IsNullOrEmpty(x.IdPai) || x.IdPai == "0").OrderBy(x => { int val; return int.TryParse(x.IdRegistro, out val) ? val : 0; }))
                    {
                        ProcessarNo(raiz, lookupPai, linhas, contagem, opcoes);
                    }

                    // Ajuste dos registros de encerramento de bloco (X990)
                    char[] blocos = { '0', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'K', 'M', 'P', '1' };
                    foreach (char b in blocos)
                    {
                        string reg9900 = b.ToString() + "990";
                        // Only blocks that had counted registers get their X990 rewritten. Its
                        // value is the sum of the counts of every key starting with the block
                        // character. Only the first matching line is replaced.
                        if (contagem.Keys.Any(k => k.StartsWith(b.ToString())))
                        {
                            int totalRegsDoBloco = contagem.Where(k => k.Key.StartsWith(b.ToString())).Sum(k => k.Value);
                            // Encontra a linha correspondente e sobrescreve
                            for (int i = 0; i < linhas.Count; i++)
                            {
                                if (linhas[i].StartsWith("|" + reg9900 + "|"))
                                {
                                    linhas[i] = $"|{reg9900}|{totalRegsDoBloco}|";
                                    break;
                                }
                            }
                        }
                    }

                    // Totais do 9 (9001 ao 9999)
                    StringBuilder sb9 = new StringBuilder();
                    foreach (var l in linhas) sb9.AppendLine(l);
                    int totalLinhas = linhas.Count;

                    // The count is taken before the 9xxx keys are added, so the 4 covers 9001,
                    // 9900, 9990 and 9999 themselves. For example, 10 distinct registers give 14
                    // |9900| lines.
                    int totalReg9Lines = contagem.Count + 4; // 9900(s) + 9001 + 9990 + 9999
                    sb9.AppendLine("|9001|0|");
                    totalLinhas++; // 9001
                    contagem["9001"] = 1;

                    contagem["9900"] = totalReg9Lines;
                    contagem["9990"] = 1;
                    contagem["9999"] = 1;

                    foreach (string r in contagem.Keys.OrderBy(k => k))
                    {
                        sb9.AppendLine($"|9900|{r}|{contagem[r]}|");
                        totalLinhas++;
                    }

                    // Block 9 holds the 9900 lines plus 9001, 9990 and 9999. With 14 |9900| lines
                    // this writes 17.
                    sb9.AppendLine($"|9990|{totalReg9Lines + 3}|"); // +3 = 9001, 9990 e 9999
                    totalLinhas++; // 9990
                    totalLinhas++; // 9999
                    // totalLinhas has already counted this 9999 line, so the value is the total
                    // line count of the file.
                    sb9.AppendLine($"|9999|{totalLinhas}|");

                    string nomeArquivo = "";
                    var wb0000 = subRegistros.FirstOrDefault(x => x.Reg == "0000");
                    string codigo = "";

                    if (wb0000 != null && wb0000.Campos.Length >= 8)
                    {
                        // The Fiscal layout sits one position earlier than Contribuições. Index
                        // 4+d reads campos[5] for Contribuições and campos[3] for Fiscal.
                        int d = isFiscal ? -1 : 1; // DT_INI, DT_FIN, NOME, CNPJ (ou CPF, no Fiscal)
                        string campo4 = wb0000.Campos[4 + d] ?? "";
                        string campo5 = wb0000.Campos[5 + d] ?? "";
                        string campo6 = wb0000.Campos[6 + d] ?? "";
                        string campo7 = wb0000.Campos[7 + d] ?? "";
                        // When the fourth field is empty, the next field is used as the leading
                        // part of the file name.
                        if (string.IsNullOrEmpty(campo7) && wb0000.Campos.Length >= 9)
                        {
                            campo7 = wb0000.Campos[8 + d] ?? "";
                        }
                        
                        string periodo = "";
                        if (!string.IsNullOrEmpty(campo4) && !string.IsNullOrEmpty(campo5))
                        {
                            periodo = campo4 + "-" + campo5;
                        }
                        
                        char[] invalidos = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Distinct().ToArray();
                        campo6 = new string(campo6.Select(c => invalidos.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
                        campo6 = System.Text.RegularExpressions.Regex.Replace(campo6, "_+", "_").Trim();
                        
                        // Trim('_') removes separators left over from empty parts. For example, an
                        // empty first part gives "NAME_period".
                        codigo = $"{campo7}_{campo6}_{periodo}".Trim('_');
                        codigo = new string(codigo.Select(c => invalidos.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
                    }

                    if (!string.IsNullOrEmpty(codigo))
                    {
                        // With several files, the IdSped suffix keeps names distinct so one file
                        // does not overwrite another.
                        if (idSpeds.Count > 1)
                        {
                            nomeArquivo = Path.Combine(pasta, codigo + "_" + idSped + ".txt");
                        }
                        else
                        {
                            nomeArquivo = Path.Combine(pasta, codigo + ".txt");
                        }
                    }
                    else
                    {
                        string baseName = idSpeds.Count > 1 ? "SPED_Exportado_" + idSped : "SPED_Exportado";
                        nomeArquivo = Path.Combine(pasta, baseName + ".txt");
                    }

                    // On .NET (Core), code page 1252 is only available after this provider is
                    // registered.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    File.WriteAllText(nomeArquivo, sb9.ToString(), Encoding.GetEncoding(1252));
                    arquivosExportados++;
                }

                if (arquivosExportados > 0)
                {
                    MessageBox.Show(arquivosExportados == 1 
                        ? "SPED exportado com sucesso!" 
                        : $"{arquivosExportados} arquivos SPED exportados com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            
            }
            catch (Exception ex)
            {
                // Any failure aborts the remaining exports. Files already written stay on disk.
                LorleNia.Utils.Logger.LogError(ex, "Erro na exportação do Editor SPED.");
                MessageBox.Show("Ocorreu um erro ao exportar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
