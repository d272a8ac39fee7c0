/*
 * Activation dialog that shows the equipment ID and current subscription status and sends a typed
 * key to LicenseManager.Ativar. It closes with OK only when the server confirms the key; after a
 * refusal it stays open so the user can try again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorleNia.Licenciamento
{
    /// <summary>Janela de ativação: chave de licença, status da assinatura e ID do equipamento.</summary>
    public class frmAtivacao : Form
    {
        private readonly TextBox txtChave;
        private readonly Label lblStatus;

        public frmAtivacao()
        {
            Text = "LorleNia - Ativação do Suplemento";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 200);

            Controls.Add(new Label { Text = "ID do equipamento:", Location = new Point(15, 18), AutoSize = true });
            // The ID is the first 8 bytes of a SHA-256 hash of the machine name, user name and OS
            // platform, shown as 16 hex characters. The user can read it but not edit it.
            Controls.Add(new TextBox { Name = "txtEquipamento", Text = LicenseManager.ObterIdEquipamento(), ReadOnly = true, Location = new Point(150, 15), Width = 270 });
            Controls.Add(new Label { Text = "Status da assinatura:", Location = new Point(15, 53), AutoSize = true });
            // Shows the status as it is when the form opens. BtnAtivar_Click refreshes it after
            // each attempt.
            lblStatus = new Label { Name = "lblStatus", Text = LicenseManager.StatusAssinatura, Location = new Point(150, 53), AutoSize = true };
            Controls.Add(lblStatus);
            Controls.Add(new Label { Text = "Chave de licença:", Location = new Point(15, 88), AutoSize = true });
            txtChave = new TextBox { Name = "txtChave", Location = new Point(150, 85), Width = 270 };
            Controls.Add(txtChave);

            var btnAtivar = new Button { Text = "Ativar", Location = new Point(240, 150), Width = 85 };
            var btnFechar = new Button { Text = "Fechar", Location = new Point(335, 150), Width = 85, DialogResult = DialogResult.Cancel };
            btnAtivar.Click += BtnAtivar_Click;
            Controls.Add(btnAtivar);
            Controls.Add(btnFechar);
            AcceptButton = btnAtivar;
            CancelButton = btnFechar;
        }

        /// <summary>
        /// A blank key is rejected before any network call is made. Any other text is sent, and
        /// Ativar trims it itself.
        /// </summary>
        private void BtnAtivar_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtChave.Text))
            {
                MessageBox.Show("Informe a chave de licença.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The call blocks the form until the server replies or its 15-second timeout runs out.
            // The key file is written only when the reply confirms the key.
            bool ok = LicenseManager.Ativar(txtChave.Text, out string mensagem);
            // Ativar resets the status to "Não ativada" before it tries, so a refused key also
            // updates the label.
            lblStatus.Text = LicenseManager.StatusAssinatura;
            MessageBox.Show(ok ? "Licença ativada com sucesso." : "Licença recusada. " + mensagem, "LorleNia - Licença",
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (ok) DialogResult = DialogResult.OK;
        }
    }
}
