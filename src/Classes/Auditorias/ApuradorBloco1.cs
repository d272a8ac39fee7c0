using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    /// <summary>
    /// Função de leitura coletiva para o Bloco 1 (Peritus).
    /// Coleta os valores de todas as linhas do Bloco 1 em dicionários de uma vez,
    /// evitando centenas de chamadas individuais por linha.
    /// </summary>
    public static partial class ApuradorBloco1
    {
        /// <summary>
        /// Lê uma aba inteira e retorna Dictionary[codigoConta] = valor (coluna colIndex).
        /// Coleta tudo de uma vez para evitar lentidão de centenas de chamadas individuais.
        /// </summary>
        private static Dictionary<string, double> ColetarValoresAba(dynamic wbAtivo, string sheetName, int colIndex)
        {
            // Keys ignore case, so account codes differing only in letter case are merged into one
            // entry.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, sheetName);
                if (dados == null) return dict;
                int rows = dados.GetLength(0);
                int cols = dados.GetLength(1);
                // Row 1 is skipped as a header; the loop runs to rows inclusive, so the array is
                // expected to be 1-based.
                for (int i = 2; i <= rows; i++)
                {
                    string conta = (cols >= 1 ? (dados[i, 1]?.ToString()?.Trim() ?? "") : "");
                    // A missing value column gives 0, but the account is still recorded.
                    double val = cols >= colIndex ? ParseDoubleSafe(dados[i, colIndex]?.ToString()) : 0;
                    if (!string.IsNullOrEmpty(conta))
                    {
                        // Repeated account codes are summed; two rows "X" with 10 and 5 yield X =
                        // 15.
                        if (!dict.ContainsKey(conta)) dict[conta] = 0;
                        dict[conta] += val;
                    }
                }
            }
            catch { }
            // Any exception returns only the entries gathered before it.
            return dict;
        }

        /// <summary>
        /// Obtém o maior ID de registro a partir das principais abas do SPED,
        /// corrigindo dessincronização de ordem alfabética da ID_CAMPO (A-Z -> AA-AZ -> BA-BZ).
        /// </summary>
        private static int ObterMaxIdRegistro(dynamic wb)
        {
            int maxI = 0;
            string[] abas = { "Reg_0000", "Reg_1001", "Reg_1100", "Reg_1500", "Reg_M100", "Reg_M200", "Reg_M500", "Reg_M600" };
            foreach (string aba in abas)
            {
                // A missing or failing sheet is skipped; the others are still scanned.
                try
                {
                    object[,] dados = ObterDadosAba(wb, aba);
                    if (dados != null)
                    {
                        int rows = dados.GetLength(0);
                        for (int r = 2; r <= rows; r++)
                        {
                            string valStr = dados[r, 2]?.ToString()?.Trim();
                            // Non-integer text in column 2 is ignored, so 0 is returned when no
                            // sheet yields a positive ID.
                            if (int.TryParse(valStr, out int val) && val > maxI) maxI = val;
                        }
                    }
                }
                catch { }
            }
            return maxI;
        }
    }
}
