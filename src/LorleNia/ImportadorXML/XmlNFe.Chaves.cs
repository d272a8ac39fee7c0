/*
 * Reads row keys from sheets of the active Excel workbook through late-bound COM calls, so that
 * rows already present can be recognised. Per-sheet NFe keys join column 1 with column 19, using
 * "0" when column 19 is empty. The global set merges the entry and exit sheets and drops that
 * suffix. Event keys join columns 1, 3 and 5.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using LorleNia.Utils;
namespace LorleNia.ImportadorXML
{
    internal static partial class XmlNFe
    {
        /// <summary>
        /// Returns an empty set when there is no active workbook or no sheet with exactly this
        /// name. On any exception it logs the error and returns the keys gathered so far.
        /// </summary>
        private static HashSet<string> LerChavesExistentesNFe(string nomeAba)
        {
            var chavesExistentes = new HashSet<string>();
            try
            {
                dynamic excelApp = ExcelDnaUtil.Application;
                dynamic wb = excelApp.ActiveWorkbook;
                if (wb == null) return chavesExistentes;

                dynamic wsAlvo = null;
                foreach (dynamic ws in wb.Worksheets)
                {
                    if (ws.Name == nomeAba)
                    {
                        wsAlvo = ws;
                        break;
                    }
                }
                if (wsAlvo == null) return chavesExistentes;

                dynamic usedRange = wsAlvo.UsedRange;
                if (usedRange == null) return chavesExistentes;
                object[,] dados = usedRange.Value;
                if (dados != null)
                {
                    // Starts at row 2 to skip the header; the array from Value is 1-based.
                    for (int r = 2; r <= dados.GetLength(0); r++)
                    {
                        string cell1Val = dados[r, 1]?.ToString() ?? "";
                        string cellT = dados[r, 19]?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(cell1Val))
                        {
                             // Example: "123" with an empty column 19 becomes "123_0". Rows with
                             // an empty column 1 are skipped.
                             chavesExistentes.Add(cell1Val + "_" + (string.IsNullOrEmpty(cellT) ? "0" : cellT));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.LogError(ex, "Erro ao ler chaves existentes da aba " + nomeAba); }
            return chavesExistentes;
        }

        private static HashSet<string> LerChavesUnicasNFeGlobais()
        {
            var chaves = new HashSet<string>();
            foreach (string aba in new[] { "NFe_Entradas", "NFe_Saidas" })
                foreach (string k in LerChavesExistentesNFe(aba)) chaves.Add(k.Substring(0, k.LastIndexOf('_')));
            return chaves;
        }

        private static HashSet<string> LerChavesExistentesEventos()
        {
            var chaves = new HashSet<string>();
            object[,] dados = ObterDadosAba(((dynamic)ExcelDnaUtil.Application).ActiveWorkbook, "ImpEventos");
            if (dados != null)
                for (int r = 2; r <= dados.GetLength(0); r++)
                    chaves.Add(dados[r, 1] + "_" + dados[r, 3] + "_" + dados[r, 5]);
            return chaves;
        }
    }
}
