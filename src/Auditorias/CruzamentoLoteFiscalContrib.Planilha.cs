/*
 * Writes fiscal document rows into an Excel worksheet through late-bound COM calls, in either the
 * C100/C170 layout or the D100/D190 layout. PreencherAba builds the header from STATUS followed by
 * the parent and child field arrays. Each cell is converted according to its column name: monetary
 * columns become doubles, date columns become DateTime values, and everything else stays text.
 * Column formats are set before the whole matrix is written in one assignment. The parsing helpers
 * accept both comma-decimal (Brazilian) and dot-decimal numbers, and dates in several fixed
 * patterns.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoLoteFiscalContrib
    {
        /// <summary>
        /// Classifies a column as monetary by its name pattern. "C170_VL_ITEM" matches "_VL_", and
        /// "VL_DOC" matches the "VL_" prefix. "C170_ALIQ_ICMS" matches nothing, so rates stay text.
        /// </summary>
        private static bool IsColunaMonetaria(string col) =>
            col.Contains("_VL_") || col.Contains("_BC_") || col.StartsWith("VL_") || col.StartsWith("PARC_") ||
            col == "VL_SRV" || col == "VL_OPR" || col == "VL_RED_BC";

        private static bool IsColunaData(string col) =>
            col.StartsWith("DT_") || col == "DATA" || col.EndsWith("_DATA");

        /// <summary>
        /// Returns false with result 0 on blank input. A leading apostrophe, Excel's text marker,
        /// is stripped before parsing.
        /// </summary>
        private static bool TryParseDoubleUniversal(string val, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(val)) return false;
            val = val.Trim().TrimStart('\'');
            
            // Se tiver vírgula, assume padrão BR explicitamente
            if (val.Contains(","))
            {
                // Remove o ponto de milhar antes de converter o decimal
                if (val.Contains(".") && val.IndexOf('.') < val.IndexOf(','))
                {
                    val = val.Replace(".", "");
                }
                // With no comma, a dot is read as the decimal separator, so "1.234" yields 1.234,
                // not 1234.
                return double.TryParse(val, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out result);
            }
            else
            {
                // Sem vírgula, usa invariant culture para forçar o ponto.
                return double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
            }
        }

        private static void FormatarColunaData(dynamic colDataRange)
        {
            // NumberFormatLocal takes format codes in Excel's UI language ("aaaa" for year in
            // Portuguese). If that throws, the English codes are set through NumberFormat instead.
            // -4108 is Excel's center alignment constant.
            try { colDataRange.NumberFormatLocal = "dd/mm/aaaa"; } 
            catch { try { colDataRange.NumberFormat = "dd/mm/yyyy"; } catch { } }
            try { colDataRange.HorizontalAlignment = -4108; } catch { }
        }

        private static bool TryParseData(string val, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(val)) return false;
            val = val.Trim().TrimStart('\'');
            
            // 1. Padrões fixos da mais rápida para mais lenta
            if (DateTime.TryParseExact(val, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            if (DateTime.TryParseExact(val, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            // Only an all-digit string of exactly 8 characters is tried as ddMMyyyy, so other
            // numeric codes are not mistaken for dates.
            if (val.Length == 8 && long.TryParse(val, out _) && DateTime.TryParseExact(val, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            if (DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            
            // 2. Fallbacks lentos e tolerantes
            if (DateTime.TryParse(val, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out dt)) return true;
            
            return false;
        }

        /// <summary>
        /// Converts a 1-based index to Excel letters in bijective base 26. For 28: mod=1 gives 'B',
        /// then the index becomes 1, mod=0 gives 'A', so the result is "AB". An index of zero or
        /// less returns "".
        /// </summary>
        private static string ObterLetraColuna(int colIndex)
        {
            string colunaLetra = "";
            while (colIndex > 0)
            {
                int mod = (colIndex - 1) % 26;
                colunaLetra = Convert.ToChar(65 + mod) + colunaLetra;
                colIndex = (colIndex - mod) / 26;
            }
            return colunaLetra;
        }

        private static double ParseDouble(string valor)
        {
            // Unparseable or blank input returns 0.0, which cannot be told apart from a real zero.
            if (TryParseDoubleUniversal(valor, out double res)) return res;
            return 0.0;
        }

        /// <summary>
        /// These arrays fix the column order. PreencherAba pairs dados[r][c] with header position
        /// c, so each data row must start with STATUS, then the parent fields, then the child
        /// fields, in this exact order.
        /// </summary>
        private static readonly string[] CamposC100 = { "REG", "IND_OPER", "IND_EMIT", "COD_PART", "COD_MOD", "COD_SIT", "SER", "NUM_DOC", "CHV_NFE", "DT_DOC", "DT_E_S", "VL_DOC", "IND_PGTO", "VL_DESC", "VL_ABAT_NT", "VL_MERC", "IND_FRT", "VL_FRT", "VL_SEG", "VL_OUT_DA", "VL_BC_ICMS", "VL_ICMS", "VL_BC_ICMS_ST", "VL_ICMS_ST", "VL_IPI", "VL_PIS", "VL_COFINS", "VL_PIS_ST", "VL_COFINS_ST" };
        private static readonly string[] CamposC170 = { "C170_REG", "C170_NUM_ITEM", "C170_COD_ITEM", "DESCR_ITEM", "COD_NCM", "COD_BARRA", "CEST", "C170_DESCR_COMPL", "C170_QTD", "C170_UNID", "C170_VL_ITEM", "C170_VL_DESC", "C170_IND_MOV", "C170_CST_ICMS", "C170_CFOP", "C170_COD_NAT", "C170_VL_BC_ICMS", "C170_ALIQ_ICMS", "C170_VL_ICMS", "C170_VL_BC_ICMS_ST", "C170_ALIQ_ST", "C170_VL_ICMS_ST", "C170_IND_APUR", "C170_CST_IPI", "C170_COD_ENQ", "C170_VL_BC_IPI", "C170_ALIQ_IPI", "C170_VL_IPI", "C170_CST_PIS", "C170_VL_BC_PIS", "C170_ALIQ_PIS", "C170_QUANT_BC_PIS", "C170_ALIQ_PIS_QUANT", "C170_VL_PIS", "C170_CST_COFINS", "C170_VL_BC_COFINS", "C170_ALIQ_COFINS", "C170_QUANT_BC_COFINS", "C170_ALIQ_COFINS_QUANT", "C170_VL_COFINS", "C170_COD_CTA", "C170_VL_ABAT_NT" };
        private static readonly string[] CamposD100 = { "REG", "IND_OPER", "IND_EMIT", "COD_PART", "COD_MOD", "COD_SIT", "SER", "SUB", "NUM_DOC", "CHV_CTE", "DT_DOC", "DT_A_P", "TP_CTE", "CHV_CTE_REF", "VL_DOC", "VL_DESC", "IND_FRT", "VL_SERV", "VL_BC_ICMS", "VL_ICMS", "VL_NT", "COD_INF", "COD_CTA", "COD_MUN_ORIG", "COD_MUN_DEST" };
        private static readonly string[] CamposD190 = { "D190_REG", "D190_CST_ICMS", "D190_CFOP", "D190_ALIQ_ICMS", "VL_OPR", "D190_VL_BC_ICMS", "D190_VL_ICMS", "VL_RED_BC", "D190_COD_OBS" };

        // Desenha uma aba do injetor: STATUS, campos do pai (C100/D100) e do filho (C170/D190), um documento-item por linha
        private static void PreencherAba(dynamic ws, List<string[]> dados, string tipo)
        {
            var cabecalho = new List<string> { "STATUS" };
            cabecalho.AddRange(tipo == "C100" ? CamposC100 : CamposD100);
            cabecalho.AddRange(tipo == "C100" ? CamposC170 : CamposD190);
            // linhas counts the header row plus one row per data entry.
            int cols = cabecalho.Count, linhas = dados.Count + 1;

            var matriz = new object[linhas, cols];
            for (int c = 0; c < cols; c++) matriz[0, c] = cabecalho[c];
            for (int r = 0; r < dados.Count; r++)
            {
                // A short row leaves its remaining cells null, and extra values in a long row are
                // dropped.
                for (int c = 0; c < cols && c < dados[r].Length; c++)
                {
                    string val = dados[r][c] ?? "";
                    // A value that fails to parse as a number or date is written as the original
                    // string.
                    if (IsColunaMonetaria(cabecalho[c]) && TryParseDoubleUniversal(val, out double num)) matriz[r + 1, c] = num;
                    else if (IsColunaData(cabecalho[c]) && TryParseData(val, out DateTime dt)) matriz[r + 1, c] = dt;
                    else matriz[r + 1, c] = val;
                }
            }

            // Formats are applied before the values are written. This makes "@" keep text such as
            // codes with leading zeros from being converted by Excel.
            for (int c = 1; c <= cols; c++)
            {
                // With no data, linhas is 1. Math.Max still gives a valid range such as "A2:A2".
                dynamic coluna = ws.Range[$"{ObterLetraColuna(c)}2:{ObterLetraColuna(c)}{Math.Max(linhas, 2)}"];
                if (IsColunaMonetaria(cabecalho[c - 1])) coluna.NumberFormat = "#,##0.00";
                else if (IsColunaData(cabecalho[c - 1])) FormatarColunaData(coluna);
                else coluna.NumberFormat = "@";
            }

            // All rows, header included, are written in a single COM call from the 2D array.
            ws.Range[ws.Cells[1, 1], ws.Cells[linhas, cols]].Value = matriz;

            dynamic cab = ws.Range[ws.Cells[1, 1], ws.Cells[1, cols]];
            cab.Font.Bold = true;
            // The header fill is an RGB colour converted to the OLE colour value that Excel
            // expects.
            cab.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
            cab.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            // Any failure in AutoFilter or AutoFit is swallowed, so the sheet keeps its data even
            // if this styling fails.
            try { ws.Range[ws.Cells[1, 1], ws.Cells[linhas, cols]].AutoFilter(); } catch { }
            try { ws.Columns.AutoFit(); } catch { }
        }

        /// <summary>
        /// All properties start as empty strings, so an instance built without setting them holds
        /// no nulls.
        /// </summary>
        private class Produto0200
        {
            public string CodItem { get; set; } = "";
            public string DescrItem { get; set; } = "";
            public string CodBarra { get; set; } = "";
            public string Ncm { get; set; } = "";
            public string Cest { get; set; } = "";
            public string TipoItem { get; set; } = "";
            public string UnidInv { get; set; } = "";
        }
    }
}
