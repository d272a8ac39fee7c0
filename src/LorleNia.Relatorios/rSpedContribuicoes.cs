/*
 * Renders the adjustment records that follow one M100 line of a pipe-delimited SPED text into an
 * Excel worksheet through late-bound COM calls. The entry method skips the M105 lines after the
 * M100 and parses the contiguous M110 lines into M110_M510 objects. If any exist, it scans forward
 * to the next M510 block and writes a summary of each nonzero M510 value into the description of
 * the first M110 whose code starts with that M510's CST. A local function then lays out a title,
 * header, data rows and a total row, and the caller's row cursor is moved past the block.
 */
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        /// <summary>
        /// One parsed M110 line; DescrAj starts as the line's own description and may be replaced
        /// by an M510 summary.
        /// </summary>
        private class M110_M510
        {
            public string IndAj { get; set; }
            public string CodAj { get; set; }
            public string NumDoc { get; set; }
            public double VlAj { get; set; }
            public string DescrAj { get; set; }
        }

        /// <summary>
        /// linhaAtual is read as the first row to write. On return it holds the row after the
        /// written block plus a three-row gap, and it is unchanged when no M110 line follows the
        /// M100.
        /// </summary>
        private static void ProcessarSecaoM110_M510Schemaless(dynamic worksheet, string[] linhas, int indexM100Rel, ref int linhaAtual)
        {
            // Excel enumeration values, given as plain numbers because the worksheet is reached
            // through dynamic late binding.
            const int xlCenter = -4108;
            const int xlEdgeTop = 8;
            const int xlEdgeBottom = 9;
            const int xlContinuous = 1;
            const int xlDouble = -4119;

            int currentRow = linhaAtual;
            // Nine columns, but only IND_AJ, COD_AJ, NUM_DOC, VL_AJ and DESCR are filled; the four
            // columns between VL_AJ and DESCR stay empty.
            var cabecalhosM110 = new string[] { "IND_AJ", "COD_AJ", "NUM_DOC", "VL_AJ", "A. NCR/DCR Adq.", "A. Cont.", "B. Serv Tom.", "C. Estoque Abert", "DESCR" };

            void EscreverSecao(string titulo, List<M110_M510> lista)
            {
                // An empty list writes nothing and leaves currentRow untouched.
                if (lista.Count == 0) return;

                worksheet.Cells[currentRow, 1].Value = titulo;
                worksheet.Cells[currentRow, 1].Font.Name = "Segoe UI";
                worksheet.Cells[currentRow, 1].Font.Bold = true;
                worksheet.Cells[currentRow, 1].Font.Size = 11;
                worksheet.Cells[currentRow, 1].Font.Color = corVerdeEscuro;
                worksheet.Rows[currentRow].RowHeight = 24;
                currentRow++;

                for (int i = 0; i < cabecalhosM110.Length; i++)
                {
                    worksheet.Cells[currentRow, i + 1].Value = cabecalhosM110[i];
                    worksheet.Cells[currentRow, i + 1].Font.Bold = true;
                    worksheet.Cells[currentRow, i + 1].Font.Name = "Segoe UI";
                    worksheet.Cells[currentRow, i + 1].Font.Size = 10;
                    worksheet.Cells[currentRow, i + 1].Font.Color = corBranco;
                    worksheet.Cells[currentRow, i + 1].Interior.Color = corVerdeEscuro;
                    worksheet.Cells[currentRow, i + 1].VerticalAlignment = xlCenter;
                }
                worksheet.Rows[currentRow].RowHeight = 26;
                currentRow++;

                int startTable = currentRow;
                object[,] matrizDados = new object[lista.Count, cabecalhosM110.Length];
                for (int i = 0; i < lista.Count; i++)
                {
                    var d = lista[i];
                    // The leading apostrophe makes Excel store the codes as text, so they are not
                    // converted into numbers.
                    matrizDados[i, 0] = "'" + d.IndAj;
                    matrizDados[i, 1] = "'" + d.CodAj;
                    matrizDados[i, 2] = "'" + d.NumDoc;
                    matrizDados[i, 3] = d.VlAj;
                    matrizDados[i, 4] = "";
                    matrizDados[i, 5] = "";
                    matrizDados[i, 6] = "";
                    matrizDados[i, 7] = "";
                    matrizDados[i, 8] = d.DescrAj;
                }
                dynamic celInicio = worksheet.Cells[startTable, 1];
                dynamic celFim = worksheet.Cells[startTable + lista.Count - 1, cabecalhosM110.Length];
                // One bulk assignment of the whole array to the range avoids a COM call per cell.
                worksheet.Range[celInicio, celFim].Value = matrizDados;
                for (int i = startTable; i < startTable + lista.Count; i++)
                {
                    worksheet.Rows[i].RowHeight = 20;
                    // Shading depends on the absolute sheet row, so whether the first data row is
                    // shaded depends on where the table starts.
                    if (i % 2 == 0)
                    {
                        worksheet.Range[worksheet.Cells[i, 1], worksheet.Cells[i, cabecalhosM110.Length]].Interior.Color = corZebra;
                    }
                }
                currentRow += lista.Count;

                worksheet.Cells[currentRow, 1].Value = "TOTAL";
                // For example, startTable 5 and three rows give =SUM(D5:D7), written in row 8.
                worksheet.Cells[currentRow, 4].Formula = $"=SUM(D{startTable}:D{startTable + lista.Count - 1})";
                worksheet.Rows[currentRow].RowHeight = 24;

                dynamic rowTotal = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, cabecalhosM110.Length]];
                rowTotal.Font.Name = "Segoe UI";
                rowTotal.Font.Bold = true;
                rowTotal.Font.Color = corVerdeEscuro;
                rowTotal.Interior.Color = corTotalBg;
                rowTotal.VerticalAlignment = xlCenter;
                rowTotal.Borders.Item(xlEdgeBottom).LineStyle = xlContinuous;
                rowTotal.Borders.Item(xlEdgeBottom).Color = corBorda;
                rowTotal.Borders.Item(xlEdgeTop).LineStyle = xlDouble;

                // The range starts at startTable - 1, the header row, and ends at the total row,
                // so the title row keeps its own 11-point font.
                dynamic rngSecao = worksheet.Range[worksheet.Cells[startTable - 1, 1], worksheet.Cells[currentRow, cabecalhosM110.Length]];
                rngSecao.Font.Name = "Segoe UI";
                rngSecao.Font.Size = 9.5;
                rngSecao.Borders.Color = corBorda;
                // This skips the total row plus two blank rows; in the example above the next
                // section starts at row 11.
                currentRow += 3;
            }

            // Splitting on '|' leaves an empty element 0 and the record name at index 1, so the
            // fields start at index 2.
            var m100Split = linhas[indexM100Rel].Split('|');
            string tipoAjuste = m100Split.Length > 2 ? m100Split[2].Trim() : "";
            // Field 2 of M100 chooses the title: 0 for additions, 1 for reductions, and any other
            // value is inserted into a generic title.
            string tipoStr = tipoAjuste == "0" ? "AJUSTES DE ACRÉSCIMO (DÉBITOS) - TIPO 0" :
                           (tipoAjuste == "1" ? "AJUSTES DE REDUÇÃO (CRÉDITOS) - TIPO 1" : "RESUMO DE AJUSTES PO (Tipo PIS " + tipoAjuste + ")");

            List<M110_M510> sectionData = new List<M110_M510>();

            int idxM110 = indexM100Rel + 1;
            while (idxM110 < linhas.Length && linhas[idxM110].Trim().StartsWith("|M105|")) idxM110++;
            while (idxM110 < linhas.Length && linhas[idxM110].Trim().StartsWith("|M110|"))
            {
                var split = linhas[idxM110].Split('|');
                // Before invariant parsing, field 3 has its dots replaced and its comma turned
                // into a decimal point, so 1234,56 becomes 1234.56. A missing or unparseable value
                // becomes 0.
                sectionData.Add(new M110_M510
                {
                    IndAj = split.Length > 2 ? split[2].Trim() : "",
                    CodAj = split.Length > 4 ? split[4].Trim() : "",
                    NumDoc = split.Length > 5 ? split[5].Trim() : "",
                    VlAj = split.Length > 3 && double.TryParse(split[3].Trim().Replace('.', ' ').Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0.0,
                    DescrAj = split.Length > 6 ? split[6].Trim() : ""
                });
                idxM110++;
            }

            if (sectionData.Count > 0)
            {
                // The search runs past any non-M510 lines until it reaches the first M510, then
                // reads only that contiguous M510 run.
                int idxM510 = idxM110;
                while (idxM510 < linhas.Length && !linhas[idxM510].Trim().StartsWith("|M510|")) idxM510++;
                while (idxM510 < linhas.Length && linhas[idxM510].Trim().StartsWith("|M510|"))
                {
                    var split = linhas[idxM510].Split('|');
                    string cst = split.Length > 2 ? split[2].Trim() : "";
                    // Field 12 of the M510 line is parsed the same way as the M110 value.
                    double vlAj = split.Length > 12 && double.TryParse(split[12].Trim().Replace('.', ' ').Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v2) ? v2 : 0.0;

                    if (vlAj != 0)
                    {
                        // CST 51 and 71 get debit and credit labels; other codes are used as they
                        // are.
                        string num = cst == "51" ? "5 - Débito " : (cst == "71" ? "7 - Crédito " : cst + " ");
                        string descrCruzada = $"Somatório de {num}{tipoAjuste} = R$ {vlAj:N2}";

                        // Only the first M110 whose code, with spaces removed, starts with the CST
                        // is updated, and a later M510 with the same CST overwrites an earlier
                        // summary.
                        var match = sectionData.FirstOrDefault(a => a.CodAj.Replace(" ", "").StartsWith(cst));
                        if (match != null) match.DescrAj = descrCruzada;
                    }
                    idxM510++;
                }
            }

            EscreverSecao(tipoStr, sectionData);
            // The new cursor is passed back through the ref parameter for the caller's next
            // section.
            linhaAtual = currentRow;
        }
    }
}
