/*
 * Holds private value types for SPED data, including composite dictionary keys, plus static
 * helpers that check worksheet names, parse numeric text and format eight-digit date strings. The
 * key types compare field by field and hash a pipe-joined string, so keys built separately from
 * equal field values find the same entry.
 */
using System;
using System.Linq;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        private class SpedCompetencia
        {
            public string IdSped { get; set; }
            public string CnpjDeclarante { get; set; }
            public string Ano { get; set; }
            public string Mes { get; set; }
        }

        private class R11R12Key
        {
            public string IdSped { get; set; }
            public string Cfop { get; set; }

            /// <summary>
            /// Two keys are equal only when both IdSped and Cfop match; any object that is not an
            /// R11R12Key compares unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is R11R12Key other)) return false;
                return IdSped == other.IdSped && Cfop == other.Cfop;
            }

            public override int GetHashCode()
            {
                // Equal keys build the same joined string, which keeps this hash consistent with
                // Equals.
                return (IdSped + "|" + Cfop).GetHashCode();
            }
        }

        private class R13Key
        {
            public string IdSped { get; set; }
            public string CnpjEmitente { get; set; }
            public string NumDoc { get; set; }
            public string Cfop { get; set; }

            public override bool Equals(object obj)
            {
                if (!(obj is R13Key other)) return false;
                return IdSped == other.IdSped && CnpjEmitente == other.CnpjEmitente && NumDoc == other.NumDoc && Cfop == other.Cfop;
            }

            public override int GetHashCode()
            {
                return (IdSped + "|" + CnpjEmitente + "|" + NumDoc + "|" + Cfop).GetHashCode();
            }
        }

        private class C100Info
        {
            public string IdSped { get; set; }
            public string IndOper { get; set; }
            public string CodPart { get; set; }
            public string Ser { get; set; }
            public string NumDoc { get; set; }
            public string DtDoc { get; set; }
            public string DtEs { get; set; }
            public double VlDoc { get; set; }
        }

        /// <summary>
        /// Worksheets is read dynamically, so Name is looked up at runtime and compared exactly,
        /// case included.
        /// </summary>
        private static bool PlanilhaExiste(dynamic workbook, string nome)
        {
            foreach (var ws in workbook.Worksheets)
                if (ws.Name == nome) return true;
            return false;
        }

        private static double ParseDouble(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0;
            // A comma becomes a dot before the invariant parse, so "1,5" gives 1.5; if that fails,
            // the current culture is tried, and blank or unparseable text yields 0.
            if (double.TryParse(val.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d)) return d;
            if (double.TryParse(val, out d)) return d;
            return 0;
        }

        private static string FormatDateString(string dt)
        {
            // Only eight-character input is reformatted, as "12345678" to "12/34/5678"; other
            // lengths and blanks come back unchanged.
            if (string.IsNullOrWhiteSpace(dt) || dt.Length != 8) return dt;
            return $"{dt.Substring(0, 2)}/{dt.Substring(2, 2)}/{dt.Substring(4, 4)}";
        }
    }
}
