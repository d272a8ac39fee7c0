/*
 * Reads the named items sheet in one block and, for each row whose column 5 is "1" or "2", passes
 * the column 1 key, the parsed value and the PIS and COFINS CST codes to the two caller-supplied
 * accumulators.
 */
using System;
using Microsoft.Win32;
using ExcelDna.Integration;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static void ProcessarItensM_F100(object wbAtivo, string sheetName, int colVl, int colCstPis, int colCstCofins, Action<string, string, double> addPis, Action<string, string, double> addCofins)
        {
            // Stays null until the sheet lookup succeeds, so the catch can tell a missing sheet,
            // which is ignored, from a later error, which is rethrown.
            dynamic wsItens = null;
            try
            {
                wsItens = ((dynamic)wbAtivo).Sheets[sheetName];
                // The last used row is the row count plus the first used row minus one; for
                // example, 10 rows starting at row 3 give 12. An empty or header-only sheet stops
                // here.
                int lastRowItens = wsItens.UsedRange.Rows.Count + wsItens.UsedRange.Row - 1;
                if (lastRowItens < 2) return;

                // Reading from A1 keeps the 1-based array indices equal to sheet row and column
                // numbers.
                var itensData = (object[,])wsItens.Range[wsItens.Cells[1, 1], wsItens.Cells[lastRowItens, wsItens.UsedRange.Columns.Count]].Value;
                for (int rItem = 2; rItem <= lastRowItens; rItem++)
                {
                    // Each GetLength check turns a column beyond the read width into an empty
                    // string instead of an index error.
                    string operacao = itensData.GetLength(1) >= 5 ? itensData[rItem, 5]?.ToString() : "";
                    if (operacao == "1" || operacao == "2")
                    {
                        string keyPv = itensData.GetLength(1) >= 1 ? itensData[rItem, 1]?.ToString() : "";
                        double vl = ParseDoubleSafe(itensData.GetLength(1) >= colVl ? itensData[rItem, colVl]?.ToString() : "");
                        
                        string cstP = itensData.GetLength(1) >= colCstPis ? itensData[rItem, colCstPis]?.ToString() : "";
                        string cstC = itensData.GetLength(1) >= colCstCofins ? itensData[rItem, colCstCofins]?.ToString() : "";

                        addPis(keyPv, cstP, vl);
                        addCofins(keyPv, cstC, vl);
                    }
                }
            }
            catch
            {
                // Ignora se aba não existir para evitar quebra geral.
                if (wsItens != null) throw;
            }
        }
    }
}
