/*
 * Turns off AutoFilter on each worksheet of the workbook active in the Excel host, counts the
 * sheets where it was on, and reports that count in a message box.
 */
using System;
using System.Windows.Forms;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        public static void LimparFiltrosTodasAbas()
        {
            try
            {
                dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                // With no workbook open the method returns without showing any message.
                if (wb == null) return;

                int removidos = 0;
                foreach (dynamic ws in wb.Worksheets)
                {
                    try
                    {
                        // A sheet whose filter state can't be read or cleared is skipped and not
                        // counted, and the loop goes on.
                        if (ws.AutoFilterMode)
                        {
                            ws.AutoFilterMode = false;
                            removidos++;
                        }
                    }
                    catch { }
                }
                MessageBox.Show($"Filtros removidos em {removidos} aba(s).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors outside the per-sheet handling are logged and shown to the user instead
                // of being rethrown.
                Logger.LogError(ex, "Erro ao limpar filtros das abas.");
                MessageBox.Show("Erro ao limpar filtros: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
