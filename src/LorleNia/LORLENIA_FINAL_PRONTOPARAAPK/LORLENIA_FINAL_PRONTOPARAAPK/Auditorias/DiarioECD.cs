/*
 * Helpers for a partial class that drives an Excel worksheet through dynamic calls. They clamp
 * column widths, reformat eight-character date strings, map one-letter codes to labels and parse
 * numbers leniently, sharing no state.
 */
using System;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.VisualBasic.FileIO;

namespace LorleNia.Auditorias
{
    public static partial class DiarioECD
    {
        // MÉTODOS AUXILIARES

        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int j = 1; j <= totalCols; j++)
            {
                // AutoFit runs first so the width read next reflects the content; it is then
                // clamped to 11..50, so 63 becomes 50 and 7 becomes 11.
                ws.Columns[j].AutoFit();

                double w = (double)(ws.Columns[j].ColumnWidth);

                if (w < 11) ws.Columns[j].ColumnWidth = 11;  // mínimo 11 
                else if (w > 50) ws.Columns[j].ColumnWidth = 50; // máximo 50
            }
        }
        private static string FormatDate(string d)
        {
            if (string.IsNullOrWhiteSpace(d)) return "";
            d = d.Trim();

            // Digits are not checked, so "12345678" becomes "12/34/5678"; any other length returns
            // trimmed but unchanged.
            if (d.Length == 8) // DDMMYYYY
                return $"{d.Substring(0, 2)}/{d.Substring(2, 2)}/{d.Substring(4, 4)}";

            return d;
        }

        private static string DecodificarTipoLcto(string ind)
        {
            switch (ind)
            {
                case "N": return "Normal";
                case "E": return "Encerramento";
                case "X": return "Estorno";
                // Unknown codes pass through unchanged.
                default: return ind;
            }
        } private static double ParseDouble(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            // Commas become dots under invariant culture, so "1234,56" gives 1234.56; a failed
            // parse returns 0.
            if (double.TryParse(valor.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double d)) return d;
            return 0;
        }

    }
}
