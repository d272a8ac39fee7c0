/*
 * Holds the tax-rule record used by the audit class, plus two shared helpers. One turns an IBGE
 * municipality code into a Brazilian state abbreviation, and one reads numbers written with either
 * a comma or a dot as the decimal mark. ExcecoesCFOP is a static table of PIS and COFINS CST and
 * rate strings under a string key.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite; 

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacao
    {
        /// <summary>
        /// Every field is a string that starts as "", so a field that is never set reads as empty
        /// text rather than null.
        /// </summary>
        public class RegraTributaria
        {
            public string NCM { get; set; } = "";
            public string CEST { get; set; } = "";
            public string CodigoProduto { get; set; } = "";
            public string CNPJ { get; set; } = "";
            public string Operacao { get; set; } = "";
            public string UFDestino { get; set; } = "";
            public string CFOP { get; set; } = "";
            public string CFOP_Padrao { get; set; } = "";
            public string CST_ICMS { get; set; } = "";
            public string Aliquota_ICMS { get; set; } = "";
            public string Aliquota_MVA_ST { get; set; } = "";
            public string Reducao_BC { get; set; } = "";
            public string CST_IPI { get; set; } = "";
            public string Aliquota_IPI { get; set; } = "";
            public string CST_PIS { get; set; } = "";
            public string Aliquota_PIS { get; set; } = "";
            public string CST_COFINS { get; set; } = "";
            public string Aliquota_COFINS { get; set; } = "";
            public string Observacao { get; set; } = "";
            
            public string Calcular_ST { get; set; } = "";
            public string Calcular_Antecipacao { get; set; } = "";
            public string Aliquota_Interna { get; set; } = "";
        }

        /// <summary>
        /// Starts empty, and as a static field a single instance is shared by all code in the
        /// class.
        /// </summary>
        public static Dictionary<string, (string PIS_CST, string PIS_Aliq, string COFINS_CST, string COFINS_Aliq)> ExcecoesCFOP = new Dictionary<string, (string, string, string, string)>();

        private static string ObterUfPorIbge(string codMun)
        {
            // Null, empty or one-character codes return "" here, which keeps Substring from
            // throwing.
            if (string.IsNullOrEmpty(codMun) || codMun.Length < 2) return "";
            // Only the first two digits decide the state, so any code beginning "35" returns "SP".
            switch (codMun.Substring(0, 2))
            {
                case "11": return "RO"; case "12": return "AC"; case "13": return "AM"; case "14": return "RR";
                case "15": return "PA"; case "16": return "AP"; case "17": return "TO"; case "21": return "MA";
                case "22": return "PI"; case "23": return "CE"; case "24": return "RN"; case "25": return "PB";
                case "26": return "PE"; case "27": return "AL"; case "28": return "SE"; case "29": return "BA";
                case "31": return "MG"; case "32": return "ES"; case "33": return "RJ"; case "35": return "SP";
                case "41": return "PR"; case "42": return "SC"; case "43": return "RS"; case "50": return "MS";
                case "51": return "MT"; case "52": return "GO"; case "53": return "DF";
                // Unlisted prefixes return "", the same result as invalid input, so callers cannot
                // tell the two apart.
                default: return "";
            }
        }

        private static double ParseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            // Dots become commas before the pt-BR parse, so "12.5" becomes "12,5" and parses as
            // 12.5.
            if (double.TryParse(value.Replace(".", ","), NumberStyles.Float, CultureInfo.GetCultureInfo("pt-BR"), out double d)) return d;
            // Reached only when the pt-BR parse fails; if this also fails, 0 is returned, the same
            // as for blank input.
            if (double.TryParse(value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double d2)) return d2;
            return 0;
        }
    }
}
