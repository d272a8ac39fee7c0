/*
 * Activates a worksheet in the active Excel workbook picked by text, reporting problems through
 * message boxes. One pass over the sheets keeps three candidates: an exact name match, the first
 * name equal to "Reg_" plus the text, and the first name containing the text. The best of these is
 * activated.
 */
using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        private static DialogResult Msg(string texto, MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // A zero handle means there is no Excel window to pass as owner, so the box is shown
            // without one.
            if (ExcelDnaUtil.WindowHandle != IntPtr.Zero)
                return MessageBox.Show(new ExcelWindowOwner(), texto, "LorleNia", buttons, icon);
            return MessageBox.Show(texto, "LorleNia", buttons, icon);
        }

        public static void IrParaAbaPorTexto(string texto)
        {
            try
            {
                var alvo = (texto ?? "").Trim();
                if (string.IsNullOrEmpty(alvo)) return;
                dynamic excel = ExcelDnaUtil.Application;
                var wb = excel.ActiveWorkbook;
                if (wb == null) { Msg("Nenhuma pasta de trabalho aberta.", MessageBoxIcon.Warning); return; }

                dynamic ehExato = null;
                dynamic ehSemPrefixo = null;
                dynamic contemAlvo = null;
                foreach (var ws in wb.Worksheets)
                {
                    dynamic w = ws;
                    string nome = w.Name?.ToString() ?? "";
                    // An exact match outranks both other kinds, so the scan can stop here.
                    if (nome.Equals(alvo, StringComparison.OrdinalIgnoreCase)) { ehExato = ws; break; }
                    if (ehSemPrefixo == null && nome.Equals("Reg_" + alvo, StringComparison.OrdinalIgnoreCase)) ehSemPrefixo = ws;
                    if (contemAlvo == null && nome.IndexOf(alvo, StringComparison.OrdinalIgnoreCase) >= 0) contemAlvo = ws;
                }
                // For example, with text "C100" and sheets "X_C100" then "Reg_C100", the substring
                // candidate is "X_C100", but "Reg_C100" wins.
                var encontrada = ehExato ?? ehSemPrefixo ?? contemAlvo;
                if (encontrada != null)
                    ((dynamic)encontrada).Activate();
                else
                    Msg("Nenhuma aba encontrada para '" + alvo + "'.");
            }
            catch (Exception ex) { Logger.LogError(ex, "Erro ao navegar para aba por texto."); Msg("Erro ao ir para aba: " + ex.Message, MessageBoxIcon.Error); }
        }
    }
}
