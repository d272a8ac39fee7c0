using System;

namespace LorleNia.Relatorios
{
    internal partial class ExportadorDeParaCorrecoes
    {
        private static string FormatNum(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return "0";
            if (double.TryParse(val.Replace(".", ","), out double d1)) return d1.ToString("0.####");
            if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d2)) return d2.ToString("0.####");
            return val.Trim();
        }

        private static string GetColLetter(int col)
        {
            string s = "";
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                s = (char)('A' + rem) + s;
                col = (col - 1) / 26;
            }
            return s;
        }
    }
}
