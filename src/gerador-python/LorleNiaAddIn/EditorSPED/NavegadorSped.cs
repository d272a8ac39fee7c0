/*
 * Removes the add-in's record worksheets, those whose names start with "Reg_", from the active
 * workbook, and maps a record sheet name to the sheet of its parent record. The cleanup finds the
 * matching sheets, asks the user to confirm, and then deletes them with screen updating and alerts
 * turned off. The finally block turns alerts back on and restores the saved screen-updating
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    static partial class NavegadorSped
    {
        public static void LimparAbasEditorSped()
        {
            try
            {
                dynamic excel = ExcelDnaUtil.Application;
                dynamic wb = excel.ActiveWorkbook;
                // With no workbook open the method returns without showing any message.
                if (wb == null) return;

                // Sheets are collected before any deletion, so the Worksheets collection is not
                // changed while it is being enumerated.
                var sheetsToDelete = new List<dynamic>();
                foreach (dynamic ws in wb.Worksheets)
                {
                    // The prefix check is case-sensitive, so a sheet named "reg_X" is kept.
                    if (ws.Name.ToString().StartsWith("Reg_"))
                        sheetsToDelete.Add(ws);
                }

                if (sheetsToDelete.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Não há abas de registro (Reg_*) para remover.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                if (System.Windows.Forms.MessageBox.Show($"Deseja remover todas as {sheetsToDelete.Count} aba(s) do Editor SPED (Reg_*) desta pasta de trabalho?", "Confirmar Limpeza", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;

                bool screenUpdating = excel.ScreenUpdating;
                excel.ScreenUpdating = false;
                excel.DisplayAlerts = false;
                try
                {
                    // Excel cannot delete a workbook's last worksheet, so if every worksheet
                    // matches, a blank one is added first. For example, with 3 sheets that all
                    // match, one is added, 3 are deleted, and 1 remains.
                    if (sheetsToDelete.Count == wb.Worksheets.Count)
                    {
                        wb.Worksheets.Add();
                    }

                    foreach (var sheet in sheetsToDelete)
                    {
                        sheet.Delete();
                    }
                }
                finally
                {
                    excel.DisplayAlerts = true;
                    excel.ScreenUpdating = screenUpdating;
                }

                System.Windows.Forms.MessageBox.Show("Abas do Editor SPED removidas com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // If an error happens partway through the loop, sheets already deleted stay
                // deleted.
                Logger.LogError(ex, "Erro ao limpar abas Reg_*.");
                System.Windows.Forms.MessageBox.Show("Erro ao limpar abas: " + ex.Message, "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns null for any name not listed, parent sheets included. Reg_C197 maps to Reg_C195,
        /// which in turn maps to Reg_C100, so finding the top-level parent takes two calls.
        /// </summary>
        private static string ResolverAbaPai(string sheetName)
        {
            switch (sheetName)
            {
                case "Reg_C170":
                case "Reg_C175":
                case "Reg_C190":
                case "Reg_C195":
                case "Reg_C101":
                case "Reg_C110":
                case "Reg_C140":
                    return "Reg_C100";
                case "Reg_C197": return "Reg_C195";
                case "Reg_C141": return "Reg_C140";
                case "Reg_A170": return "Reg_A100";
                case "Reg_D190":
                case "Reg_D101":
                case "Reg_D105":
                    return "Reg_D100";
                case "Reg_C810":
                case "Reg_C850":
                    return "Reg_C800";
                case "Reg_0205":
                case "Reg_0220":
                    return "Reg_0200";
                case "Reg_0175": return "Reg_0150";
                default: return null;
            }
        }
    }
}
