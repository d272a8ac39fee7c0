/*
 * Shows a modal dialog that lists ledger accounts passed in by the caller, lets the user narrow
 * them with a text search, and hands back the chosen account. The constructor stores the list,
 * builds every control with a header filled from the company record, and then fills the grid. Each
 * change to the search box rebuilds the filtered list and refills the grid; each grid row carries
 * its account object in its Tag. Double-clicking a row or pressing the confirm button leads to
 * ConfirmarSelecao, which sets ContaSelecionada and closes the dialog with OK. The caller then
 * reads ContaSelecionada and IncluirFilhas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LorleNia.UI
{
    public class frmSelecionarContaECD : Form
    {
        /// <summary>
        /// Full account list, assigned only in the constructor; every filter starts again from it.
        /// </summary>
        private List<ContaRazaoItem> _todasContas;
        /// <summary>
        /// Accounts currently shown, in the same order as the grid rows; ConfirmarSelecao checks
        /// the row index against its count.
        /// </summary>
        private List<ContaRazaoItem> _contasFiltradas;

        /// <summary>
        /// Set only by ConfirmarSelecao, so it stays null when the dialog is cancelled or closed
        /// without a choice.
        /// </summary>
        public ContaRazaoItem ContaSelecionada { get; private set; }
        /// <summary>
        /// Reads the checkbox each time it is called, so it gives the state at that moment; the
        /// checkbox starts checked.
        /// </summary>
        public bool IncluirFilhas => chkIncluirFilhas.Checked;

        public frmSelecionarContaECD(List<ContaRazaoItem> contas, Auditorias.EmpresaECD emp)
        {
            // A null list becomes an empty one, so the header count and the filter never hit null.
            _todasContas = contas ?? new List<ContaRazaoItem>();
            // Starts as a copy of the full list so that every account is shown before the user
            // types anything.
            _contasFiltradas = new List<ContaRazaoItem>(_todasContas);

            // Must run before AtualizarGrid, which needs dgvContas to exist; the header also reads
            // _todasContas.Count, so the list must be assigned first.
            InicializarComponentes(emp);
            AtualizarGrid();
        }

        private Panel pnlHeader;
        private Label lblTitulo;
        private Label lblEmpresa;
        private Label lblDadosFiscais;
        private Label lblBusca;
        private TextBox txtBusca;
        private DataGridView dgvContas;
        private Panel pnlFooter;
        private CheckBox chkIncluirFilhas;
        private Button btnConfirmar;
        private Button btnCancelar;

        /// <summary>
        /// Expects a non-null emp, whose fields fill the header labels.
        /// </summary>
        private void InicializarComponentes(Auditorias.EmpresaECD emp)
        {
            this.Text = "8.2 Livro Razão da ECD - Seleção de Conta";
            this.Size = new Size(920, 650);
            this.MinimumSize = new Size(800, 520);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            this.BackColor = Color.White;

            Color azEscEdea = ColorTranslator.FromHtml("#0B251F");
            Color verMnt = ColorTranslator.FromHtml("#00E599");
            Color cinza = ColorTranslator.FromHtml("#CBD5E1");
            Color offWhite = ColorTranslator.FromHtml("#F8FAFC");
            Color zebra = ColorTranslator.FromHtml("#E6FBF3");

            // --- Header ---
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 85,
                BackColor = azEscEdea,
                Padding = new Padding(15, 8, 15, 8)
            };

            lblTitulo = new Label
            {
                Text = "8.2 LIVRO RAZÃO CONTÁBIL - EMPRESA DECLARANTE DA ECD",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(15, 8)
            };

            // Formatting is done once here; the label keeps the resulting text.
            string cnpjFmt = FormatarCnpj(emp.Cnpj);
            // With Municipio "X" and Uf "Y" this gives "X/Y"; with an empty Municipio only the Uf
            // is shown.
            string localFmt = !string.IsNullOrEmpty(emp.Municipio) ? $"{emp.Municipio}/{emp.Uf}" : emp.Uf;
            lblEmpresa = new Label
            {
                Text = $"{emp.RazaoSocial}  •  CNPJ: {cnpjFmt}  •  IE: {emp.Ie}  •  {localFmt}",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = verMnt,
                AutoSize = true,
                Location = new Point(15, 33)
            };

            // The N0 format adds group separators from the current culture, so 1234 accounts show
            // as "1,234" in an English culture.
            lblDadosFiscais = new Label
            {
                Text = $"Período: {emp.DtIni} a {emp.DtFin}  |  Escrituração: {emp.FormaEscrituracao} ({emp.FinalidadeEscrituracao})  |  {_todasContas.Count:N0} contas carregadas",
                Font = new Font("Segoe UI", 8.75f, FontStyle.Italic),
                ForeColor = ColorTranslator.FromHtml("#94A3B8"),
                AutoSize = true,
                Location = new Point(15, 57)
            };

            pnlHeader.Controls.Add(lblTitulo);
            pnlHeader.Controls.Add(lblEmpresa);
            pnlHeader.Controls.Add(lblDadosFiscais);

            // --- Top Painel de Filtros ---
            Panel pnlFiltros = new Panel
            {
                Dock = DockStyle.Top,
                Height = 55,
                Width = this.ClientSize.Width, // a largura do form antes dos filhos ancorados à direita
                BackColor = offWhite,
                Padding = new Padding(15, 10, 15, 10)
            };

            lblBusca = new Label
            {
                Text = "Filtrar por Código ou Nome da Conta:",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = azEscEdea,
                Location = new Point(15, 16),
                AutoSize = true
            };

            // Anchored on the right, so the box stretches when the form is resized.
            txtBusca = new TextBox
            {
                Location = new Point(265, 13),
                Width = 620,
                Font = new Font("Segoe UI", 10f),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Every keystroke refilters and rebuilds the whole grid.
            txtBusca.TextChanged += (s, e) => FiltrarContas();

            pnlFiltros.Controls.Add(lblBusca);
            pnlFiltros.Controls.Add(txtBusca);

            // --- DataGridView ---
            dgvContas = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                GridColor = cinza,
                EnableHeadersVisualStyles = false,
                Font = new Font("Segoe UI", 9.25f)
            };

            dgvContas.ColumnHeadersDefaultCellStyle.BackColor = azEscEdea;
            dgvContas.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvContas.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            dgvContas.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgvContas.ColumnHeadersHeight = 32;
            dgvContas.RowTemplate.Height = 24;
            dgvContas.AlternatingRowsDefaultCellStyle.BackColor = offWhite;
            dgvContas.DefaultCellStyle.SelectionBackColor = zebra;
            dgvContas.DefaultCellStyle.SelectionForeColor = azEscEdea;

            // Column order must match the argument order of Rows.Add in AtualizarGrid, because
            // values are placed by position.
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colCodigo", HeaderText = "Código", Width = 135 });
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNivel", HeaderText = "Nível", Width = 55, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colTipo", HeaderText = "Tipo", Width = 85, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDescricao", HeaderText = "Nome da Conta Contábil", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNatureza", HeaderText = "Grupo", Width = 95 });
            // N2 takes effect because SaldoInicial is added as a double; a string value would be
            // shown unformatted.
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSaldoIni", HeaderText = "Saldo Anterior", Width = 125, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" } });
            dgvContas.Columns.Add(new DataGridViewTextBoxColumn { Name = "colIndDc", HeaderText = "D/C", Width = 45, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });

            // A RowIndex of -1 means the column header, so double-clicking a header does not
            // confirm.
            dgvContas.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) ConfirmarSelecao(); };

            // --- Footer ---
            pnlFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Width = this.ClientSize.Width,
                BackColor = offWhite,
                Padding = new Padding(15, 10, 15, 10)
            };

            chkIncluirFilhas = new CheckBox
            {
                Text = "Incluir lançamentos das contas filhas/analíticas (quando selecionar conta Sintética)",
                Checked = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = azEscEdea,
                AutoSize = true,
                Location = new Point(15, 18)
            };

            btnConfirmar = new Button
            {
                Text = "Gerar Livro Razão",
                Size = new Size(150, 36),
                BackColor = azEscEdea,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(585, 12)
            };
            btnConfirmar.FlatAppearance.BorderSize = 0;
            btnConfirmar.Click += (s, e) => ConfirmarSelecao();

            // Its DialogResult of Cancel closes the modal dialog with no handler, leaving
            // ContaSelecionada null.
            btnCancelar = new Button
            {
                Text = "Cancelar",
                Size = new Size(95, 36),
                BackColor = Color.White,
                ForeColor = ColorTranslator.FromHtml("#64748B"),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(745, 12),
                DialogResult = DialogResult.Cancel
            };
            btnCancelar.FlatAppearance.BorderColor = cinza;

            pnlFooter.Controls.Add(chkIncluirFilhas);
            pnlFooter.Controls.Add(btnConfirmar);
            pnlFooter.Controls.Add(btnCancelar);

            // Ordem de empilhamento
            this.Controls.Add(dgvContas);
            // Docking is laid out starting with the control added last, so the footer takes the
            // bottom and the header the top. The filters then sit below the header, and the grid,
            // added first, fills what remains.
            this.Controls.Add(pnlFiltros);
            this.Controls.Add(pnlHeader);
            this.Controls.Add(pnlFooter);

            // Makes Enter in the search box act like the confirm button, and Esc like Cancel.
            this.AcceptButton = btnConfirmar;
            this.CancelButton = btnCancelar;

            // Focus is set once the form is visible, so the user can type a search at once.
            this.Shown += (s, e) => txtBusca.Focus();
        }

        /// <summary>
        /// Case-insensitive substring match on code and description. For example, "caixa" matches a
        /// description of "Caixa Geral". An empty or all-space term restores the full list.
        /// </summary>
        private void FiltrarContas()
        {
            string termo = txtBusca.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(termo))
            {
                // A new list is built rather than reusing _todasContas, so the filtered list never
                // shares the full list's reference.
                _contasFiltradas = new List<ContaRazaoItem>(_todasContas);
            }
            else
            {
                // Nivel is compared with the lowered term as is; level values are matched on their
                // text.
                _contasFiltradas = _todasContas.Where(c => 
                    (c.Codigo.ToLower().Contains(termo)) || 
                    (c.Descricao.ToLower().Contains(termo)) ||
                    (c.Nivel.Contains(termo))
                ).ToList();
            }
            // The grid is refilled even when the result is empty, which leaves it with no rows.
            AtualizarGrid();
        }

        private void AtualizarGrid()
        {
            // Clearing first stops rows from an earlier filter from staying in the grid.
            dgvContas.Rows.Clear();
            foreach (var cta in _contasFiltradas)
            {
                int idx = dgvContas.Rows.Add(
                    cta.Codigo,
                    cta.Nivel,
                    cta.Tipo,
                    cta.Descricao,
                    cta.NaturezaDesc,
                    cta.SaldoInicial,
                    cta.IndDcInicial
                );

                // The row keeps its own account, so a selection returns that object without
                // looking it up by index.
                dgvContas.Rows[idx].Tag = cta;
                // The match is exact, accent included; any other Tipo text keeps the regular font.
                if (cta.Tipo == "Sintética")
                {
                    dgvContas.Rows[idx].DefaultCellStyle.Font = new Font("Segoe UI", 9.25f, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Uses the grid's current row, which is set both by a double-click and by moving through
        /// the grid before pressing the button.
        /// </summary>
        private void ConfirmarSelecao()
        {
            // An empty grid has no current row, so the user gets a warning and the dialog stays
            // open.
            if (dgvContas.CurrentRow == null || dgvContas.CurrentRow.Index < 0)
            {
                MessageBox.Show("Por favor, selecione uma conta contábil na tabela.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int idx = dgvContas.CurrentRow.Index;
            // If the index is outside the filtered list, nothing happens and the dialog stays
            // open.
            if (idx >= 0 && idx < _contasFiltradas.Count)
            {
                ContaSelecionada = (ContaRazaoItem)dgvContas.CurrentRow.Tag;
                // Setting DialogResult is what makes ShowDialog return OK to the caller.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        /// <summary>
        /// Removes every non-digit and formats the result only when exactly 14 digits remain. For
        /// example, "12345678000195" becomes "12.345.678/0001-95". Converting to UInt64 drops
        /// leading zeros, but the zero placeholders in the format put them back.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            // A blank or whitespace value yields an empty string.
            if (string.IsNullOrWhiteSpace(cnpj)) return "";
            string d = new string(cnpj.Where(char.IsDigit).ToArray());
            if (d.Length == 14)
                return Convert.ToUInt64(d).ToString(@"00\.000\.000\/0000\-00");
            // Any other digit count returns the input exactly as given.
            return cnpj;
        }
    }

    /// <summary>
    /// Data holder for one account row. Its strings default to empty, so the filter and the grid
    /// get no null from fields that are never set.
    /// </summary>
    public class ContaRazaoItem
    {
        public string Codigo { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string ContaSuperior { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Tipo { get; set; } = ""; // Analítica / Sintética
        public string CodNat { get; set; } = "";
        public string NaturezaDesc { get; set; } = "";
        public double SaldoInicial { get; set; } = 0;
        /// <summary>
        /// The debit/credit indicator starts as "D" unless the creator sets it.
        /// </summary>
        public string IndDcInicial { get; set; } = "D";
    }
}
