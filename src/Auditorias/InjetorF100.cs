/*
 * Appends rows of strings to a named worksheet through late-bound Excel calls, creating the sheet
 * with a bold header row if it is absent. It finds the first row past the used range, copies the
 * rows into a 2D array and writes them in one assignment.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public partial class InjetorF100
    {
        private static void EscreverNaAba(string abaName, List<string[]> linhas, dynamic workbook)
        {
            if (linhas.Count == 0) return;

            // 1. Busca a aba pelo nome
            dynamic ws = null;
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if (sheet.Name == abaName)
                {
                    ws = sheet;
                    break;
                }
            }

            // 2. Cria a aba caso não exista
            if (ws == null)
            {
                // Worksheets is 1-based, so indexing by Count gives the last sheet.
                dynamic last = workbook.Worksheets[workbook.Worksheets.Count];
                ws = workbook.Worksheets.Add(After: last);
                ws.Name = abaName;

                ws.Cells[1, 1].Value = "ID_SPED";
                ws.Cells[1, 2].Value = "ID_Registro";
                ws.Cells[1, 3].Value = "ID_Pai";
                ws.Cells[1, 4].Value = "REG";
                EscreverCabecalhoLayout(ws, abaName);
                ws.Range(ws.Cells[1, 1], ws.Cells[1, 30]).Font.Bold = true;
            }

            // 3. Descobre a partir de qual linha continuar a inserção (sem dados = linha 1)
            int ultimaLinhaPreenchida = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
            int linhaInicial = ultimaLinhaPreenchida + 1;
            // An empty sheet's used range is A1, giving 1+1-1=1 and then 2, which keeps row 1 for
            // headers; rows 1 to 5 used gives 6.
            if (linhaInicial < 2) linhaInicial = 2;

            // Width comes from the first row, so every row needs at least this many entries.
            int qtdColunas = linhas[0].Length;

            // 4. Converte a lista para array
            object[,] dadosBruta = new object[linhas.Count, qtdColunas];
            for (int i = 0; i < linhas.Count; i++)
                for (int j = 0; j < qtdColunas; j++)
                    dadosBruta[i, j] = linhas[i][j];

            // 5. Dispara para a célula referenciada
            dynamic cellInicio = ws.Cells[linhaInicial, 1];
            dynamic cellFim    = ws.Cells[linhaInicial + linhas.Count - 1, qtdColunas];
            dynamic rangeAlvo  = ws.Range(cellInicio, cellFim);

            // Text format is set before the values so Excel keeps strings such as leading-zero
            // codes unchanged.
            rangeAlvo.NumberFormat = "@";
            rangeAlvo.Value = dadosBruta;

            ws.Columns.AutoFit();
        }
    }
}
