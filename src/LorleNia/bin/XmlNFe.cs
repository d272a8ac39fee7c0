using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.ImportadorXML
{
    internal static partial class XmlNFe
    {
        /// <summary>
        /// Writes the rows to the sheet named nomeAba. linhas[0] is always the header row, so
        /// linhas must not be empty. A new sheet gets the header and styling. An existing sheet
        /// gets only the data rows, added below its last used cell.
        /// </summary>
        private static void EscreverNoExcel(string nomeAba, List<object[]> linhas)
        {
            // 1. Acessa a Planilha Ativa
            dynamic excelApp = ExcelDnaUtil.Application;
            dynamic workbook = excelApp.ActiveWorkbook;

            if (workbook == null)
            {
                workbook = excelApp.Workbooks.Add();
            }

            dynamic aba = null;
            // Tenta achar a aba de resultados (Relatório BI)
            foreach (dynamic planilha in workbook.Worksheets)
            {
                if (planilha.Name == nomeAba)
                {
                    aba = planilha;
                    break;
                }
            }

            // Se não achar, cria uma nova aba de resultados
            bool recriarAba = false;
            if (aba == null)
            {
                aba = workbook.Worksheets.Add();
                aba.Name = nomeAba;
                recriarAba = true;
            }

            // 2. Define a linha inicial: após a última célula usada ou 1 se a aba é nova
            int linhaInicial = recriarAba ? 1 : aba.Cells.SpecialCells(11).Row + 1;

            // Prepara os dados para o Excel em memória (Matriz bidimensional C#)
            // Se a aba já existe, a linha de cabeçalho não é escrita novamente.
            
            object[,] dadosMatriz = new object[recriarAba ? linhas.Count : linhas.Count - 1, linhas[0].Length];
            
            // Armazena nomes de cabeçalho que exigem formato numérico
            System.Collections.Generic.HashSet<string> isNumeroHeader = new System.Collections.Generic.HashSet<string>
            {
                "Item. qCom", "Item. vProd", "Item. vFrete", "Item. vSeg", "Item. vDesc", "Item. vOutro",
                "ICMS. vBC", "ICMS. pICMS", "ICMS. vICMS", "ICMS. vBCST", "ICMS. pMVAST", "ICMS. vICMSST", "ICMS. vICMSDeson", "ICMS. vICMSSTRet", "ICMS. vICMSUFDest",
                "IPI. vBC", "IPI. pIPI", "IPI. vIPI", "IPI. qUnid", "IPI. vUnid", "IPI. vIPIDevol",
                "PIS. vBC", "PIS. pPIS", "PIS. vPIS",
                "COFINS. vBC", "COFINS. pCOFINS", "COFINS. vCOFINS",
                "IBS/CBS. vBCCBS", "IBS/CBS. pCBS", "IBS/CBS. vCBS",
                "IBS/CBS. vBCIBS", "IBS/CBS. pIBS", "IBS/CBS. vIBS",
                "IS. vBCIS", "IS. pIS", "IS. vIS",
                "Nota. vNF", "Nota. vBC", "Nota. vICMS", "Nota. vBCST", "Nota. vST", "Nota. vProd_Tot", "Nota. vIPI_Tot", "Nota. vPIS_Tot", "Nota. vCOFINS_Tot"
            };

            // Thousands separator and two decimals. Zero is shown as "-".
            string excelNumFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";

            int rLinha = 0;
            // When the sheet already exists, r starts at 1 to skip the header. rLinha counts
            // matrix rows separately, so the matrix has no empty first row.
            for (int r = recriarAba ? 0 : 1; r < linhas.Count; r++)
            {
                // The matrix width comes from the header. A longer row would index past it, and a
                // shorter row leaves null cells.
                for (int c = 0; c < linhas[r].Length; c++)
                {
                    // O header em si é baseado na 0ª linha extraída da tag para comparar o tipo da coluna!
                    string headerAtual = linhas[0][c]?.ToString() ?? "";
                    
                    // r > 0 keeps the header cell as text, even though its name is in the numeric
                    // set.
                    if (r > 0 && isNumeroHeader.Contains(headerAtual))
                    {
                        // Blank and unparseable values both become 0.0. For example, "1.234,56"
                        // becomes "1234.56", which parses as 1234.56.
                        string val = linhas[r][c]?.ToString();
                        if (string.IsNullOrWhiteSpace(val))
                        {
                            dadosMatriz[rLinha, c] = 0.0; // Zero se vazio
                        }
                        else
                        {
                            // Remove separador de milhar e troca vírgula por ponto (formato BR)
                            if (double.TryParse(val.Replace(".", "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double numParseado))
                            {
                                dadosMatriz[rLinha, c] = numParseado;
                            }
                            else
                            {
                                dadosMatriz[rLinha, c] = 0.0;
                            }
                        }
                    }
                    else
                    {
                        dadosMatriz[rLinha, c] = linhas[r][c];
                    }
                }
                rLinha++;
            }

            dynamic pasteRange = aba.Cells[linhaInicial, 1];
            dynamic pasteRangeFim = aba.Cells[linhaInicial + dadosMatriz.GetLength(0) - 1, dadosMatriz.GetLength(1)];
            dynamic xlRange = aba.Range[pasteRange, pasteRangeFim];
            
            // Define o NumberFormat de cada coluna destino antes de escrever a matriz
            for (int c = 0; c < linhas[0].Length; c++)
            {
                string headerAtual = linhas[0][c]?.ToString() ?? "";
                // The format is set before the values are written. With "@", Excel stores key
                // columns as text and does not convert them to numbers.
                dynamic celunaColuna = aba.Range[aba.Cells[linhaInicial, c + 1], aba.Cells[linhaInicial + dadosMatriz.GetLength(0) - 1, c + 1]];
                
                if (isNumeroHeader.Contains(headerAtual))
                {
                    celunaColuna.NumberFormat = excelNumFormat;
                }
                else
                {
                    celunaColuna.NumberFormat = "@"; // Mantém Chaves, strings como texto
                }
            }

            // The whole matrix is written in one call instead of cell by cell.
            xlRange.Value = dadosMatriz;

            // Apenas aplica estilos nativos se criou a aba
            if (recriarAba)
            {
                // Estiliza Header (Linha da Aba inclusa no array escrito, acessamos a 1ª linha)
                dynamic cabecalhoRange = aba.Range[aba.Cells[1, 1], aba.Cells[1, linhas[0].Length]];
                cabecalhoRange.Font.Bold = true;
                cabecalhoRange.Font.Name = "Segoe UI";
                cabecalhoRange.Font.Size = 10;
                // ToOle gives the OLE color value that Excel's Color property takes.
                cabecalhoRange.Font.Color = ColorTranslator.ToOle(Color.White);
                cabecalhoRange.Interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#0B251F"));
                cabecalhoRange.VerticalAlignment = -4108;
                aba.Rows[1].RowHeight = 26;

                // Auto-ajuste
                aba.Columns.AutoFit();
            }
        }
    }
}
