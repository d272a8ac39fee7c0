/*
 * Lets the user pick a filled-in spreadsheet file and passes it, with the active Excel workbook,
 * to the injection routine. Helpers find the highest record ID across sheets named "Reg_…" and
 * append rows of text to a named sheet, creating that sheet with a header row when it is absent.
 */
using System;
using ExcelDna.Integration;
using System.Collections.Generic;
using System.Linq;

using LorleNia.FuncUteis;

namespace LorleNia.Auditorias 
{
    public partial class InjetorContribuicoes
    {
        public static void ExecutarInjecao()
        {
            dynamic wb = ExcelDnaUtil.Application.ActiveWorkbook;
            if (wb == null) return;
            string[] arquivos = Dialogos.SelecionarArquivos("Selecione a Planilha Padrão preenchida (C100 / A100 / D100 / F100)", "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls");
            if (arquivos == null || arquivos.Length == 0) return;
            // Only the first selected file is used.
            ExecutarInjecaoDeArquivo(wb, arquivos[0], false);
        }

        /// <summary>Maior ID_Registro (coluna 2) de todas as abas Reg_ do SPED.</summary>
        internal static int ObterMaxIdRegistro(dynamic workbook)
        {
            int max = 0;
            foreach (dynamic ws in workbook.Worksheets)
            {
                if (!((string)ws.Name).StartsWith("Reg_")) continue;
                object[,] dados = ObterDadosAba(workbook, (string)ws.Name);
                if (dados == null) continue;
                // Row 1 holds headers, so reading starts at row 2; the inclusive bound fits a
                // 1-based array.
                for (int r = 2; r <= dados.GetLength(0); r++)
                    if (int.TryParse(dados[r, 2]?.ToString(), out int id) && id > max) max = id;
            }
            // Stays 0 when no "Reg_" sheet has a numeric ID in column 2.
            return max;
        }

        private static void EscreverNaAba(string abaName, List<string[]> linhas, object workbook)
        {
            // Returning on an empty list also keeps the later read of linhas[0] from failing.
            if (linhas.Count == 0) return;
            
            dynamic? wsFound = null;
            foreach(dynamic s in ((dynamic)workbook).Worksheets) { if(s.Name == abaName) { wsFound = s; break; } }
            if(wsFound == null)
            {
                wsFound = ((dynamic)workbook).Worksheets.Add(After: ((dynamic)workbook).Worksheets[((dynamic)workbook).Worksheets.Count]); wsFound.Name = abaName;

                wsFound.Cells[1, 1].Value = "ID_SPED"; wsFound.Cells[1, 2].Value = "ID_Registro"; wsFound.Cells[1, 3].Value = "ID_Pai"; wsFound.Cells[1, 4].Value = "REG";
                EscreverCabecalhoLayout(wsFound, abaName);
                wsFound.Range[wsFound.Cells[1, 1], wsFound.Cells[1, 30]].Font.Bold = true;
            }

            // If the used range covers rows 1 to 5, this gives 5 + 1 - 1 = 5, so new rows start at
            // row 6.
            int ultimaLinha = (int)(wsFound.UsedRange.Rows.Count + wsFound.UsedRange.Row - 1);
            if (ultimaLinha < 1) ultimaLinha = 1;

            // Every row must have at least as many entries as the first row, or the copy below
            // throws.
            int totalCols = linhas[0].Length;
            object[,] matriz = new object[linhas.Count, totalCols];
            for(int r=0; r<linhas.Count; r++) for(int c=0; c<totalCols; c++) matriz[r, c] = linhas[r][c];

            dynamic destino = wsFound.Range[wsFound.Cells[ultimaLinha + 1, 1], wsFound.Cells[ultimaLinha + linhas.Count, totalCols]];
            // Setting text format before writing keeps values such as leading zeros as typed.
            destino.NumberFormat = "@";
            destino.Value = matriz;
            wsFound.Columns.AutoFit();
        }
    }
}
