/*
 * Defines the shared data shapes, number helpers and column header lists for the M-block PIS and
 * COFINS records (M100, M105, M200, M210, M500, M505, M600, M610). ItemTributo holds one tax
 * line's rate, bases, value and classification codes, and AjusteBlocoM holds one adjustment amount
 * with its indicator. ParseDoubleSafe turns text into a double without throwing. FormatValor and
 * FormatAliq write numbers with a comma decimal separator. Every header array starts with the same
 * four identification columns, ID_SPED, ID_Registro, ID_Pai and REG, followed by the record's own
 * fields.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        // ======================
        //  TIPOS
        // ======================

        public class ItemTributo
        {
            public string IdSped { get; set; } = "";
            public double Aliquota { get; set; }
            public double ReceitaBruta { get; set; }
            public double BaseCalculo { get; set; }
            public double ValorTributo { get; set; }
            /// <summary>
            /// Non-empty defaults ("01" here and "0" for IndOrigCred) mean a newly built item
            /// already carries these codes when none is assigned.
            /// </summary>
            public string NatBcCred { get; set; } = "01";
            public string Cst { get; set; } = "";
            public string Descricao { get; set; } = "";
            public string Cfop { get; set; } = "";
            public string IndOrigCred { get; set; } = "0";
        }

        public class AjusteBlocoM
        {
            public string IdSped { get; set; } = "";
            public double Valor { get; set; }
            /// <summary>
            /// Defaults to "1" when the indicator is not set.
            /// </summary>
            public string IndicadorAjuste { get; set; } = "1";
        }

        // ======================
        //  HELPERS
        // ======================

        private static double ParseDoubleSafe(string v)
        {
            // Null, empty or whitespace input yields 0 rather than a parse failure.
            if (string.IsNullOrWhiteSpace(v)) return 0;
            v = v.Trim();
            // Attempts run from strictest to loosest, and the first success wins. Under a culture
            // whose decimal separator is a comma, "12.5" fails here, because Float does not accept
            // the dot as a group separator, and then succeeds as 12.5 on the next line once the
            // dot becomes a comma.
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.CurrentCulture, out var n)) return n;
            if (double.TryParse(v.Replace(".", ","), NumberStyles.Float, CultureInfo.CurrentCulture, out n)) return n;
            // NumberStyles.Any with the invariant culture also accepts thousands separators, a
            // currency symbol and parentheses once commas become dots.
            if (double.TryParse(v.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out n)) return n;
            if (double.TryParse(v, out n)) return n;
            // Any text that no attempt can read is silently treated as 0.
            return 0;
        }

        private static string FormatValor(double v)
        {
            // "F2" rounds to two decimals with no group separators, so under a dot-decimal culture
            // 1234.5 becomes "1234.50" and then "1234,50".
            return v.ToString("F2").Replace(".", ",");
        }

        private static string FormatAliq(double v)
        {
            // Same as FormatValor but with four decimals, so 1.65 becomes "1,6500" under a
            // dot-decimal culture.
            return v.ToString("F4").Replace(".", ",");
        }

        // ======================
        //  CABECALHOS
        // ======================

        public static string[] ObterCabecalhoM100()
        {
            // A new array is built on every call, so callers may change the result without
            // affecting later calls.
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_CRED", "IND_CRED_ORI",
                "VL_BC_PIS", "ALIQ_PIS", "QUANT_BC_PIS", "ALIQ_PIS_QUANT", "VL_CRED",
                "VL_AJUS_ACRES", "VL_AJUS_REDUC", "VL_CRED_DIFER", "VL_CRED_DISP",
                "IND_DESC_CRED", "VL_CRED_DESC", "SLD_CRED"
            };
        }

        public static string[] ObterCabecalhoM105()
        {
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "NAT_BC_CRED", "CST_PIS",
                "VL_BC_PIS_TOT", "VL_BC_PIS_CUM", "VL_BC_PIS_NC", "VL_BC_PIS",
                "QUANT_BC_PIS_TOT", "QUANT_BC_PIS", "DESC_CRED"
            };
        }

        public static string[] ObterCabecalhoM200()
        {
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG",
                "VL_TOT_CONT_NC_PER", "VL_TOT_CRED_DESC", "VL_TOT_CRED_DESC_ANT",
                "VL_TOT_CONT_NC_DEV", "VL_RET_NC", "VL_OUT_DED_NC", "VL_CONT_NC_REC",
                "VL_TOT_CONT_CUM_PER", "VL_RET_CUM", "VL_OUT_DED_CUM",
                "VL_CONT_CUM_REC", "VL_TOT_CONT_REC"
            };
        }

        public static string[] ObterCabecalhoM210()
        {
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_CONT", "VL_REC_BRT",
                "VL_BC_CONT", "VL_AJUS_ACRES_BC_PIS", "VL_AJUS_REDUC_BC_PIS", "VL_BC_CONT_AJUST",
                "ALIQ_PIS", "QUANT_BC_PIS", "ALIQ_PIS_QUANT", "VL_CONT_APUR", "VL_AJUS_ACRES",
                "VL_AJUS_REDUC", "VL_CONT_DIFER", "VL_CONT_DIFER_ANT", "VL_CONT_PER"
            };
        }

        public static string[] ObterCabecalhoM500()
        {
            // Same column layout as M100, with the PIS field names replaced by COFINS names.
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_CRED", "IND_CRED_ORI",
                "VL_BC_COFINS", "ALIQ_COFINS", "QUANT_BC_COFINS", "ALIQ_COFINS_QUANT", "VL_CRED",
                "VL_AJUS_ACRES", "VL_AJUS_REDUC", "VL_CRED_DIFER", "VL_CRED_DISP",
                "IND_DESC_CRED", "VL_CRED_DESC", "SLD_CRED"
            };
        }

        public static string[] ObterCabecalhoM505()
        {
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "NAT_BC_CRED", "CST_COFINS",
                "VL_BC_COFINS_TOT", "VL_BC_COFINS_CUM", "VL_BC_COFINS_NC", "VL_BC_COFINS",
                "QUANT_BC_COFINS_TOT", "QUANT_BC_COFINS", "DESC_CRED"
            };
        }

        public static string[] ObterCabecalhoM600()
        {
            // This array is identical to the M200 header.
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG",
                "VL_TOT_CONT_NC_PER", "VL_TOT_CRED_DESC", "VL_TOT_CRED_DESC_ANT",
                "VL_TOT_CONT_NC_DEV", "VL_RET_NC", "VL_OUT_DED_NC", "VL_CONT_NC_REC",
                "VL_TOT_CONT_CUM_PER", "VL_RET_CUM", "VL_OUT_DED_CUM",
                "VL_CONT_CUM_REC", "VL_TOT_CONT_REC"
            };
        }

        public static string[] ObterCabecalhoM610()
        {
            return new[] {
                "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_CONT", "VL_REC_BRT",
                "VL_BC_CONT", "VL_AJUS_ACRES_BC_COFINS", "VL_AJUS_REDUC_BC_COFINS", "VL_BC_CONT_AJUST",
                "ALIQ_COFINS", "QUANT_BC_COFINS", "ALIQ_COFINS_QUANT", "VL_CONT_APUR", "VL_AJUS_ACRES",
                "VL_AJUS_REDUC", "VL_CONT_DIFER", "VL_CONT_DIFER_ANT", "VL_CONT_PER"
            };
        }
    }
}
