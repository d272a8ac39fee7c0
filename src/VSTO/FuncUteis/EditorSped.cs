using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LorleNia.EditorSPED
{
    internal class OpcoesImportacaoSped
    {
        public string PeriodoMMAAAA { get; set; } = "";
        public bool IgnorarEmissoesProprias { get; set; }
    }

    internal class OpcoesExportacaoSped
    {
        public bool OmitirC170EmissaoPropria { get; set; }
        public bool OmitirC140 { get; set; }
    }
    internal static class FormOpcoesSped
    {
        public static OpcoesImportacaoSped MostrarOpcoesImportacao(string titulo)
        {
            using (var f = new Form())
            {
                f.Text = titulo;
                f.Width = 420;
                f.Height = 215;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;

                var lblPeriodo = new Label() { Text = "Filtrar por período (MMAAAA - opcional):", Left = 18, Top = 18, Width = 360 };
                var txtPeriodo = new TextBox() { Left = 18, Top = 42, Width = 140, MaxLength = 6 };
                new ToolTip().SetToolTip(txtPeriodo, "Ex: 012026");

                var chkIgnorarPropria = new CheckBox()
                {
                    Text = "Ignorar documentos de emissão própria (IND_EMIT = 0)",
                    Left = 18,
                    Top = 80,
                    Width = 370,
                    Checked = false // padrão: não ignora (mantém comportamento atual)
                };

                var lblAviso = new Label()
                {
                    Text = "Deixe em branco/desmarcado para importar o arquivo completo.",
                    Left = 18,
                    Top = 108,
                    Width = 370,
                    ForeColor = Color.DimGray,
                    Font = new Font(SystemFonts.DefaultFont.FontFamily, 8)
                };

                var btnOk = new Button() { Text = "Importar", Left = 210, Top = 138, Width = 85, DialogResult = DialogResult.OK };
                var btnCancelar = new Button() { Text = "Cancelar", Left = 303, Top = 138, Width = 85, DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { lblPeriodo, txtPeriodo, chkIgnorarPropria, lblAviso, btnOk, btnCancelar });
                f.AcceptButton = btnOk;
                f.CancelButton = btnCancelar;

                if (f.ShowDialog() != DialogResult.OK) return null;

                string periodo = new string(txtPeriodo.Text.Trim().Where(char.IsDigit).ToArray());
                if (!string.IsNullOrEmpty(periodo) && periodo.Length != 6)
                {
                    MessageBox.Show("Período inválido. Informe 6 dígitos no formato MMAAAA (ou deixe vazio).", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                return new OpcoesImportacaoSped
                {
                    PeriodoMMAAAA = periodo,
                    IgnorarEmissoesProprias = chkIgnorarPropria.Checked
                };
            }
        }

        public static OpcoesExportacaoSped MostrarOpcoesExportacao(string titulo, bool isFiscal)
        {
            using (var f = new Form())
            {
                f.Text = titulo;
                f.Width = 430;
                f.Height = isFiscal ? 195 : 165;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;

                var chkC170 = new CheckBox()
                {
                    Text = "Omitir itens (C170) de notas de emissão própria (regra PVA)",
                    Left = 18,
                    Top = 20,
                    Width = 385,
                    Checked = false,
                    Visible = isFiscal
                };

                var chkC140 = new CheckBox() 
                { 
                    Text = "Omitir registro C140 e filhos (C141 - Faturas)", 
                    Left = 18, 
                    Top = isFiscal ? 52 : 22, 
                    Width = 385, 
                    Checked = false 
                };

                var lblAviso = new Label()
                {
                    Text = "O Bloco 9 (9900 e totalizadores) será recalculado automaticamente.",
                    Left = 18,
                    Top = isFiscal ? 86 : 56,
                    Width = 385,
                    ForeColor = Color.DimGray,
                    Font = new Font(SystemFonts.DefaultFont.FontFamily, 8)
                };

                var btnOk = new Button() { Text = "Exportar", Left = 220, Top = isFiscal ? 116 : 86, Width = 85, DialogResult = DialogResult.OK };
                var btnCancelar = new Button() { Text = "Cancelar", Left = 313, Top = isFiscal ? 116 : 86, Width = 85, DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { chkC170, chkC140, lblAviso, btnOk, btnCancelar });
                f.AcceptButton = btnOk;
                f.CancelButton = btnCancelar;

                if (f.ShowDialog() != DialogResult.OK) return null;

                return new OpcoesExportacaoSped
                {
                    OmitirC170EmissaoPropria = isFiscal && chkC170.Checked,
                    OmitirC140 = chkC140.Checked
                };
            }
        }
    }                    
}
