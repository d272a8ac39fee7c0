/*
 * Helpers for the PIS/COFINS audit of fiscal XML items, which hold each item's declared values
 * beside its audited ones. The helpers turn loose cell or XML values into numbers, dates,
 * two-digit CST codes and percentage rates, and turn column numbers into spreadsheet letters.
 * Header lookup goes through MapaColunas: each alias is normalized by NormalizarNome and looked up
 * first as an exact key, then as a substring of a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        /// <summary>
        /// One row per document item, with the CST, rate and value of PIS and COFINS kept twice: as
        /// read (Original) and as recomputed (Auditado/Auditada), so the two can be compared.
        /// </summary>
        private class ItemXmlFiscal 
        {
            public bool IsSaida { get; set; }
            public string Chave { get; set; }
            public string Tipo { get; set; }
            public string Numero { get; set; }
            public DateTime? DataEmissao { get; set; }
            public DateTime? PrimeiroDiaMes { get; set; }
            public string MesAno { get; set; }
            public string CnpjCpf { get; set; }
            public string Uf { get; set; }
            public string Status { get; set; }
            public string Item { get; set; }
            public string Codigo { get; set; }
            public string EAN { get; set; }
            public string Descricao { get; set; }
            public string Ncm { get; set; }
            public string Cfop { get; set; }
            public string UCom { get; set; }
            public double Qtd { get; set; }
            public double VlUnit { get; set; }
            public double VlFrete { get; set; }
            public double VlItem { get; set; }
            public double VlDesc { get; set; }
            public double VlIcms { get; set; }
            public double VlIcmsSt { get; set; }
            public double VlIcmsStRet { get; set; }
            public double VlDifal { get; set; }
            public string CstPisOriginal { get; set; }
            public double AliqPisOriginal { get; set; }
            public double VlPisOriginal { get; set; }
            public string CstPisAuditado { get; set; }
            public double AliqPisAuditada { get; set; }
            public double VlBcPisAuditado { get; set; }
            public double VlPisAuditado { get; set; }
            public string CstCofinsOriginal { get; set; }
            public double AliqCofinsOriginal { get; set; }
            public double VlCofinsOriginal { get; set; }
            public string CstCofinsAuditado { get; set; }
            public double AliqCofinsAuditada { get; set; }
            public double VlBcCofinsAuditado { get; set; }
            public double VlCofinsAuditado { get; set; }
            public string NaturezaReceita { get; set; }
            public string OrigemRegra { get; set; }
        }

        /// <summary>
        /// Converts a 1-based column number to letters, e.g. 28: remainder 27 % 26 = 1 gives "B",
        /// then colNumber becomes 1, remainder 0 gives "A", so the result is "AB".
        /// </summary>
        private static string ObterLetraColuna(int colNumber) 
        {
            string colLetter = string.Empty;
            while (colNumber > 0) 
            {
                // Subtracting 1 first makes the scheme bijective, so 26 is "Z" rather than "A0".
                int remainder = (colNumber - 1) % 26;
                colLetter = (char)(65 + remainder) + colLetter;
                colNumber = (int)((colNumber - 1) / 26);
            }
            return colLetter;
        }

        private static DateTime? ParseDataSafe(object val)
        {
            if (val == null) return null;

            // Cells may arrive as DateTime, as an OLE Automation serial (double) or as text, and
            // the time part is always dropped.
            if (val is DateTime dt)
            {
                return dt.Date;
            }

            if (val is double d)
            {
                try 
                {
                    return DateTime.FromOADate(d).Date;
                } 
                catch 
                { 
                }
            }

            string strVal = val.ToString().Trim();
            if (string.IsNullOrEmpty(strVal)) return null;

            string[] formatos = {
                "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyy/MM/dd",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss.fffzzz"
            };

            if (DateTime.TryParseExact(strVal, formatos, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dtRes))
            {
                return dtRes.Date;
            }

            // This fallback uses the current culture, unlike the exact formats above.
            if (DateTime.TryParse(strVal, out DateTime dtFallback))
            {
                return dtFallback.Date;
            }

            return null;
        }

        private static string FormatarCst(string val)
        {
            // Blank input defaults to "01"; "1" becomes "01", "501" becomes "50", and input with
            // no digits comes back empty.
            if (string.IsNullOrWhiteSpace(val)) return "01";
            string digits = Regex.Replace(val, @"[^\d]", "");
            if (digits.Length == 1) return "0" + digits;
            if (digits.Length >= 2) return digits.Substring(0, 2);
            return digits;
        }

        private static double ParseAliquota(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0.0;
            double doubleVal = ParseDouble(val);
            // Normalizes rates that come scaled, e.g. 3000 or 30000 for 3,00%
            if (doubleVal == 3000 || doubleVal == 30000) return 3.0;
            // The table above maps known scaled rates exactly; the branches below cover other
            // values, e.g. 2000 becomes 2.0, 18000 becomes 1.8 and 165 becomes 1.65, while 10000
            // falls in the /1000 branch as 10.
            if (doubleVal == 650 || doubleVal == 6500) return 0.65;
            if (doubleVal == 1650 || doubleVal == 16500) return 1.65;
            if (doubleVal == 7600 || doubleVal == 76000) return 7.6;

            if (doubleVal >= 1000)
            {
                if (doubleVal > 10000)
                {
                    doubleVal = (doubleVal / 10000.0);
                }
                else
                {
                    doubleVal = (doubleVal / 1000.0);
                }
            }
            else if (doubleVal > 100)
            {
                doubleVal = (doubleVal / 100.0);
            }
            return doubleVal;
        }

        /// <summary>
        /// Numeric types pass through unchanged; text that fails to parse yields 0.0 rather than an
        /// error.
        /// </summary>
        private static double ParseDouble(object val)
        {
            if (val == null) return 0.0;
            
            if (val is double d) return d;
            if (val is int i) return i;
            if (val is decimal dec) return (double)dec;

            string strVal = val.ToString().Trim();
            if (string.IsNullOrEmpty(strVal)) return 0.0;

            strVal = strVal.Replace("R$", "").Replace("%", "").Trim();
            
            // Brazilian format check
            if (strVal.Contains(",") && strVal.Contains("."))
            {
                // Whichever separator comes last is the decimal one: "1.234,56" becomes "1234.56"
                // and "1,234.56" becomes "1234.56".
                if (strVal.IndexOf(",") > strVal.IndexOf("."))
                {
                    strVal = strVal.Replace(".", "").Replace(",", ".");
                }
                else
                {
                    strVal = strVal.Replace(",", "");
                }
            }
            else if (strVal.Contains(","))
            {
                // A lone comma is taken as decimal, "1,65" becomes "1.65"; a lone dot is left
                // alone, so "1.234" parses as 1.234.
                strVal = strVal.Replace(",", ".");
            }

            if (double.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return 0.0;
        }

        /// <summary>
        /// Wraps the header-to-index dictionary; the lookup takes it by ref, so the struct is not
        /// copied on each call.
        /// </summary>
        private struct MapaColunas { public Dictionary<string, int> colMap; }

        private static int ObterIndiceColuna(string[] aliases, ref MapaColunas mapa)
        {
            // Aliases are tried in order, and each tries an exact match before any substring
            // match, so an earlier alias wins even through a partial match.
            foreach (var alias in aliases)
            {
                string normalizado = NormalizarNome(alias);
                if (mapa.colMap.TryGetValue(normalizado, out int idx)) return idx;
                
                foreach (var kvp in mapa.colMap)
                {
                    // With several keys containing the alias, the one returned is the first in
                    // dictionary enumeration order.
                    if (kvp.Key.Contains(normalizado)) return kvp.Value;
                }
            }
            // -1 means no alias matched any header.
            return -1;
        }
    }
}
