/*
 * Helpers for the rSpedFiscal report that size the columns of a late-bound worksheet and turn text
 * fields into decimals, dates and formatted CNPJ text. Input they can't parse comes back
 * unchanged, or as zero for decimals.
 */
using System;
using System.Globalization;

namespace LorleNia.Relatorios
{
    public partial class rSpedFiscal
    {
        // ========================================
        // MÉTODOS AUXILIARES
        // ========================================

        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            // Worksheet columns are indexed from 1, so the loop runs up to totalCols inclusive.
            for (int i = 1; i <= totalCols; i++)
            {
                ws.Columns[i].AutoFit();
                double w = (double)ws.Columns[i].ColumnWidth;
                // After AutoFit, widths are clamped to the range 12 to 45.
                if (w < 12) ws.Columns[i].ColumnWidth = 12;
                else if (w > 45) ws.Columns[i].ColumnWidth = 45;
            }
        }

        private static decimal ParseDecimal(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;

            // A comma becomes a dot before invariant parsing, so "1234,56" yields 1234.56.
            // Unparseable text yields 0.
            if (decimal.TryParse(valor.Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal resultado))
            {
                return resultado;
            }

            return 0;
        }

        private static object FormatDate(string d)
        {
            // Null, blank and any text whose length is not 8 come back unchanged.
            if (string.IsNullOrWhiteSpace(d) || d.Length != 8) return d;

            if (DateTime.TryParseExact(d,
                "ddMMyyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime dt))
            {
                // A valid date is returned as a DateTime, not text.
                return dt;
            }

            // Eight characters that are not a valid date, such as "31022024", become the text
            // "31/02/2024".
            return $"{d.Substring(0, 2)}/{d.Substring(2, 2)}/{d.Substring(4, 4)}";
        }

        private static string FormatCNPJ(string c)
        {
            if (string.IsNullOrWhiteSpace(c) || c.Length != 14) return c;

            // For example, "12345678000195" becomes "12.345.678/0001-95".
            return $"{c.Substring(0, 2)}.{c.Substring(2, 3)}.{c.Substring(5, 3)}/{c.Substring(8, 4)}-{c.Substring(12, 2)}";
        }
    }
}
