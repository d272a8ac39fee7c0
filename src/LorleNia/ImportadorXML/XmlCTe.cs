using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML
{
    /// <summary>
    /// Implementa a lógica de importação de dados de arquivos XML de CTe (Conhecimento de Transporte Eletrônico).
    /// </summary>
    internal static class XmlCTe
    {
        /// <summary>
        /// Executa o fluxo padrão de importação de CTe:
        /// 1. Solicita a pasta raiz via FolderBrowserDialog.
        /// 2. Lê todos os XMLs recursivamente.
        /// 3. Extrai os campos principais (chave, número, série, emissão, CFOP, etc).
        /// 4. Escreve ou atualiza a aba "ImpCTe" com uma tabela real de dados.
        /// </summary>
        public static void ExecutarImportacaoCTe()
        {
            // Any error outside the per-file loop is logged and reported to the user as a single
            // message.
            try
            {
                using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
                {
                    folderDialog.Description = "Selecione a pasta raiz contendo os arquivos XML do CTe";
                    folderDialog.ShowNewFolderButton = false;

                    if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }

                    // Searches every subfolder of the chosen folder.
                    string[] arquivosXML = Directory.GetFiles(folderDialog.SelectedPath, "*.xml", SearchOption.AllDirectories);

                    // Element 0 is the header row. EscreverNoExcel uses it to decide each column's
                    // type and skips writing it when appending.
                    List<object[]> dadosExtraidos = new List<object[]>();
                    HashSet<string> chavesExistentes = LerChavesExistentesCTe();
                    int ignorados = 0;

                    // Cabeçalho da tabela
                    dadosExtraidos.Add(new object[] {
                        "Chave CTe", "Número", "Série", "Emissão", 
                        "CFOP", "Nat. Op", "Tipo CTe", "Tipo Serv", 
                        "UF Ini", "UF Fim", "Tomador",
                        "Emit. CNPJ/CPF", "Emit. IE", "Emit. UF", 
                        "Rem. CNPJ/CPF", "Rem. IE", "Rem. UF",
                        "Dest. CNPJ/CPF", "Dest. IE", "Dest. UF",
                        "Exped. CNPJ/CPF", "Exped. IE", "Exped. UF",
                        "Receb. CNPJ/CPF", "Receb. IE", "Receb. UF",
                        "Valor Prestação", "ICMS CST", "ICMS vBC", "ICMS pICMS", "ICMS vICMS",
                        "PIS vPIS", "COFINS vCOFINS", "NFe Vinculadas"
                    });

                    foreach (string caminhoArquivo in arquivosXML)
                    {
                        try
                        {
                            XDocument doc = XDocument.Load(caminhoArquivo);
                            // GetDefaultNamespace yields an empty namespace rather than null, so
                            // ns is null only when the document has no root.
                            XNamespace ns = doc.Root?.GetDefaultNamespace();

                            if (ns == null) continue;

                            // Descendants finds infCte at any depth, whatever element wraps it.
                            // Only the first one is used.
                            XElement infCte = doc.Descendants(ns + "infCte").FirstOrDefault();
                            if (infCte == null) continue;

                            // === CHAVE ===
                            string chaveCte = infCte.Attribute("Id")?.Value?.Replace("CTe", "") ?? "";
                            
                            // A file without an Id attribute yields an empty key. After the first
                            // such file, later ones count as ignored.
                            if (chavesExistentes.Contains(chaveCte))
                            {
                                ignorados++;
                                continue;
                            }
                            // The key is registered before the fields are read. A file that then
                            // fails stays marked and is not retried in this run.
                            chavesExistentes.Add(chaveCte);

                            // === IDE (Identificação) ===
                            XElement ide = infCte.Element(ns + "ide");
                            string numCte = ide?.Element(ns + "nCT")?.Value ?? "";
                            string serieCte = ide?.Element(ns + "serie")?.Value ?? "";
                            string dhEmi = ide?.Element(ns + "dhEmi")?.Value ?? "";
                            // Keeps the first 10 characters, the yyyy-MM-dd part of the ISO
                            // timestamp.
                            string dtEmi = dhEmi.Length >= 10 ? dhEmi.Substring(0, 10) : dhEmi;
                            string cfop = ide?.Element(ns + "CFOP")?.Value ?? "";
                            string natOp = ide?.Element(ns + "natOp")?.Value ?? "";
                            string tpCte = ide?.Element(ns + "tpCTe")?.Value ?? "";
                            string tpServ = ide?.Element(ns + "tpServ")?.Value ?? "";
                            string ufIni = ide?.Element(ns + "UFIni")?.Value ?? "";
                            string ufFim = ide?.Element(ns + "UFFim")?.Value ?? "";

                            // The tomador code from toma3 is tried first, then the one from toma4.
                            string tomador = ide?.Element(ns + "toma3")?.Element(ns + "toma")?.Value ?? 
                                             ide?.Element(ns + "toma4")?.Element(ns + "toma")?.Value ?? "";

                            // === EMIT (Emitente) ===
                            XElement emit = infCte.Element(ns + "emit");
                            // For each party the CNPJ is preferred, with the CPF used when there
                            // is no CNPJ.
                            string emitCnpj = emit?.Element(ns + "CNPJ")?.Value ?? emit?.Element(ns + "CPF")?.Value ?? "";
                            string emitIE = emit?.Element(ns + "IE")?.Value ?? "";
                            string emitUF = emit?.Element(ns + "enderEmit")?.Element(ns + "UF")?.Value ?? "";

                            // === REM (Remetente) ===
                            XElement rem = infCte.Element(ns + "rem");
                            string remCnpj = rem?.Element(ns + "CNPJ")?.Value ?? rem?.Element(ns + "CPF")?.Value ?? "";
                            string remIE = rem?.Element(ns + "IE")?.Value ?? "";
                            string remUF = rem?.Element(ns + "enderReme")?.Element(ns + "UF")?.Value ?? "";

                            // === DEST (Destinatário) ===
                            XElement dest = infCte.Element(ns + "dest");
                            string destCnpj = dest?.Element(ns + "CNPJ")?.Value ?? dest?.Element(ns + "CPF")?.Value ?? "";
                            string destIE = dest?.Element(ns + "IE")?.Value ?? "";
                            string destUF = dest?.Element(ns + "enderDest")?.Element(ns + "UF")?.Value ?? "";

                            // === EXPED (Expedidor) ===
                            XElement exped = infCte.Element(ns + "exped");
                            string expedCnpj = exped?.Element(ns + "CNPJ")?.Value ?? exped?.Element(ns + "CPF")?.Value ?? "";
                            string expedIE = exped?.Element(ns + "IE")?.Value ?? "";
                            string expedUF = exped?.Element(ns + "enderExped")?.Element(ns + "UF")?.Value ?? "";

                            // === RECEB (Recebedor) ===
                            XElement receb = infCte.Element(ns + "receb");
                            string recbCnpj = receb?.Element(ns + "CNPJ")?.Value ?? receb?.Element(ns + "CPF")?.Value ?? "";
                            string recbIE = receb?.Element(ns + "IE")?.Value ?? "";
                            string recbUF = receb?.Element(ns + "enderReceb")?.Element(ns + "UF")?.Value ?? "";

                            // === VALORES PRESTAÇÃO ===
                            string vTPrest = GetNum(infCte.Element(ns + "vPrest")?.Element(ns + "vTPrest"));

                            // === IMPOSTOS (ICMS, PIS, COFINS) ===
                            XElement imp = infCte.Element(ns + "imp");
                            // Takes the first child of ICMS whatever its element name, since the
                            // CST and value fields sit inside that group.
                            var icmsNode = imp?.Element(ns + "ICMS")?.Elements().FirstOrDefault();
                            string icmsCst = icmsNode?.Element(ns + "CST")?.Value ?? "";
                            string icmsVbc = GetNum(icmsNode?.Element(ns + "vBC"));
                            string icmsPicms = GetNum(icmsNode?.Element(ns + "pICMS"));
                            string icmsVicms = GetNum(icmsNode?.Element(ns + "vICMS"));
                            // GetNum returns "0" for missing or blank values, so absent taxes show
                            // as zero rather than empty.
                            string pisVal = GetNum(imp?.Element(ns + "vPIS"));
                            string cofinsVal = GetNum(imp?.Element(ns + "vCOFINS"));

                            // === NF VINCULADAS ===
                            var refNFes = infCte.Element(ns + "infCTeNorm")?.Element(ns + "infDoc")?.Elements(ns + "infNFe")
                                                .Select(n => n.Element(ns + "chave")?.Value).Where(x => !string.IsNullOrEmpty(x));
                            // refNFes is null when infCTeNorm or infDoc is missing. Keys are
                            // joined with ", ".
                            string nfVinculadas = refNFes != null ? string.Join(", ", refNFes) : "";

                            // Mapeamentos legíveis
                            string tpCteLabel = tpCte switch
                            {
                                "0" => "0 - Normal",
                                "1" => "1 - Complemento",
                                "2" => "2 - Anulação",
                                "3" => "3 - Substituto",
                                _ => tpCte
                            };
                            string tpServLabel = LorleNia.Auditorias.CruzamentoSpedXml.FormatarTipoServicoCTe(tpServ);
                            string tomadorLabel = tomador switch
                            {
                                "0" => "0 - Remetente",
                                "1" => "1 - Expedidor",
                                "2" => "2 - Recebedor",
                                "3" => "3 - Destinatário",
                                "4" => "4 - Outros",
                                _ => tomador
                            };

                            // The order must match the header row exactly, because EscreverNoExcel
                            // types each column by the header text at the same index.
                            dadosExtraidos.Add(new object[] {
                                chaveCte, numCte, serieCte, dtEmi,
                                cfop, natOp, tpCteLabel, tpServLabel,
                                ufIni, ufFim, tomadorLabel,
                                emitCnpj, emitIE, emitUF,
                                remCnpj, remIE, remUF,
                                destCnpj, destIE, destUF,
                                expedCnpj, expedIE, expedUF,
                                recbCnpj, recbIE, recbUF,
                                vTPrest, icmsCst, icmsVbc, icmsPicms, icmsVicms,
                                pisVal, cofinsVal, nfVinculadas
                            });
                        }
                        catch (Exception exFile)
                        {
                            // A failing file is logged and skipped while the import continues with
                            // the next file.
                            Logger.LogError(exFile, "Erro ao processar XML do CTe: " + caminhoArquivo);
                        }
                    }

                    // Count above 1 means at least one data row besides the header.
                    if (dadosExtraidos.Count > 1)
                    {
                        EscreverNoExcel("ImpCTe", dadosExtraidos);
                        MessageBox.Show(
                            ignorados > 0
                                ? $"Importação de XML CTe concluída!\nRegistros novos: {dadosExtraidos.Count - 1}\nIgnorados (já existentes): {ignorados}"
                                : "Importação de XML CTe concluída com sucesso!",
                            "Sucesso",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                    }
                    else if (ignorados > 0)
                    {
                        MessageBox.Show($"Todos os {ignorados} registros já existiam na planilha e foram ignorados.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Nenhum dado encontrado nos arquivos XML.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro fatal ao executar importação de CTe.");
                MessageBox.Show("Ocorreu um erro ao importar CTe. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ============================================================
        //  CHAVES EXISTENTES (deduplicação)
        // ============================================================

        /// <summary>
        /// Lê as chaves de acesso (coluna "Chave CTe") da aba ImpCTe se já existir.
        /// </summary>
        private static HashSet<string> LerChavesExistentesCTe()
        {
            // Returns whatever keys were collected, possibly none. On any error the import
            // proceeds with partial or no deduplication.
            HashSet<string> chaves = new HashSet<string>();
            try
            {
                dynamic xlApp = ExcelDnaUtil.Application;
                if (xlApp.ActiveWorkbook == null) return chaves;

                dynamic planilha = null;
                foreach (dynamic aba in xlApp.ActiveWorkbook.Worksheets)
                {
                    if (aba.Name == "ImpCTe") { planilha = aba; break; }
                }
                if (planilha == null) return chaves;

                // The last row is the last non-empty cell in column A, found by moving up from the
                // bottom of the sheet.
                int ultimaLinha = planilha.Cells[planilha.Rows.Count, 1].End(-4162).Row;
                if (ultimaLinha <= 1) return chaves;

                int colunaChave = 0;
                // The last header column is found by moving left from the far end of row 1.
                int ultimaColuna = planilha.Cells[1, planilha.Columns.Count].End(-4159).Column;
                object[,] hdrCTe = planilha.Range[planilha.Cells[1, 1], planilha.Cells[1, ultimaColuna]].Value2 as object[,];
                if (hdrCTe != null)
                {
                    for (int c = 1; c <= hdrCTe.GetLength(1); c++)
                    {
                        // There is no break here, so if several headers read "Chave CTe", the
                        // rightmost one wins.
                        if ((hdrCTe[1, c]?.ToString() ?? "") == "Chave CTe")
                        {
                            colunaChave = c;
                        }
                    }
                }

                if (colunaChave == 0) return chaves;

                dynamic data = planilha.Range[planilha.Cells[2, colunaChave], planilha.Cells[ultimaLinha, colunaChave]].Value2;

                // A single-cell range returns a scalar instead of an array, so one data row is
                // handled separately.
                if (ultimaLinha == 2)
                {
                    // An empty cell adds "". A new file with an empty key would then be treated as
                    // already existing.
                    chaves.Add(data?.ToString() ?? "");
                }
                else if (data is object[,] arr)
                {
                    for (int r = 1; r <= arr.GetLength(0); r++)
                    {
                        chaves.Add(arr[r, 1]?.ToString() ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao ler chaves existentes da aba ImpCTe");
            }
            return chaves;
        }

        // ============================================================
        //  ESCRITA NO EXCEL
        // ============================================================

        /// <summary>
        /// Grava os registros no Excel na aba informada. Se a aba não existe, cria uma.
        /// Anexa os novos registros abaixo da tabela existente.
        /// </summary>
        private static void EscreverNoExcel(string nomeAba, List<object[]> dados)
        {
            dynamic xlApp = ExcelDnaUtil.Application;
            dynamic pasta = xlApp.ActiveWorkbook;
            // When no workbook is open, a new one is created to receive the data.
            if (pasta == null)
            {
                pasta = xlApp.Workbooks.Add();
            }

            // Encontrar ou criar aba
            dynamic planilha = null;
            bool existeAba = false;

            foreach (dynamic aba in pasta.Worksheets)
            {
                if (aba.Name == nomeAba)
                {
                    planilha = aba;
                    existeAba = true;
                    break;
                }
            }

            if (!existeAba)
            {
                planilha = pasta.Worksheets.Add();
                planilha.Name = nomeAba;
            }

            // Anexar abaixo do último registro
            int linhaDestino = 1;
            if (existeAba)
            {
                // Appends after the last non-empty cell in column A.
                linhaDestino = planilha.Cells[planilha.Rows.Count, 1].End(-4162).Row + 1;
            }

            int qtdLinhas = dados.Count;
            // dados must hold at least the header row, whose length sets the column count.
            int qtdColunas = dados[0].Length;
            // A new sheet gets the header plus data. An existing sheet gets only the data rows,
            // but dados[0] is still used to type the columns.
            int inicioIteracao = (linhaDestino == 1) ? 0 : 1;
            int qtdLinhasNovas = (linhaDestino == 1) ? qtdLinhas : qtdLinhas - 1;

            if (qtdLinhasNovas <= 0) return;

            object[,] dadosMatriz = new object[qtdLinhasNovas, qtdColunas];
            object[] headerNovo = dados[0];

            for (int i = inicioIteracao; i < qtdLinhas; i++)
            {
                int linhaMatriz = i - inicioIteracao;
                for (int c = 0; c < qtdColunas; c++)
                {
                    if (i == 0)
                    {
                        dadosMatriz[linhaMatriz, c] = dados[i][c];
                    }
                    else
                    {
                        string val = dados[i][c]?.ToString() ?? "";
                        string headerName = headerNovo[c]?.ToString() ?? "";
                        // Columns are classified by header text, case-sensitively. "ICMS vBC"
                        // contains " v" and "Valor Prestação" starts with "Valor", so both are
                        // numeric. "Emit. UF" matches nothing and is written as text.
                        bool ehNumerico = headerName.Contains(". v") || headerName.Contains(". p") || 
                                         headerName.Contains(". q") || headerName.StartsWith("Valor") || headerName.Contains(" v") || headerName.Contains(" p");
                        bool ehData = headerName.Contains("Emissão") || headerName.Contains("Saída") || headerName.Contains("Entrada");

                        if (ehNumerico && !string.IsNullOrEmpty(val))
                        {
                            // Invariant culture reads the dot decimal used in the XML, so
                            // "1234.56" becomes the number 1234.56. Text that fails to parse is
                            // kept as text.
                            if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double num))
                            {
                                dadosMatriz[linhaMatriz, c] = num;
                            }
                            else
                            {
                                dadosMatriz[linhaMatriz, c] = val;
                            }
                        }
                        else if (ehData && !string.IsNullOrEmpty(val))
                        {
                            // Parsing uses the current culture. The result is written as a
                            // dd/MM/yyyy string.
                            if (DateTime.TryParse(val, out DateTime dt))
                            {
                                dadosMatriz[linhaMatriz, c] = dt.ToString("dd/MM/yyyy");
                            }
                            else
                            {
                                dadosMatriz[linhaMatriz, c] = val;
                            }
                        }
                        else
                        {
                            // All other columns are forced to text, so keys, CNPJs and codes keep
                            // their leading zeros and every digit.
                            dadosMatriz[linhaMatriz, c] = "'" + val;
                        }
                    }
                }
            }

            dynamic rng = planilha.Range[planilha.Cells[linhaDestino, 1], planilha.Cells[linhaDestino + qtdLinhasNovas - 1, qtdColunas]];
            // All rows are written in one bulk assignment.
            rng.Value2 = dadosMatriz;

            // Aplicar formatação apenas no cabeçalho (centralizado na vertical)
            if (linhaDestino == 1)
            {
                // The header is formatted only when it was written, that is, on a new sheet.
                dynamic cabecalho = planilha.Range[planilha.Cells[1, 1], planilha.Cells[1, qtdColunas]];
                cabecalho.Font.Bold = true;
                cabecalho.Font.Name = "Segoe UI";
                cabecalho.Font.Size = 10;
                cabecalho.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                cabecalho.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
                cabecalho.VerticalAlignment = -4108;
                planilha.Rows[1].RowHeight = 26;
            }

            // Autofits every column the written block touches, on every run.
            rng.EntireColumn.AutoFit();
        }

        /// <summary>
        /// Retorna string do valor de um elemento ou "0" se nulo ou vazio.
        /// </summary>
        private static string GetNum(System.Xml.Linq.XElement el) => 
            el == null || string.IsNullOrWhiteSpace(el.Value) ? "0" : el.Value;
    }
}
