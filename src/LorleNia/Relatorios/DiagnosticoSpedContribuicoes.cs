/*
 * Helpers for building the report: they clamp worksheet column widths, parse decimal text with a
 * fallback of zero, and reformat eight-character competência values and fourteen-character CNPJs
 * for display.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public static partial class DiagnosticoSpedContribuicoes
    {
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int c = 1; c <= totalCols; c++)
            {
                // AutoFit runs first, and the result is then clamped to 12–45, so a width of 60
                // becomes 45 and a width of 8 becomes 12.
                ws.Columns[c].AutoFit();
                double largura = (double)ws.Columns[c].ColumnWidth;
                if (largura < 12) ws.Columns[c].ColumnWidth = 12;
                else if (largura > 45) ws.Columns[c].ColumnWidth = 45;
            }
        }

        private static double ParseDouble(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            double result;
            // Replacing commas with dots lets "1234,56" parse as 1234.56 under the invariant
            // culture.
            if (double.TryParse(valor.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
                return result;
            return 0;
        }

        private static string FormatarCompetencia(string data)
        {
            if (string.IsNullOrWhiteSpace(data) || data.Length != 8) return data;
            // Drops the first two characters and keeps the next two and the last four with a slash
            // between them. Any other length is returned unchanged.
            return data.Substring(2, 2) + "/" + data.Substring(4, 4);
        }

        private static string FormatarCNPJ(string c)
        {
            if (string.IsNullOrWhiteSpace(c) || c.Length != 14) return c;
            // Splits 2.3.3/4-2, so "11222333000144" becomes "11.222.333/0001-44".
            return $"{c.Substring(0, 2)}.{c.Substring(2, 3)}.{c.Substring(5, 3)}/{c.Substring(8, 4)}-{c.Substring(12, 2)}";
        }
    }
}
