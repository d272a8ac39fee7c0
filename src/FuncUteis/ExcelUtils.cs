/*
 * Static helpers for an Excel add-in that works through late-bound COM objects. They read a
 * worksheet's used block into a 1-based object array, build a lookup from that array, write a new
 * formatted sheet, and convert raw SPED-style text into numbers, dates and CNPJ display form.
 * ObterDadosAba feeds BuildIndOperDict. The parse and format helpers stand alone and return 0 or
 * the input instead of throwing.
 */
namespace LorleNia.FuncUteis
{
    public static partial class ExcelUtils
    {
        public static string GetColLetter(int col)
        {
            string cs = "";
            // Subtracting 1 before each step gives letters with no zero digit. For example, 28
            // gives 27%26=1 ('B'), then col=27/26=1 ('A'), so the result is "AB". Zero or a
            // negative column gives "".
            for (; col > 0; col = (col - 1) / 26)
            {
                char c = (char)('A' + (col - 1) % 26);
                cs = c + cs;
            }
            return cs;
        }

        public static object[,] ObterDadosAba(dynamic workbook, string nomeAba) {
            dynamic target = null;
            foreach (var ws in workbook.Worksheets) {
                if (ws.Name == nomeAba) { target = ws; break; }
            }
            if (target == null) return null;

            // The last used cell sets the bottom-right corner of the block read from A1.
            int maxR = (int)target.Cells.SpecialCells(11).Row; // xlCellTypeLastCell
            int maxC = (int)target.Cells.SpecialCells(11).Column;

            if (maxR < 2) return null; // Header only or empty

            // Because the guard ensures at least two rows, Value returns a 1-based 2D array rather
            // than a single value.
            return target.Range[target.Cells[1, 1], target.Cells[maxR, maxC]].Value;
        }

        /// <summary>Aba Reg_ criada fora do editor: os campos do layout (Layout_SPED_Contribuicao.txt) após o REG, na linha 1.</summary>
        public static void EscreverCabecalhoLayout(dynamic ws, string nomeAba)
        {
            // Substring(4) drops the "Reg_" prefix to find the register. Field 0 (REG) is skipped,
            // and field c goes to column c+4, so field 1 lands in column E.
            if (LorleNia.EditorSPED.EditorSpedContribuicao.ExtrairCamposDoManual().TryGetValue(nomeAba.Substring(4), out string[] campos))
                for (int c = 1; c < campos.Length; c++) ws.Cells[1, c + 4].Value = campos[c];
        }

        public static double ParseDouble(string value) {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            // With a comma, dots are treated as thousand separators, so "1.234,56" becomes
            // 1234.56. Without a comma, the next line keeps the dot as the decimal point, so
            // "1234.56" also gives 1234.56.
            if (value.Contains(",") && double.TryParse(value.Replace(".", "").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r)) return r;
            if (double.TryParse(value.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r2)) return r2;
            return 0;
        }

        public static string FormatDataSped(string d)
        {
            if (string.IsNullOrWhiteSpace(d)) return "";
            d = d.Trim();
            // Eight digits in day-month-year order become slashed form. Unlike FormatDate, input
            // is trimmed first and empty input becomes "".
            if (d.Length == 8) return $"{d.Substring(0, 2)}/{d.Substring(2, 2)}/{d.Substring(4, 4)}";
            return d;
        }

        public static double ParseDoubleSafe(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return 0;
            if (v.Contains(",") && double.TryParse(v.Replace(".", "").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double res1)) return res1;
            // Same as ParseDouble except that the fallback uses NumberStyles.Any, which also
            // accepts forms such as parentheses for negatives.
            if (double.TryParse(v.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res2)) return res2;
            return 0;
        }

        public static object ParseToDouble(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0.0;
            // Dots are always removed, so "1.5" parses as 15. The result is a boxed double.
            if (double.TryParse(val.Replace(".", "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res)) return res;
            return 0.0;
        }

        public static string FormatDate(string d)
        {
            if (string.IsNullOrWhiteSpace(d) || d.Length != 8) return d;
            return d.Substring(0, 2) + "/" + d.Substring(2, 2) + "/" + d.Substring(4, 4);
        }

        public static string FormatCNPJ(string c)
        {
            if (string.IsNullOrWhiteSpace(c) || c.Length != 14) return c;
            // For example, "11222333444455" becomes "11.222.333/4444-55".
            return c.Substring(0, 2) + "." + c.Substring(2, 3) + "." + c.Substring(5, 3) + "/" + c.Substring(8, 4) + "-" + c.Substring(12, 2);
        }

        /// <summary>
        /// Pré-processa uma aba para um dicionário ID SPED -> IND_OPER.
        /// Colunas: B=ID SPED, E=IND_OPER
        /// </summary>
        public static Dictionary<string, string> BuildIndOperDict(dynamic wbAtivo, string sheetName)
        {
            // Lookups ignore case. A duplicate ID keeps the IND_OPER of its last row.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, sheetName);
                if (dados == null) return result;

                int linhas = dados.GetLength(0);
                // Row 1 is the header, and the array is 1-based, so the loop runs to linhas
                // inclusive.
                for (int i = 2; i <= linhas; i++)
                {
                    string idRegistro = dados.GetLength(1) >= 2 ? dados[i, 2]?.ToString()?.Trim() ?? "" : "";
                    // A missing column E or an empty cell defaults to "0".
                    string indOper = dados.GetLength(1) >= 5 ? dados[i, 5]?.ToString()?.Trim() ?? "0" : "0";
                    if (!string.IsNullOrEmpty(idRegistro))
                        result[idRegistro] = indOper;
                }
            }
            catch { }
            // Any failure returns whatever entries were collected before it.
            return result;
        }

        public static void CriarPlanilhaComDados(string nomeAba, string[] cabecalhos, object[,] dados)
        {
            dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();
            foreach (dynamic w in wb.Worksheets)
            {
                // Alerts are turned off so the deletion prompt does not block. Removing the old
                // sheet frees the name for the new one.
                if (w.Name == nomeAba) { app.DisplayAlerts = false; w.Delete(); app.DisplayAlerts = true; break; }
            }
            dynamic ws = wb.Worksheets.Add();
            ws.Name = nomeAba;

            for (int c = 0; c < cabecalhos.Length; c++) ws.Cells[1, c + 1].Value = cabecalhos[c];
            // All rows are written in one assignment from row 2, sized by the rows of dados and
            // the header count.
            ws.Range[ws.Cells[2, 1], ws.Cells[dados.GetLength(0) + 1, cabecalhos.Length]].Value = dados;

            dynamic cabecalho = ws.Range[ws.Cells[1, 1], ws.Cells[1, cabecalhos.Length]];
            cabecalho.Font.Bold = true;
            cabecalho.Font.Color = LorleNia.Utils.EstiloRelatorioDorririo.CorBranco;
            cabecalho.Interior.Color = LorleNia.Utils.EstiloRelatorioDorririo.CorVerdeEscuro;
            ws.Columns.AutoFit();
        }
    }
}
