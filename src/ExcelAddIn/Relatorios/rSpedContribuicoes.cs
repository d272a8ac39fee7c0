/*
 * Writes one section of a contribution report into an Excel worksheet through late-bound interop:
 * a title row, a styled header row, the item rows from a list, and a TOTAL row. It works from the
 * writer's shared worksheet and the cursor currentRow, which it advances past everything it
 * writes, so successive calls stack sections vertically. Headers come from cabecalhosM, and the
 * colours come from fields of the writer.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        private sealed partial class SecaoApuracaoWriter
        {
            internal void EscreverSecao(string titulo, List<M210_M610> lista)
            {
                worksheet.Cells[currentRow, 1].Value = titulo;
                worksheet.Cells[currentRow, 1].Font.Name = "Segoe UI";
                worksheet.Cells[currentRow, 1].Font.Bold = true;
                worksheet.Cells[currentRow, 1].Font.Size = 11;
                worksheet.Cells[currentRow, 1].Font.Color = corVerdeEscuro;
                worksheet.Rows[currentRow].RowHeight = 24;
                currentRow++;
                for (int i = 0; i < cabecalhosM.Length; i++)
                {
                    worksheet.Cells[currentRow, i + 1].Value = cabecalhosM[i];
                    worksheet.Cells[currentRow, i + 1].Font.Bold = true;
                    worksheet.Cells[currentRow, i + 1].Font.Name = "Segoe UI";
                    worksheet.Cells[currentRow, i + 1].Font.Size = 10;
                    worksheet.Cells[currentRow, i + 1].Font.Color = corBranco;
                    worksheet.Cells[currentRow, i + 1].Interior.Color = corVerdeEscuro;
                    worksheet.Cells[currentRow, i + 1].VerticalAlignment = -4108;
                }
                worksheet.Rows[currentRow].RowHeight = 26;
                currentRow++;
                int linhaInicio = currentRow;
                if (lista.Count > 0)
                {
                    // One two-dimensional array assigned to a range in a single call replaces
                    // per-cell writes across interop. Its eight fixed columns need cabecalhosM to
                    // have at least eight entries.
                    object[,] dados = new object[lista.Count, cabecalhosM.Length];
                    for (int l = 0; l < lista.Count; l++)
                    {
                        M210_M610 item = lista[l];
                        // The leading apostrophe makes Excel store the code as text, so leading
                        // zeros are not dropped.
                        dados[l, 0] = "'" + item.CodContribuicao;
                        dados[l, 1] = item.ReceitaBruta;
                        dados[l, 2] = item.BaseCalculo;
                        dados[l, 3] = item.Aliquota;
                        dados[l, 4] = item.ValorApurado;
                        dados[l, 5] = item.AjusteAcrescimo;
                        dados[l, 6] = item.AjusteReducao;
                        dados[l, 7] = item.ContribuicaoPeriodo;
                    }
                    dynamic celulaInicio = worksheet.Cells[linhaInicio, 1];
                    dynamic celulaFim = worksheet.Cells[linhaInicio + lista.Count - 1, cabecalhosM.Length];
                    worksheet.Range[celulaInicio, celulaFim].Value = dados;
                    for (int linha = linhaInicio; linha < linhaInicio + lista.Count; linha++)
                    {
                        worksheet.Rows[linha].RowHeight = 20;
                        // Shading depends on the absolute sheet row, not the item index, so
                        // whether the first item is shaded depends on where the section starts.
                        if (linha % 2 == 0)
                        {
                            worksheet.Range[worksheet.Cells[linha, 1], worksheet.Cells[linha, cabecalhosM.Length]].Interior.Color = corZebra;
                        }
                    }
                    // Here currentRow still equals linhaInicio, so the sums land on the row just
                    // after the data, which becomes the TOTAL row. For example, with currentRow 5
                    // on entry and three items, the title is on row 5, the header on row 6, data
                    // on rows 7 to 9, and =SUM(E7:E9) on row 10.
                    worksheet.Cells[currentRow + lista.Count, 5].Formula = $"=SUM(E{linhaInicio}:E{linhaInicio + lista.Count - 1})";
                    worksheet.Cells[currentRow + lista.Count, 6].Formula = $"=SUM(F{linhaInicio}:F{linhaInicio + lista.Count - 1})";
                    worksheet.Cells[currentRow + lista.Count, 7].Formula = $"=SUM(G{linhaInicio}:G{linhaInicio + lista.Count - 1})";
                    worksheet.Cells[currentRow + lista.Count, 8].Formula = $"=SUM(H{linhaInicio}:H{linhaInicio + lista.Count - 1})";
                    currentRow += lista.Count;
                }
                else
                {
                    // With no items, one placeholder row gets zeros in columns 2 to 8, except the
                    // rate column 4, and the TOTAL row below it gets no formulas.
                    for (int coluna = 2; coluna <= 8; coluna++)
                    {
                        if (coluna != 4)
                        {
                            worksheet.Cells[currentRow, coluna].Value = 0;
                        }
                    }
                    currentRow++;
                }
                worksheet.Cells[currentRow, 1].Value = "TOTAL";
                worksheet.Rows[currentRow].RowHeight = 24;
                dynamic totalRange = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, cabecalhosM.Length]];
                totalRange.Font.Name = "Segoe UI";
                totalRange.Font.Bold = true;
                totalRange.Font.Color = corVerdeEscuro;
                totalRange.Interior.Color = corTotalBg;
                // -4108 is Excel's xlCenter. Item(9) and Item(8) are the bottom and top edges, and
                // line styles 1 and -4119 are continuous and double.
                totalRange.VerticalAlignment = -4108;
                totalRange.Borders.Item(9).LineStyle = 1;
                totalRange.Borders.Item(9).Color = corBorda;
                totalRange.Borders.Item(8).LineStyle = -4119;
                // Starting at linhaInicio - 1 covers the header through the TOTAL row but leaves
                // the title row's font untouched.
                dynamic tabelaRange = worksheet.Range[worksheet.Cells[linhaInicio - 1, 1], worksheet.Cells[currentRow, cabecalhosM.Length]];
                tabelaRange.Font.Name = "Segoe UI";
                tabelaRange.Font.Size = 9.5;
                tabelaRange.Borders.Color = corBorda;
                // This leaves two blank rows between this TOTAL row and the next section's title.
                currentRow += 3;
            }
        }
    }
}
