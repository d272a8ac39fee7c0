/*
 * Loads CFOP rules from an Excel workbook at configPath through the running Excel instance. If the
 * file does not exist, it first builds one listing every CFOP from 1100 to 7999 with all flags set
 * to "N". It then opens the workbook read-only and turns each data row into a RegraCfop keyed by
 * its trimmed code. Errors are logged, and the rules read so far are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNfCfop
    {
        private static Dictionary<string, RegraCfop> CarregarRegrasCfop()
        {
            var regras = new Dictionary<string, RegraCfop>();
            try
            {
                // Creating the folder first lets SaveAs succeed when the workbook is built for the
                // first time.
                var dir = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
                
                if (!File.Exists(configPath))
                {
                    // Preserva a ScreenUpdating original
                    bool su = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                    
                    dynamic wb = app.Workbooks.Add();
                    dynamic ws = wb.Sheets[1];
                    ws.Name = "Regras CFOP";

                    // 7999 − 1100 + 1 gives 6900 codes, and the header makes 6901 rows.
                    int rows = 1 + 6900; // 1 header + 6900 CFOPs (1100 a 7999)
                    // Filling a 2D array and assigning it to one Range writes the whole sheet in a
                    // single COM call rather than one call per cell.
                    var data = new object[rows, 5];
                    
                    data[0, 0] = "CFOP";
                    data[0, 1] = "PermiteCreditoICMS?";
                    data[0, 2] = "PermiteCreditoIPI?";
                    data[0, 3] = "PermiteCreditoPISCOFINS?";
                    data[0, 4] = "ExigeDIFAL?";

                    int currentRow = 1;
                    for (int i = 1100; i <= 7999; i++)
                    {
                        data[currentRow, 0] = i.ToString();
                        data[currentRow, 1] = "N";
                        data[currentRow, 2] = "N";
                        data[currentRow, 3] = "N";
                        data[currentRow, 4] = "N";
                        currentRow++;
                    }

                    dynamic startCell = ws.Cells[1, 1];
                    dynamic endCell = ws.Cells[rows, 5];
                    dynamic range = ws.Range[startCell, endCell];
                    
                    range.Value = data;
                    
                    ws.Rows[1].Font.Bold = true;
                    ws.Columns.AutoFit();
                    
                    wb.SaveAs(configPath, 51); // 51 = xlOpenXMLWorkbook (xlsx)
                    // Passing false closes without a save prompt, since the file was just saved.
                    wb.Close(false);
                    
                    // Restaura a configuração original
                    app.ScreenUpdating = su;
                }

                dynamic workbook = app.Workbooks.Open(configPath, ReadOnly: true);
                dynamic sheet = workbook.Sheets[1];
                dynamic used = sheet.UsedRange;
                // Excel returns a 1-based array, so data rows start at index 2, just after the
                // header.
                object[,] values = used.Value;
                
                if (values != null)
                {
                    int rowsCount = values.GetLength(0);
                    int colsCount = values.GetLength(1);

                    for (int i = 2; i <= rowsCount; i++)
                    {
                        var cfopVal = values[i, 1]?.ToString();
                        if (string.IsNullOrWhiteSpace(cfopVal)) continue;
                        
                        cfopVal = cfopVal.Trim();

                        // A flag is true only when the trimmed cell reads "S" in any letter case.
                        // The column-count checks keep narrower sheets from indexing out of
                        // bounds.
                        bool permiteCredito = colsCount >= 2 && (values[i, 2]?.ToString()?.Trim().ToUpper() == "S");
                        bool exigeDifal = colsCount >= 5 && (values[i, 5]?.ToString()?.Trim().ToUpper() == "S");

                        // Assigning through the indexer means a repeated CFOP row replaces the
                        // earlier one.
                        regras[cfopVal] = new RegraCfop { PermiteCredito = permiteCredito, ExigeDifal = exigeDifal };
                    }
                }

                workbook.Close(false);
            }
            catch (Exception ex)
            {
                // After a failure, the dictionary still holds every row added before it.
                Logger.LogError(ex, "Erro ao carregar Regras de CFOP.");
            }
            return regras;
        }
    }
}
