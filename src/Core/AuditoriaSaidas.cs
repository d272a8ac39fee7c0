/*
 * Reads a field from a string dictionary by trying candidate key names, and parses numbers written
 * with comma or dot decimal separators, returning empty text or 0.0 rather than failing.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaSaidas
    {
        // --- MÉTODOS AUXILIARES VINCULADOS ---
        private static string GetVal(Dictionary<string, string> dict, string[] keys)
        {
            if (dict == null) return "";
            foreach (var key in keys)
            {
                // Keys are compared lowercased, so the first dictionary key that matches
                // case-insensitively is used.
                string kLower = key.ToLower();

                // Busca exata
                string foundKey = dict.Keys.FirstOrDefault(dk => dk.ToLower() == kLower);
                if (foundKey != null)
                {
                    var val = dict[foundKey]?.Trim();
                    // A null value skips to the next candidate key instead of returning.
                    if (val != null)
                    {
                        // Only one leading apostrophe is removed.
                        if (val.StartsWith("'")) val = val.Substring(1);
                        return val;
                    }
                }
            }

            return "";
        }

        private static double ParseDoubleV(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0.0;
            string v = valor.Trim();
            if (v.Contains(",") && v.Contains("."))
            {
                int idxC = v.LastIndexOf(',');
                int idxD = v.LastIndexOf('.');
                // Whichever separator comes last is taken as the decimal point, so "1.234,56" and
                // "1,234.56" both become "1234.56".
                if (idxC > idxD) v = v.Replace(".", "").Replace(",", ".");
                else v = v.Replace(",", "");
            }
            else if (v.Contains(",")) v = v.Replace(",", ".");
            // Unparseable text yields 0.0, the same as empty input.
            if (double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res)) return res;
            return 0.0;
        }
    }
}
