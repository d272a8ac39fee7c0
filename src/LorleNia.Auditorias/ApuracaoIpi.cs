/*
 * Shared helpers for the IPI audit: holder types for SPED record identifiers and per-CFOP C190
 * totals, plus conversion of numbers between text and double.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class ApuracaoIpi
    {
        private class InfoSped
        {
            public string IdSped { get; set; } = "";
            public string IdReg0000 { get; set; } = "";
            public string DtIni { get; set; } = "";
            public string DtFin { get; set; } = "";
            public string IdPaiE500 { get; set; } = "";
        }

        private class C190Resumo
        {
            public string Cfop { get; set; } = "";
            public double VlOpr { get; set; }
            public double VlBcIpi { get; set; }
            public double VlIpi { get; set; }
        }

        // Aceita ponto ou vírgula decimal (com pontos de milhar) e converte o valor para double
        private static double ConverterParaDouble(object val)
        {
            if (val == null) return 0;
            string s = Convert.ToString(val, CultureInfo.InvariantCulture);
            // When a comma is present, dots are taken as thousands separators, so "1.234,56"
            // becomes "1234.56". Without a comma, "1.234" parses as 1.234.
            if (s.Contains(",")) s = s.Replace(".", "").Replace(",", ".");
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double res)) return res;
            // Both null and unparsable text yield 0.
            return 0;
        }

        // Formatação padrão para o padrão brasileiro do Excel (vírgula)
        private static string FormatNum(double val)
        {
            // Rounds to two decimals with a comma mark, e.g. 1234.5 gives "1234,50".
            return val.ToString("F2").Replace(".", ",");
        }
    }
}
