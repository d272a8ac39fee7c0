/*
 * Shared helpers for the ECD/EFD cross-check: a holder for each trial-balance row's user choices,
 * Excel column sizing, and tolerant conversions of account codes, CST values, split fields and
 * numbers that return empty or zero instead of failing.
 */
using System;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        // Estrutura para guardar as escolhas do usuário de cada linha do Balancete
        private class InfoContaBalancete
        {
            public bool Selecionada { get; set; }
            public string CodCta { get; set; } = "";
            public string CodCtaSup { get; set; } = "";
            public string Tipo { get; set; } = "";
            public string Descricao { get; set; } = "";
        }

        // --- FUNÇÕES AUXILIARES ---
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            // Columns are 1-based; each is auto-fitted first, then its width is clamped to 12–45,
            // so 8 becomes 12 and 60 becomes 45.
            for (int i = 1; i <= totalCols; i++)
            {
                ws.Columns[i].AutoFit();
                double largura = ws.Columns[i].ColumnWidth;
                if (largura < 12) ws.Columns[i].ColumnWidth = 12;
                else if (largura > 45) ws.Columns[i].ColumnWidth = 45;
            }
        }

        private static string NormalizarCodigo(string cta)
        {
            if (string.IsNullOrWhiteSpace(cta)) return "";
            StringBuilder sb = new StringBuilder();
            // Keeps only letters and digits, uppercased, so "1.01.02-a" and "10102A" compare
            // equal.
            foreach (char c in cta) if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        private static bool IsCreditCst(string cst)
        {
            if (string.IsNullOrEmpty(cst)) return false;
            // Only the numeric range 50 to 66 inclusive counts as credit; "49" or non-numeric text
            // gives false.
            if (int.TryParse(cst, out int cstInt)) { return cstInt >= 50 && cstInt <= 66; }
            return false;
        }

        private static string GetSafe(string[] array, int index)
        {
            // An index past the array's end yields "" instead of throwing.
            return array.Length > index ? array[index].Trim() : "";
        }

        private static double ParseDouble(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            // Comma decimals become dots before invariant parsing: "12,5" gives 12.5, and
            // unparsable text gives 0.
            if (double.TryParse(valor.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)) return result;
            return 0;
        }
    }
}
