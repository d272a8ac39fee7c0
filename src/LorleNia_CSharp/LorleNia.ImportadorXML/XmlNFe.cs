/*
 * Maps NF-e event type codes to Portuguese descriptions and converts XML numeric text, which uses
 * a dot decimal separator, into comma-decimal strings and doubles under the pt-BR culture.
 */
using ExcelDna.Integration;
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.IO.Compression;

namespace LorleNia.ImportadorXML
{
    internal static partial class XmlNFe
    {
        private static string ObterDescricaoEvento(string tpEvento)
        {
            // Any code not listed, including null or empty, yields an empty string.
            return tpEvento switch
            {
                "110110" => "Carta de Correção",
                "110111" => "Cancelamento",
                "110112" => "Cancelamento fora do prazo",
                "210200" => "Confirmação da Operação",
                "210210" => "Ciência da Operação",
                "210220" => "Desconhecimento da Operação",
                "210240" => "Operação não Realizada",
                _ => ""
            };
        }

        public static string GetNum(XElement? el)
        {
            // A missing element gives an empty string rather than "0".
            if (el == null) return "";
            return el.Value.Replace(".", ",");
        }

        // Parse para valores monetarios/quantidades de XML (ponto como separador decimal):
        // - retorna 0 em string vazia/invalida
        public static double ParseDbl(string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0;
            // The dot becomes a comma because pt-BR reads the comma as the decimal mark, so
            // "1234.56" becomes "1234,56" and parses to 1234.56.
            if (double.TryParse(val.Replace(".", ","), NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out double dblRes))
                return dblRes;
            return 0;
        }
    }
}
