/*
 * Formats values into fixed-width fields and starts the IPI refund sheet generation from the
 * active Excel workbook. Before calling ProcessarSpedDaPlanilha, the entry point confirms that a
 * workbook is open and has a worksheet named Reg_0000, stopping with a warning otherwise; any
 * exception is logged and shown in an error dialog.
 */
using System;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        private static string FormatString(object val, int length, bool padLeftZero = false, bool blankIfEmpty = false)
        {
            string str = val?.ToString() ?? "";
            // Strips dots, slashes and hyphens so masked numbers become plain digits, e.g.
            // "1.2/3-4" becomes "1234".
            str = str.Trim().Replace(".", "").Replace("/", "").Replace("-", "");

            // Checked before padLeftZero, so when both flags are set an empty value gives spaces,
            // not zeros.
            if (string.IsNullOrEmpty(str) && blankIfEmpty) return new string(' ', length);
            if (string.IsNullOrEmpty(str) && padLeftZero) return new string('0', length);

            if (str.Length > length) str = str.Substring(0, length);

            // With length 5, "42" becomes "00042" when zero-padded, otherwise "42" followed by
            // three spaces.
            return padLeftZero ? str.PadLeft(length, '0') : str.PadRight(length, ' ');
        }

        private static string FormatReais(object val, int length)
        {
            string valStr = val?.ToString() ?? "0";
            double v = Math.Round(ParseDouble(valStr), 2);
            // Removing the point turns reais into cents: 12.5 becomes "12.50", then "1250", padded
            // to the left with zeros; longer results are not cut.
            string strVal = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "");
            return strVal.PadLeft(length, '0');
        }

        public static void ExecutarGeradorPerDcompIPI()
        {
            try
            {
                dynamic excelApp = ExcelDnaUtil.Application;
                dynamic wb = excelApp.ActiveWorkbook;
                if (wb == null)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhuma planilha aberta. Importe o SPED Fiscal primeiro.", "Aviso", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Buscar Reg_0000 no SPED Fiscal (Aba Reg_0000)
                bool temAbaSped = false;
                foreach (dynamic ws in wb.Worksheets)
                {
                    // The sheet name comparison is exact and case-sensitive.
                    if (ws.Name == "Reg_0000") { temAbaSped = true; break; }
                }

                if (!temAbaSped)
                {
                    System.Windows.Forms.MessageBox.Show("Aba 'Reg_0000' não encontrada. Certifique-se de que o SPED Fiscal foi importado no Editor SPED.", "Aviso", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                ProcessarSpedDaPlanilha(excelApp, wb);
            }
            catch (System.Exception ex)
            {
                LorleNia.Utils.Logger.LogError(ex, "Erro ao gerar Planilha PerDcomp Ressarcimento IPI");
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro ao gerar a planilha: " + ex.Message, "Erro", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
