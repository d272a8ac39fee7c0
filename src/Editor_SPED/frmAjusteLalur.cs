/*
 * Form that appends one LALUR or LACS adjustment to the Reg_ sheets of the active workbook. The
 * constructor fills the period list from the Reg_M030 sheet. Lancar checks the input, takes a new
 * ID above every ID_Registro already used, and writes the M300/M350 row through Acrescentar.
 * Depending on IND_RELACAO it then writes one or two child rows that point back to that row. After
 * a successful entry the form closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.EditorSPED
{
    /// <summary>Assistente de lançamento de adições, exclusões e compensações no LALUR/LACS (Bloco M da ECF):
    /// acrescenta às abas Reg_ da ECF importada o M300 (IRPJ) ou M350 (CSLL) de um período do M030 e,
    /// conforme o IND_RELACAO, a conta da parte B (M305/M355) e/ou a conta contábil (M310/M360).</summary>
    public class frmAjusteLalur : Form
    {
        private readonly ComboBox cboPeriodo = new ComboBox { Name = "cboPeriodo", DropDownStyle = ComboBoxStyle.DropDownList, Left = 160, Top = 12, Width = 290 };
        private readonly RadioButton rbIrpj = new RadioButton { Name = "rbIrpj", Text = "IRPJ - LALUR (M300)", Left = 160, Top = 40, Width = 145, Checked = true };
        private readonly RadioButton rbCsll = new RadioButton { Name = "rbCsll", Text = "CSLL - LACS (M350)", Left = 305, Top = 40, Width = 145 };
        private readonly TextBox txtCodigo, txtDescricao, txtTipoLancamento, txtIndRelacao, txtValor, txtHistorico, txtContaParteB, txtContaContabil, txtCentroCusto, txtIndValorConta;
        /// <summary>
        /// Stays index-aligned with cboPeriodo.Items, because both are filled in the same loop.
        /// Lancar reads this list with the combo's SelectedIndex.
        /// </summary>
        private readonly List<string[]> periodos = new List<string[]>(); // ID_SPED e ID_Registro de cada M030

        public frmAjusteLalur()
        {
            Text = "Lançar Ajuste LALUR / LACS (ECF)";
            Width = 480; Height = 470;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;

            Controls.Add(new Label { Text = "Período (M030):", Left = 12, Top = 15, Width = 145 });
            Controls.AddRange(new Control[] { cboPeriodo, rbIrpj, rbCsll });
            txtCodigo = Campo("txtCodigo", "Código (tabela dinâmica):", 2);
            txtDescricao = Campo("txtDescricao", "Descrição:", 3);
            txtTipoLancamento = Campo("txtTipoLancamento", "Tipo (A/E/P/L):", 4, "A");
            txtIndRelacao = Campo("txtIndRelacao", "IND_RELACAO (1 a 4):", 5, "2");
            txtValor = Campo("txtValor", "Valor:", 6);
            txtHistorico = Campo("txtHistorico", "Histórico:", 7);
            txtContaParteB = Campo("txtContaParteB", "Conta parte B (1 e 3):", 8);
            txtContaContabil = Campo("txtContaContabil", "Conta contábil (2 e 3):", 9);
            txtCentroCusto = Campo("txtCentroCusto", "Centro de custo:", 10);
            txtIndValorConta = Campo("txtIndValorConta", "Natureza na conta (D/C):", 11, "D");

            var btnOk = new Button { Text = "Lançar", Left = 270, Top = 390, Width = 85 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 365, Top = 390, Width = 85, DialogResult = DialogResult.Cancel };
            btnOk.Click += (s, e) => Lancar();
            Controls.AddRange(new Control[] { btnOk, btnCancelar });
            AcceptButton = btnOk;
            CancelButton = btnCancelar;

            // With no workbook open, m030 stays null and the loop does not run. The combo then
            // stays empty, and Lancar refuses to post.
            dynamic wb = ExcelDnaUtil.Application.ActiveWorkbook;
            object[,] m030 = wb == null ? null : ObterDadosAba(wb, "Reg_M030");
            // Row 1 is the header, so data starts at row 2. Columns 5 to 7 only build the display
            // text.
            for (int r = 2; m030 != null && r <= m030.GetUpperBound(0); r++)
            {
                periodos.Add(new[] { m030[r, 1]?.ToString() ?? "", m030[r, 2]?.ToString() ?? "" });
                cboPeriodo.Items.Add($"{m030[r, 5]} a {m030[r, 6]} ({m030[r, 7]})");
            }
            if (cboPeriodo.Items.Count > 0) cboPeriodo.SelectedIndex = 0;
        }

        private TextBox Campo(string nome, string rotulo, int linha, string valor = "")
        {
            // linha 0 is the period row and linha 1 is the radio-button row, so fields start at
            // linha 2. For example, linha 2 puts the label at Top 75 and the box at Top 72.
            Controls.Add(new Label { Text = rotulo, Left = 12, Top = 15 + linha * 30, Width = 145 }); // uma linha abaixo: a 2ª é a do IRPJ/CSLL
            var txt = new TextBox { Name = nome, Text = valor, Left = 160, Top = 12 + linha * 30, Width = 290 };
            Controls.Add(txt);
            return txt;
        }

        private void Lancar()
        {
            string ind = txtIndRelacao.Text.Trim();
            if (cboPeriodo.SelectedIndex < 0)
            {
                MessageBox.Show("Nenhum período (Reg_M030) encontrado. Importe a ECF antes de lançar o ajuste.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // IND_RELACAO must be exactly one character from 1 to 4. Longer input such as "12"
            // fails the length check even though "1234" contains it.
            if (txtCodigo.Text.Trim() == "" || txtValor.Text.Trim() == "" || ind.Length != 1 || !"1234".Contains(ind))
            {
                MessageBox.Show("Informe o código, o valor e o IND_RELACAO (1 a 4).", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            dynamic wb = ExcelDnaUtil.Application.ActiveWorkbook;
            string reg = rbCsll.Checked ? "M350" : "M300";
            string idSped = periodos[cboPeriodo.SelectedIndex][0], idM030 = periodos[cboPeriodo.SelectedIndex][1];
            // The new IDs are 10 above the largest ID_Registro on any Reg_ sheet. idAjuste keeps
            // the parent ID while id moves on for the children.
            int id = MaiorIdRegistro(wb) + 10, idAjuste = id;
            string valor = ((double)ParseToDouble(txtValor.Text.Trim())).ToString("0.00", new System.Globalization.CultureInfo("pt-BR")), natureza = txtIndValorConta.Text.Trim(); // como os importados: "1.250,75" -> "1250,75"

            Acrescentar(wb, reg, idSped, id, idM030, txtCodigo.Text.Trim(), txtDescricao.Text.Trim(), txtTipoLancamento.Text.Trim(), ind, valor, txtHistorico.Text.Trim());
            // For example, if the largest ID is 480, the M300 row gets 490. With IND_RELACAO 3 the
            // M305 row gets 500 and the M310 row gets 510, and both carry 490 as ID_Pai. With 4,
            // only the M300 row is written.
            if (ind == "1" || ind == "3")
                Acrescentar(wb, reg == "M300" ? "M305" : "M355", idSped, id += 10, idAjuste.ToString(), txtContaParteB.Text.Trim(), valor, natureza);
            // The account-line field order is: account, cost centre, value, nature. This order
            // must match the layout columns that follow REG.
            if (ind == "2" || ind == "3")
                Acrescentar(wb, reg == "M300" ? "M310" : "M360", idSped, id += 10, idAjuste.ToString(), txtContaContabil.Text.Trim(), txtCentroCusto.Text.Trim(), valor, natureza);

            MessageBox.Show($"Ajuste lançado no {(reg == "M300" ? "LALUR (M300)" : "LACS (M350)")}. Exporte a ECF para gerar o arquivo.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes a modal form and reports success to the caller. It is
            // reached only after every row is written.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns 0 when no Reg_ sheet holds a numeric ID. The first entry in an empty workbook
        /// then gets ID 10.
        /// </summary>
        private static int MaiorIdRegistro(dynamic wb)
        {
            int maior = 0;
            foreach (dynamic ws in wb.Worksheets)
            {
                string nome = ws.Name;
                object[,] dados = nome.StartsWith("Reg_") ? ObterDadosAba(wb, nome) : null;
                // Column 2 is ID_Registro. Cells that are not integers, such as the header or
                // blanks, are skipped.
                for (int r = 2; dados != null && r <= dados.GetUpperBound(0); r++)
                    if (int.TryParse(dados[r, 2]?.ToString(), out int id) && id > maior) maior = id;
            }
            return maior;
        }

        // Acrescenta uma linha (ID_SPED, ID_Registro, ID_Pai, REG, campos...) à aba Reg_<reg>, criando-a com o layout da ECF se faltar.
        private static void Acrescentar(dynamic wb, string reg, string idSped, int id, string idPai, params string[] campos)
        {
            dynamic ws = null;
            // The sheet name is compared exactly. If several sheets match, the last one wins.
            foreach (dynamic w in wb.Worksheets) if ((string)w.Name == "Reg_" + reg) ws = w;
            if (ws == null)
            {
                ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                ws.Name = "Reg_" + reg;
                // The header is three ID columns followed by the manual's field names for the
                // record. If the record is not in the manual, only "REG" follows the ID columns.
                EditorSpedECF.ExtrairCamposDoManual().TryGetValue(reg, out string[] nomes);
                string[] cabecalho = new[] { "ID_SPED", "ID_Registro", "ID_Pai" }.Concat(nomes ?? new[] { "REG" }).ToArray();
                for (int c = 0; c < cabecalho.Length; c++) ws.Cells[1, c + 1].Value = cabecalho[c];
            }
            string[] valores = new[] { idSped, id.ToString(), idPai, reg }.Concat(campos).ToArray();
            // 11 is Excel's xlCellTypeLastCell. The new row goes just below the last cell Excel
            // counts as used on the sheet.
            int linha = (int)ws.Cells.SpecialCells(11).Row + 1;
            // The row is formatted as text before any value is written. This keeps values such as
            // leading-zero codes or "1250,75" from being converted by Excel.
            ws.Range[ws.Cells[linha, 1], ws.Cells[linha, valores.Length]].NumberFormat = "@";
            for (int c = 0; c < valores.Length; c++) ws.Cells[linha, c + 1].Value = valores[c];
        }
    }
}
