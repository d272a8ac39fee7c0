/*
 * Lists account codes used on the workbook's register sheets but absent from Reg_0500. Codes in
 * Reg_0500 are gathered into a case-insensitive set, then the COD_CTA column of each other "Reg_"
 * sheet is checked against it, recording each missing code once per ID, sheet and code. Results go
 * to a Pendencias_0500 report, or a message says none were found.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        public static void ListarContasAusentes0500()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application; dynamic wb = app.ActiveWorkbook;
                if (wb == null) return;
                HashSet<string> existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                dynamic resumoAba = FindSheet(wb, "Reg_0500");
                if (resumoAba != null)
                {
                    // SpecialCells(11) gives the last used cell, whose row and column bound a
                    // single Value read returned as a 1-based array with headers in row 1.
                    dynamic rU = resumoAba.Cells.SpecialCells(11);
                    int lastR = (int)rU.Row, lastC = (int)resumoAba.Cells.SpecialCells(11).Column; dynamic wsR = resumoAba.Cells;
                    // With Reg_0500 absent or header-only, the set stays empty and every code
                    // found elsewhere is reported.
                    if (lastR >= 2)
                    {
                        object[,] rD = (object[,])resumoAba.Range[wsR[1, 1], wsR[lastR, lastC]].Value;
                        int cCod = AcharColuna(rD, lastC, "COD_CTA", 9);
                        for (int i = 2; i <= lastR; i++) { string cod = rD[i, cCod]?.ToString()?.Trim() ?? ""; if (!string.IsNullOrEmpty(cod)) existentes.Add(cod); }
                    }
                }
                List<object[]> resultados = new List<object[]>(); HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (dynamic ws in wb.Worksheets)
                {
                    string aba = ws.Name;
                    if (!aba.StartsWith("Reg_") || aba == "Reg_0500") continue;
                    dynamic u = ws.Cells.SpecialCells(11);
                    dynamic wsCells = ws.Cells;
                    int lastRow = (int)u.Row, lastCol = (int)ws.Cells.SpecialCells(11).Column;
                    // Sheets without a data row, with under five columns, or without a COD_CTA
                    // column are skipped.
                    if (lastRow < 2 || lastCol < 5) continue;
                    object[,] dados = (object[,])ws.Range[wsCells[1, 1], wsCells[lastRow, lastCol]].Value;
                    int cIdReg = AcharColuna(dados, lastCol, "COD_CTA", -1);
                    if (cIdReg <= 0) continue;
                    for (int i = 2; i <= lastRow; i++)
                    {
                        string cod = dados[i, cIdReg]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(cod) && !existentes.Contains(cod))
                        {
                            string idSped = dados[i, 1]?.ToString()?.Trim() ?? "";
                            // i matches the sheet row, and the key keeps only the first row, so
                            // code 1.01 with ID 7 on rows 5 and 9 of one sheet is reported with
                            // row 5.
                            string key = $"{idSped}|{aba}|{cod}"; if (vistos.Add(key)) resultados.Add(new object[] { idSped, aba, i, cod });
                        }
                    }
                }
                if (resultados.Count == 0) { MessageBox.Show("Nenhuma conta analítica (COD_CTA) ausente no Reg_0500!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                EscreverRelatorio("Pendencias_0500", new[] { "ID_SPED", "Aba Origem", "Linha Exemplo", "COD_CTA Ausente (0500)" }, resultados);
            }
            catch (Exception exError) { LorleNia.Utils.Logger.LogError(exError, "Erro ao listar contas ausentes 0500."); MessageBox.Show("Erro ao verificar contas 0500: " + exError.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
