/*
 * Provides number parsing and formatting helpers, the column header lists for records 1001, 1100,
 * 1500 and 1990, and an in-memory row type for credit records. The header arrays give column
 * order, and ItemCreditoBloco1 holds one credit row whose properties follow the 1100/1500 column
 * order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBloco1
    {
        /// <summary>
        /// Never throws: blank, null or unparsable text all yield 0, so a real zero and a failed
        /// parse look the same to callers.
        /// </summary>
        private static double ParseDoubleSafe(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return 0;
            v = v.Trim();
            // Float style allows no thousands separators, so under a comma-decimal culture "12.5"
            // fails here and falls through.
            if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double a)) return a;
            // Turns dots into commas and retries with the current culture, so "12.5" under a
            // comma-decimal culture parses as 12.5.
            if (double.TryParse(v.Replace(".", ","), out double b)) return b;
            // Last attempt reads dots as decimal points regardless of the current culture.
            if (double.TryParse(v.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double c)) return c;
            return 0;
        }

        /// <summary>
        /// F2 writes no group separators, so 1234.5 becomes "1234,50" when the culture uses a dot.
        /// </summary>
        private static string FormatValor(double v) => v.ToString("F2").Replace(".", ",");

        public static string[] ObterCabecalho1001() => new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "IND_MOV" };
        public static string[] ObterCabecalho1100() => new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "PER_APU_CRED", "ORIG_CRED", "CNPJ_SUC", "COD_CRED", "VL_CRED_APU", "VL_CRED_EXT_APU", "VL_TOT_CRED_APU", "VL_CRED_DESC_PA_ANT", "VL_CRED_PER_PA_ANT", "VL_CRED_DCOMP_PA_ANT", "SD_CRED_DISP_EFD", "VL_CRED_DESC_EFD", "VL_CRED_PER_EFD", "VL_CRED_DCOMP_EFD", "VL_CRED_TRANS", "VL_CRED_OUT", "SLD_CRED_FIM" };
        /// <summary>
        /// Same column list as record 1100.
        /// </summary>
        public static string[] ObterCabecalho1500() => new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "PER_APU_CRED", "ORIG_CRED", "CNPJ_SUC", "COD_CRED", "VL_CRED_APU", "VL_CRED_EXT_APU", "VL_TOT_CRED_APU", "VL_CRED_DESC_PA_ANT", "VL_CRED_PER_PA_ANT", "VL_CRED_DCOMP_PA_ANT", "SD_CRED_DISP_EFD", "VL_CRED_DESC_EFD", "VL_CRED_PER_EFD", "VL_CRED_DCOMP_EFD", "VL_CRED_TRANS", "VL_CRED_OUT", "SLD_CRED_FIM" };
        public static string[] ObterCabecalho1990() => new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "QTD_LIN_1" };

        /// <summary>
        /// Defaults describe a 1100 row with origin "01" and code "101" and all amounts at zero.
        /// </summary>
        public class ItemCreditoBloco1
        {
            public string IdSped { get; set; } = "";
            public string IdRegistro { get; set; } = "";
            public string IdPai { get; set; } = "";
            public string Reg { get; set; } = "1100";
            public string PerApuCred { get; set; } = "";
            public string OrigCred { get; set; } = "01";
            public string CnpjSuc { get; set; } = "";
            public string CodCred { get; set; } = "101";
            public double VlCredApu { get; set; } = 0;
            public double VlCredExtApu { get; set; } = 0;
            public double VlTotCredApu { get; set; } = 0;
            public double VlCredDescPaAnt { get; set; } = 0;
            public double VlCredPerPaAnt { get; set; } = 0;
            public double VlCredDcompPaAnt { get; set; } = 0;
            public double SdCredDispEfd { get; set; } = 0;
            public double VlCredDescEfd { get; set; } = 0;
            public double VlCredPerEfd { get; set; } = 0;
            public double VlCredDcompEfd { get; set; } = 0;
            public double VlCredTrans { get; set; } = 0;
            public double VlCredOut { get; set; } = 0;
            public double SldCredFim { get; set; } = 0;
        }
    }
}
