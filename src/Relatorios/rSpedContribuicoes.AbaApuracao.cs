/*
 * Writes one apuração table into an Excel worksheet through late-bound COM calls, starting at a
 * given row and returning the row where the next block may begin. A merged title row comes first,
 * followed by eleven label/value rows written by a local lambda. The lambda shares and advances
 * the method's row counter, so the order of its calls sets the order of rows on the sheet. The
 * data range is then given font and borders as a whole.
 */
using System;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        /// <summary>
        /// Example: with currentRow 5, the title goes in row 5, data in rows 6–16, and 20 is
        /// returned.
        /// </summary>
        public static int GerarAbaApuracao(dynamic worksheet, int currentRow, string titulo, M200_M600 apuracao)
        {
            worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, 8]].Merge();
            worksheet.Cells[currentRow, 1].Value = titulo;
            // Only the top-left cell is formatted, since it holds the merged title.
            dynamic rngTitle = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, 1]];
            rngTitle.Font.Name = "Segoe UI";
            rngTitle.Font.Bold = true;
            rngTitle.Font.Size = 11;
            worksheet.Cells[currentRow, 1].Font.Color = corVerdeEscuro;
            worksheet.Rows[currentRow].RowHeight = 24;
            currentRow++;
            int startDataRow = currentRow;
            // The lambda captures currentRow itself, not a copy, so each call writes at the
            // current row and advances the method's counter.
            Action<string, double, bool> hdl = (descricao, valor, isDestacado) => {
                worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, 7]].Merge();
                worksheet.Cells[currentRow, 1].Value = descricao;
                worksheet.Cells[currentRow, 8].Value = valor;
                worksheet.Rows[currentRow].RowHeight = 20;
                // Shading depends on the absolute sheet row, so which rows are striped changes
                // with the starting row.
                if (currentRow % 2 == 0) {
                    worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, 8]].Interior.Color = corZebra;
                }
                // This fill is applied after the zebra fill, so it wins on the total row.
                if (isDestacado) {
                    worksheet.Cells[currentRow, 1].Font.Bold = true;
                    worksheet.Cells[currentRow, 8].Font.Bold = true;
                    dynamic rngHighlight = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, 8]];
                    rngHighlight.Interior.Color = corFundoSuave;
                    rngHighlight.Borders.Color = corVerdeAgil;
                }
                currentRow++;
            };
            hdl("(+) Total Não Cumulativo", apuracao.TotalNaoCumulativo, false);
            hdl("(-) Crédito Descontado (Período)", apuracao.CreditoDescontado, false);
            hdl("(-) Crédito Descontado (Períodos Anteriores)", apuracao.CreditoDescAnt, false);
            hdl("(-) Valor Retido na Fonte (Não Cumulativo)", apuracao.RetidoFonteNC, false);
            hdl("(-) Outras Deduções (Não Cumulativo)", apuracao.OutrasDeducoesNC, false);
            hdl("(=) Contrib. Não Cumulativa a Recolher", apuracao.NaoCumulativoRecolher, false);
            hdl("(+) Total Cumulativo", apuracao.TotalCumulativo, false);
            hdl("(-) Valor Retido na Fonte (Cumulativo)", apuracao.RetidoFonteCum, false);
            hdl("(-) Outras Deduções (Cumulativo)", apuracao.OutrasDeducoesCum, false);
            hdl("(=) Contrib. Cumulativa a Recolher", apuracao.CumulativoRecolher, false);
            hdl("(=) TOTAL A RECOLHER", apuracao.TotalRecolher, true);
            // currentRow - 1 is the last written row, because the lambda leaves the counter one
            // row past it.
            dynamic rngDados = worksheet.Range[worksheet.Cells[startDataRow, 1], worksheet.Cells[currentRow - 1, 8]];
            rngDados.Font.Name = "Segoe UI";
            rngDados.Font.Size = 9.5;
            // A LineStyle of 1 is a continuous line in Excel.
            rngDados.Borders.LineStyle = 1;
            rngDados.Borders.Color = corBorda;
            // This leaves a gap of blank rows before the next block.
            currentRow += 3;
            return currentRow;
        }
    }
}
