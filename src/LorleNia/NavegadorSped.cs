/*
 * Lets the user pick a worksheet of the active Excel workbook from a filterable list and then
 * activates that sheet. The sheet names are read once into a list. A modal form then shows them,
 * and the local Filtrar rebuilds the visible list from that snapshot on every text change. Closing
 * the form with OK passes the selected name to FindSheet, and the sheet it returns is activated.
 * Any exception is logged and shown to the user in a message box.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using LorleNia.Utils;
using ExcelDna.Integration;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        public static void AbrirNavegadorAbas()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;

                // With no open workbook, the user gets a warning and no form is built.
                if (wb == null)
                {
                    Msg("Nenhuma pasta de trabalho aberta.", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }

                var todasAbas = new List<string>();
                foreach (dynamic ws in wb.Worksheets)
                {
                    // Names that are null or empty are skipped, so every list entry is a non-empty
                    // string.
                    string nome = ws.Name?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(nome)) todasAbas.Add(nome);
                }

                // The form is created before the inner try, so its finally can dispose it even if
                // building or showing the dialog throws.
                var form = new Form
                {
                    Text = "Navegador Rápido de Abas",
                    Width = 360,
                    Height = 460,
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    StartPosition = FormStartPosition.CenterParent,
                    MinimumSize = new Size(300, 320),
                };

                try
                {
                    var lblInfo = new Label
                    {
                        Text = "Digite para filtrar (ex: C170, 0200, NFe):",
                        Left = 12,
                        Top = 10,
                        Width = 320
                    };

                    var txtBusca = new TextBox
                    {
                        Left = 12,
                        Top = 32,
                        Width = 320,
                        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                    };

                    var lista = new ListBox
                    {
                        Left = 12,
                        Top = 62,
                        Width = 320,
                        Height = 310,
                        Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                        Font = new System.Drawing.Font("Segoe UI", 9.5f)
                    };

                    var btnOk = new Button
                    {
                        Text = "Ir para Aba",
                        Left = 148,
                        Top = 380,
                        Width = 90,
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                        DialogResult = DialogResult.OK
                    };

                    var btnCancel = new Button
                    {
                        Text = "Fechar",
                        Left = 242,
                        Top = 380,
                        Width = 90,
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                        DialogResult = DialogResult.Cancel
                    };

                    // The list is always rebuilt from the full snapshot. The match is a
                    // case-insensitive substring test, since both sides are upper-cased and the
                    // search is trimmed. For example, typing " c170 " becomes "C170" and matches a
                    // sheet named "Reg_C170". An empty search shows every sheet.
                    void Filtrar()
                    {
                        lista.Items.Clear();
                        var busca = txtBusca.Text?.ToUpper().Trim() ?? "";

                        var filtrados = todasAbas
                            .Where(a => string.IsNullOrEmpty(busca) || a.ToUpper().Contains(busca))
                            .ToList();

                        lista.Items.AddRange(filtrados.Cast<object>().ToArray());
                        // The first match is preselected so OK or Enter has a target. When nothing
                        // matches, nothing is selected and OK activates nothing.
                        if (lista.Items.Count > 0) lista.SelectedIndex = 0;
                    }

                    txtBusca.TextChanged += (s, ev) => Filtrar();

                    txtBusca.KeyDown += (s, ev) =>
                    {
                        // The Down key moves focus into the list at its first item. Suppressing
                        // the key press stops the text box from also handling it.
                        if (ev.KeyCode == Keys.Down && lista.Items.Count > 0)
                        {
                            lista.Focus();
                            lista.SelectedIndex = 0;
                            ev.Handled = true;
                            ev.SuppressKeyPress = true;
                        }
                        else if (ev.KeyCode == Keys.Enter && lista.Items.Count > 0)
                        {
                            // Setting DialogResult on the modal form closes it with OK, using
                            // whatever item is currently selected.
                            form.DialogResult = DialogResult.OK;
                        }
                    };

                    lista.DoubleClick += (s, ev) => form.DialogResult = DialogResult.OK;

                    // This first call fills the list before the form is shown.
                    Filtrar();

                    form.Controls.AddRange(new Control[] { lblInfo, txtBusca, lista, btnOk, btnCancel });
                    // Enter and Esc map to these buttons, whose DialogResult values close the
                    // form.
                    form.AcceptButton = btnOk;
                    form.CancelButton = btnCancel;

                    // Dono externo para centralizar no Excel e garantir topmost correto
                    System.Windows.Forms.IWin32Window owner =
                        (ExcelDnaUtil.WindowHandle != IntPtr.Zero)
                            ? new ExcelWindowOwner()
                            : null;

                    // An owner window is passed only when Excel reports a non-zero window handle.
                    // The pattern match also rejects a null selection.
                    if ((owner != null ? form.ShowDialog(owner) : form.ShowDialog()) == DialogResult.OK && lista.SelectedItem is string abaDest)
                    {
                        // If FindSheet returns null, nothing is activated and no message is shown.
                        dynamic aDest = FindSheet(wb, abaDest);
                        if (aDest != null)
                        {
                            aDest.Activate();
                        }
                    }
                }
                finally
                {
                    // ShowDialog does not dispose the form, so it is disposed here.
                    form?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dynamic COM calls also reach this handler.
                Logger.LogError(ex, "Erro no Navegador de Abas.");
                Msg("Erro ao abrir Navegador de Abas: " + ex.Message, MessageBoxIcon.Error, MessageBoxButtons.OK);
            }
        }
    }
}
