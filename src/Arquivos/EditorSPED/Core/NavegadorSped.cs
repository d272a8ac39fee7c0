/*
 * Builds a pre-validation report sheet in the active Excel workbook, or in a new one, through a
 * shared styling helper, then shows the row count to the user; it also parses decimals written in
 * Brazilian or invariant style and formats them back in pt-BR with two decimals.
 */
using System.Text.Json;
using System.Windows.Forms;
using LorleNia.Utils;
using ExcelDna.Integration;


namespace LorleNia.EditorSPED
{
    /// <summary>
    /// Funções de navegação e relatórios do EditorSPED.
    /// </summary>
    internal static partial class NavegadorSped
    {
        // ─────────────────────────────────────────────────────────────────────────
        // RELATÓRIO
        // ─────────────────────────────────────────────────────────────────────────

        private static void EscreverRelatorio(string nomeAba, string[] headers, List<object?[]> linhas)
        {
            dynamic app = ExcelDnaUtil.Application!;
            // With no active workbook a new one is added, so the report always has a target.
            dynamic wb  = app.ActiveWorkbook ?? app.Workbooks.Add();

            EstiloRelatorioDorririo.AplicarRelatorioPadrao(
                wb,
                nomeAba,
                $"LORLENIA - PRÉ-VALIDAÇÃO ({nomeAba})",
                $"{linhas.Count:N0} registro(s) encontrado(s)",
                headers,
                linhas);

            Msg($"Relatório '{nomeAba}' gerado com {linhas.Count} registro(s).",
                MessageBoxIcon.Information, MessageBoxButtons.OK);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // HELPERS
        // ─────────────────────────────────────────────────────────────────────────

        private sealed class ExcelWindowOwner : IWin32Window
        {
            /// <summary>
            /// Exposes Excel's main window handle so Excel can act as a dialog owner.
            /// </summary>
            public IntPtr Handle => ExcelDnaUtil.WindowHandle;
        }

        private static decimal ParseDec(object? val)
        {
            if (val == null) return 0m;
            var s = val.ToString()?.Trim() ?? "";
            // Commas, no dot, or several dots mean pt-BR: "1.234,56" gives 1234.56 and "1.234.567"
            // gives 1234567; a single dot such as "12.5" falls through to invariant parsing,
            // giving 12.5.
            if ((s.Contains(',') || s.IndexOf('.') < 0 || s.IndexOf('.') != s.LastIndexOf('.'))
                && decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                new System.Globalization.CultureInfo("pt-BR"), out var rbr)) return rbr;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var riv)) return riv;
            // Unparsable text yields 0, the same as null.
            return 0m;
        }

        /// <summary>
        /// The "0.00" pattern has no grouping, so 1234.5 becomes "1234,50".
        /// </summary>
        private static string Fmt(decimal d) =>
            d.ToString("0.00", new System.Globalization.CultureInfo("pt-BR"));
    }
}
