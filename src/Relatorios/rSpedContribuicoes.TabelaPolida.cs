/*
 * Writes one titled sub-table of M105_M505 records onto the worksheet. The rows are a title, a
 * dark-green header, zebra-striped data rows and a bold total row with SUM formulas. The method
 * shares the worksheet, currentRow, the colour fields and cabecalhosM105 with the rest of the
 * class. It reads currentRow as the first row to write and leaves it three rows past the total
 * row, so consecutive calls stack tables downward.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        void AdicionarTabelaPolida(string titulo, List<M105_M505> lista)
        {
            // An empty list writes nothing and leaves currentRow unchanged, so no title or header
            // appears.
            if (lista.Count == 0) return;

            // 1. Título da Sub-Tabela (Texto Verde Escuro)
            worksheet.Cells[currentRow, 1].Value = titulo;
            worksheet.Cells[currentRow, 1].Font.Name = "Segoe UI";
            worksheet.Cells[currentRow, 1].Font.Bold = true;
            worksheet.Cells[currentRow, 1].Font.Size = 11;
            worksheet.Cells[currentRow, 1].Font.Color = corVerdeEscuro;
            worksheet.Rows[currentRow].RowHeight = 24; // Altura do título
            currentRow++;

            // 2. Cabeçalhos da Tabela (Fundo Verde, Letra Branca)
            for (int i = 0; i < cabecalhosM105.Length; i++)
            {
                worksheet.Cells[currentRow, i + 1].Value = cabecalhosM105[i];
                worksheet.Cells[currentRow, i + 1].Font.Bold = true;
                worksheet.Cells[currentRow, i + 1].Font.Name = "Segoe UI";
                worksheet.Cells[currentRow, i + 1].Font.Size = 10;
                worksheet.Cells[currentRow, i + 1].Font.Color = corBranco;
                worksheet.Cells[currentRow, i + 1].Interior.Color = corVerdeEscuro;
                worksheet.Cells[currentRow, i + 1].VerticalAlignment = -4108; // xlCenter
            }
            worksheet.Rows[currentRow].RowHeight = 26;
            currentRow++;

            // 3. Dados Zebrados (Fundo nevoeiro e branco)
            int inicioDados = currentRow;
            // The fixed indices 0 to 8 below need cabecalhosM105 to have at least nine entries.
            // Any extra columns stay null.
            object[,] dadosLinhas = new object[lista.Count, cabecalhosM105.Length];
            for (int i = 0; i < lista.Count; i++)
            {
                var item = lista[i];
                // The leading apostrophe makes Excel store the code as text, so a code such as 01
                // keeps its leading zero.
                dadosLinhas[i, 0] = "'" + item.NatBcCred;
                dadosLinhas[i, 1] = "'" + item.Cst;
                dadosLinhas[i, 2] = item.VlBcTot;
                dadosLinhas[i, 3] = item.VlBcCump;
                dadosLinhas[i, 4] = item.VlBcNaoCum;
                dadosLinhas[i, 5] = item.VlBc;
                dadosLinhas[i, 6] = item.Aliquota;
                dadosLinhas[i, 7] = item.Imposto;
                dadosLinhas[i, 8] = item.DescCred;
            }

            // Aplica dados
            dynamic rangeDados = worksheet.Range[worksheet.Cells[inicioDados, 1], worksheet.Cells[inicioDados + lista.Count - 1, cabecalhosM105.Length]];
            // All data goes in with one assignment of the 2D array, whose dimensions match the
            // target range exactly.
            rangeDados.Value = dadosLinhas;

            for (int i = inicioDados; i < inicioDados + lista.Count; i++)
            {
                worksheet.Rows[i].RowHeight = 20;
                // Parity uses the absolute sheet row, not the list position. With inicioDados = 5
                // and three items, only row 6 is shaded.
                if (i % 2 == 0)
                {
                    worksheet.Range[worksheet.Cells[i, 1], worksheet.Cells[i, cabecalhosM105.Length]].Interior.Color = corZebra;
                }
            }

            // currentRow now sits on the row right after the data, which becomes the total row.
            currentRow += lista.Count;

            // 4. Linha de Totalização
            worksheet.Cells[currentRow, 1].Value = "TOTAL";
            worksheet.Cells[currentRow, 3].Formula = $"=SUM(C{inicioDados}:C{inicioDados + lista.Count - 1})";
            worksheet.Cells[currentRow, 4].Formula = $"=SUM(D{inicioDados}:D{inicioDados + lista.Count - 1})";
            worksheet.Cells[currentRow, 5].Formula = $"=SUM(E{inicioDados}:E{inicioDados + lista.Count - 1})";
            worksheet.Cells[currentRow, 6].Formula = $"=SUM(F{inicioDados}:F{inicioDados + lista.Count - 1})";
            worksheet.Cells[currentRow, 8].Formula = $"=SUM(H{inicioDados}:H{inicioDados + lista.Count - 1})";

            worksheet.Rows[currentRow].RowHeight = 24;
            dynamic resumo = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[currentRow, cabecalhosM105.Length]];
            resumo.Font.Name = "Segoe UI";
            resumo.Font.Bold = true;
            resumo.Font.Color = corVerdeEscuro;
            resumo.Interior.Color = corTotalBg;
            resumo.VerticalAlignment = -4108;
            resumo.Borders.Item(9).LineStyle = 1; // xlEdgeBottom
            resumo.Borders.Item(9).Color = corBorda;
            // A double top edge separates the total from the data above it.
            resumo.Borders.Item(8).LineStyle = -4119; // xlEdgeTop, xlDouble

            // 5. Formatação geral da tabela (cabeçalho até o total)
            dynamic tabela = worksheet.Range[worksheet.Cells[inicioDados - 1, 1], worksheet.Cells[currentRow, cabecalhosM105.Length]];
            tabela.Font.Name = "Segoe UI";
            tabela.Font.Size = 9.5;
            tabela.Borders.Color = corBorda;

            // Skips the total row plus two blank rows before the next sub-table.
            currentRow += 3; // Espaço para a próxima sub-tabela
        }
    }
}
