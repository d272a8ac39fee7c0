using ExcelDna.Integration;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoLoteFiscalContrib
    {
        private static bool IsColunaMonetaria(string col) =>
            col.Contains("_VL_") || col.Contains("_BC_") || col.StartsWith("VL_") || col.StartsWith("PARC_") ||
            col == "VL_SRV" || col == "VL_OPR" || col == "VL_RED_BC";

        private static bool IsColunaData(string col) =>
            col.StartsWith("DT_") || col == "DATA" || col.EndsWith("_DATA");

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
            if (val.Length == 8 && long.TryParse(val, out _) && DateTime.TryParseExact(val, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            if (DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            
            // 2. Fallbacks lentos e tolerantes
            if (DateTime.TryParse(val, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out dt)) return true;
            
            return false;
        }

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
            if (TryParseDoubleUniversal(valor, out double res)) return res;
            return 0.0;
        }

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
