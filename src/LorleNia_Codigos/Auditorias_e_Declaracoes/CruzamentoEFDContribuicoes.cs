/*
 * Reads tax rules from the first sheet of a workbook, opened read-only through the given Excel
 * application, into a list of RegraTributaria. Row 1 is skipped as a header, and each later row
 * with a non-empty column 9 becomes one rule, read by fixed column positions.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using ExcelAppDna = ExcelDna.Integration.ExcelDnaUtil;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEFDContribuicoes
    {
        private static List<RegraTributaria> LerRegras(dynamic excelApp, string path)
        {
            var regras = new List<RegraTributaria>();
            dynamic wb = null;
            try
            {
                wb = excelApp.Workbooks.Open(path, ReadOnly: true);
                dynamic sheet = wb.Sheets[1];
                dynamic usedRange = sheet.UsedRange;
                // The used range may not start at row 1, so its offset is added; for example, 10
                // rows starting at row 3 give lastRow 12.
                int lastRow = (int)(usedRange.Rows.Count + usedRange.Row - 1);
                int lastCol = (int)(usedRange.Columns.Count + usedRange.Column - 1);

                // Requiring two rows also ensures the Value read below covers several cells and so
                // returns an array.
                if (lastRow < 2) return regras; // Sem dados

                // Reading from A1 gives a 1-based array, so data[r, c] matches sheet row r and
                // column c.
                object[,] data = sheet.Range[sheet.Cells[1, 1], sheet.Cells[lastRow, lastCol]].Value;

                for (int r = 2; r <= lastRow; r++)
                {
                    // Rows with an empty column 9 are skipped, and missing columns read as empty
                    // strings.
                    string cfop = data.GetLength(1) >= 9 ? data[r, 9]?.ToString()?.Trim() ?? "" : "";
                    if (!string.IsNullOrEmpty(cfop))
                    {
                        // Dots, slashes and hyphens are stripped from the CNPJ so that only its
                        // remaining characters are stored.
                        regras.Add(new RegraTributaria
                        {
                            NCM = data.GetLength(1) >= 1 ? data[r, 1]?.ToString()?.Trim() ?? "" : "",
                            CEST = data.GetLength(1) >= 2 ? data[r, 2]?.ToString()?.Trim() ?? "" : "",
                            CodigoProduto = data.GetLength(1) >= 3 ? data[r, 3]?.ToString()?.Trim() ?? "" : "",
                            CNPJ = data.GetLength(1) >= 6 ? data[r, 6]?.ToString()?.Trim()?.Replace(".", "").Replace("/", "").Replace("-", "") ?? "" : "",
                            Operacao = data.GetLength(1) >= 7 ? data[r, 7]?.ToString()?.Trim() ?? "" : "",
                            UFDestino = data.GetLength(1) >= 8 ? data[r, 8]?.ToString()?.Trim() ?? "" : "",
                            CFOP = data.GetLength(1) >= 9 ? data[r, 9]?.ToString()?.Trim() ?? "" : "",
                            CST_PIS = data.GetLength(1) >= 16 ? data[r, 16]?.ToString()?.Trim() ?? "" : "",
                            Aliquota_PIS = data.GetLength(1) >= 17 ? data[r, 17]?.ToString()?.Trim() ?? "" : "",
                            CST_COFINS = data.GetLength(1) >= 18 ? data[r, 18]?.ToString()?.Trim() ?? "" : "",
                            Aliquota_COFINS = data.GetLength(1) >= 19 ? data[r, 19]?.ToString()?.Trim() ?? "" : ""
                        });
                    }
                }
            }
            finally
            {
                // This runs in finally, so the workbook is closed without saving even if reading
                // throws.
                if (wb != null) wb.Close(false);
            }
            return regras;
        }
    }
}
