/*
 * Defines string-only record types for invoice line items, participants and products, plus static
 * report helpers that clamp worksheet column widths, turn text amounts into doubles and format
 * 14-character CNPJ strings. Every property starts as an empty string rather than null. The
 * helpers share no state and need no call order.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasFiscal
    {
        public class NotaItem
        {
            public string Periodo { get; set; } = "";
            public string CNPJDeclarante { get; set; } = "";
            public string NomeDeclarante { get; set; } = "";

            public string Tipo { get; set; } = "";
            public string ID { get; set; } = "";
            public string EntradaSaida { get; set; } = "";
            public string Data { get; set; } = "";
            public string NF { get; set; } = "";
            public string ChaveAcesso { get; set; } = "";

            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";

            public string CodigoProduto { get; set; } = "";

            public string DescricaoProduto { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";

            public string CFOP { get; set; } = "";
            public string CST_ICMS { get; set; } = "";

            /// <summary>
            /// Amounts and rates are kept as text here; ParseDouble turns such text into numbers
            /// and gives 0 when it is blank or unparsable.
            /// </summary>
            public string Valor { get; set; } = "";
            public string BaseICMS { get; set; } = "";
            public string AliquotaICMS { get; set; } = "";
            public string ValorICMS { get; set; } = "";
            public string ValorICMSST { get; set; } = "";
            public string ValorIPI { get; set; } = "";
            public string ValorDesconto { get; set; } = "";
        }

        public class Participante
        {
            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";
        }

        public class Produto
        {
            public string Descricao { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
        }

        #region Helpers

        /// <summary>
        /// The worksheet is late-bound and its columns are 1-based; after auto-fit, each width is
        /// clamped to the range 12 to 45, so a fitted width of 8 becomes 12 and a width of 60
        /// becomes 45.
        /// </summary>
        private static void AjustarColunas(dynamic ws, int totalCols)
        {
            for (int c = 1; c <= totalCols; c++)
            {
                ws.Columns[c].AutoFit();
                double largura = (double)ws.Columns[c].ColumnWidth;
                if (largura < 12) ws.Columns[c].ColumnWidth = 12;
                else if (largura > 45) ws.Columns[c].ColumnWidth = 45;
            }
        }

        private static double ParseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            // Swapping the comma for a dot lets "12,5" parse as 12.5, but "1.234,56" becomes
            // "1.234.56", which fails here; the current-culture attempt follows, and 0 is returned
            // if that also fails.
            if (double.TryParse(value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                return result;

            if (double.TryParse(value.Replace(",", "."), out double result2))
                return result2;

            return 0;
        }

        private static string FormatCNPJ(string c)
        {
            // Anything not exactly 14 characters long, including null, is returned unchanged;
            // "12345678000195" becomes "12.345.678/0001-95".
            if (string.IsNullOrWhiteSpace(c) || c.Length != 14)
                return c;

            return $"{c.Substring(0, 2)}.{c.Substring(2, 3)}.{c.Substring(5, 3)}/{c.Substring(8, 4)}-{c.Substring(12, 2)}";
        }

        #endregion
    }
}
