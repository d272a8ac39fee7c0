/*
 * A Windows Forms dialog that gathers SPED Fiscal text files, optional earlier reimbursement
 * spreadsheets, an optional local XML folder and an optional supplier code mapping, along with
 * CST/CFOP filters and portal settings, and then runs an ICMS-ST reimbursement calculation. When
 * the user clicks Execute, the form builds a RessarcimentoConfig from the inputs. A Task.Run then
 * extracts ST entries and eligible exits from the SPED files, loads prior consumption and the
 * mapping, fetches the documents for every distinct access key through PortalDfConsultaService,
 * and passes everything to MotorRessarcimentoIN22.Calcular. Back on the UI thread, the result is
 * written to Excel and summarized in the log and a message box. Log and AtualizarProgresso marshal
 * themselves to the UI thread so the background work can call them, and a per-run
 * CancellationTokenSource backs the Cancel button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using FerramentasDialog = LorleNia.FuncUteis.Dialogos;

namespace LorleNia.RessarcimentoIN22
{
    #region UI Form (frmRessarcimentoIcmsStDf)
    /// <summary>
    /// Modal form that owns every input for one run. Its fields are filled by button handlers and
    /// read by the background task in OnExecutarClick.
    /// </summary>
    internal class frmRessarcimentoIcmsStDf : Form
    {
        private Label _lblSpedCount;
        private Label _lblPlanCount;
        private Label _lblXmlPasta;
        private Label _lblDePara;
        private Label _lblCacheInfo;
        private TextBox _txtCsts;
        private TextBox _txtCfopsEntrada;
        private TextBox _txtCfops;
        private TextBox _txtCfopsSemIcmsProprio;
        private CheckBox _chkFiltrarPeriodoSaida;
        private DateTimePicker _dtpSaidaInicio;
        private DateTimePicker _dtpSaidaFim;
        private TextBox _txtToken;
        private NumericUpDown _numPausa;
        private CheckBox _chkUsarCache;
        private ProgressBar _progress;
        private Label _lblStatus;
        private TextBox _txtLog;
        private Button _btnExecutar;
        private Button _btnCancelar;

        /// <summary>
        /// Created at the start of each run and disposed and set to null in its finally block, so
        /// it is null whenever no run is active.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Replaced as a whole, through Clear then AddRange, only when the dialog returns at least
        /// one file. A cancelled dialog keeps the previous selection.
        /// </summary>
        private readonly List<string> _arquivosSped = new();
        /// <summary>
        /// An empty list means no prior consumption is deducted, and the reading of earlier
        /// spreadsheets is skipped.
        /// </summary>
        private readonly List<string> _planilhasAnteriores = new();
        /// <summary>
        /// An empty string means no local folder. The value is passed unchanged to the portal query
        /// service.
        /// </summary>
        private string _pastaXmls = "";
        /// <summary>
        /// Holds only the first file picked. A blank value skips loading the mapping entirely.
        /// </summary>
        private string _arquivoDePara = "";

        /// <summary>
        /// A per-user file under the local application data folder. Its directory is created on
        /// save if it is missing.
        /// </summary>
        private static string ConfigTokenPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorleNia",
            "portal_df_token.txt");

        /// <summary>
        /// Entry point. The using declaration disposes the form once the modal dialog closes.
        /// </summary>
        internal static void ExecutarRessarcimentoIcmsStDf()
        {
            using var form = new frmRessarcimentoIcmsStDf();
            form.ShowDialog();
        }

        /// <summary>
        /// Controls must exist before the next two calls, because they write into _txtToken and
        /// _lblCacheInfo.
        /// </summary>
        public frmRessarcimentoIcmsStDf()
        {
            InicializarComponentes();
            CarregarTokenSalvo();
            AtualizarInfoCache();
        }

        /// <summary>
        /// Lays out every control by absolute coordinates. y carries the top of the next section,
        /// so changing a group's Height means changing the increment that follows it. For example,
        /// grpFiles is 136 high and y then advances by 142, leaving a 6-pixel gap.
        /// </summary>
        private void InicializarComponentes()
        {
            Text = "LorleNia - Ressarcimento ICMS-ST DF (IN nº 22/2016)";
            ClientSize = new System.Drawing.Size(744, 598);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            Font = new System.Drawing.Font("Segoe UI", 9F);

            int y = 0;
            var pnlHeader = new Panel
            {
                Left = 0,
                Top = 0,
                Width = 744,
                Height = 46,
                BackColor = System.Drawing.Color.FromArgb(11, 37, 31)
            };
            pnlHeader.Controls.Add(new Label
            {
                Text = "RESSARCIMENTO ICMS-ST DF (IN Nº 22/2016)",
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Left = 14,
                Top = 5
            });
            pnlHeader.Controls.Add(new Label
            {
                Text = "SPED Fiscal -> Consulta Portal SEFAZ-DF (DecVisualizador) -> Controle de Saldo -> Planilha Oficial IN 22",
                ForeColor = System.Drawing.Color.FromArgb(0, 229, 153),
                Font = new System.Drawing.Font("Segoe UI", 8.2F),
                AutoSize = true,
                Left = 14,
                Top = 26
            });
            Controls.Add(pnlHeader);
            y = 52;

            var grpFiles = new GroupBox { Text = "1. Arquivos de Entrada", Left = 14, Top = y, Width = 716, Height = 136 };
            var btnSped = new Button { Text = "Selecionar SPEDs Fiscais (.txt)...", Left = 12, Top = 18, Width = 220, Height = 24 };
            // The label fields are assigned further down in this method. The lambda only runs on a
            // click after construction, so they are set by then.
            btnSped.Click += (_, _) =>
            {
                var arquivos = FerramentasDialog.SelecionarArquivos("Selecione os arquivos do SPED Fiscal (Entradas e Saídas)", "Arquivos de Texto (*.txt)|*.txt|Todos os Arquivos (*.*)|*.*");
                if (arquivos.Length > 0)
                {
                    _arquivosSped.Clear();
                    _arquivosSped.AddRange(arquivos);
                    _lblSpedCount.Text = $"{_arquivosSped.Count} arquivo(s) selecionado(s).";
                    _lblSpedCount.ForeColor = System.Drawing.Color.DarkGreen;
                }
            };
            _lblSpedCount = new Label { Text = "Nenhum SPED selecionado.", Left = 240, Top = 22, Width = 460, ForeColor = System.Drawing.Color.DimGray };

            var btnPlan = new Button { Text = "Planilhas Anteriores IN 22 (.xlsx)...", Left = 12, Top = 47, Width = 220, Height = 24 };
            btnPlan.Click += (_, _) =>
            {
                var arquivos = FerramentasDialog.SelecionarArquivos("Selecione planilhas anteriores de Ressarcimento IN 22 (Controle de Saldo)", "Planilhas Excel (*.xlsx)|*.xlsx|Todos (*.*)|*.*");
                if (arquivos.Length > 0)
                {
                    _planilhasAnteriores.Clear();
                    _planilhasAnteriores.AddRange(arquivos);
                    _lblPlanCount.Text = $"{_planilhasAnteriores.Count} planilha(s) anterior(es) para controle de saldo.";
                    _lblPlanCount.ForeColor = System.Drawing.Color.DarkGreen;
                }
            };
            _lblPlanCount = new Label { Text = "Opcional: desconta quantidades já ressarcidas anteriormente.", Left = 240, Top = 51, Width = 460, ForeColor = System.Drawing.Color.DimGray };

            var btnXml = new Button { Text = "Pasta de XMLs Locais (Opcional)...", Left = 12, Top = 76, Width = 220, Height = 24 };
            btnXml.Click += (_, _) =>
            {
                // A null or empty result, as from a cancelled dialog, leaves the previously chosen
                // folder in place.
                var pasta = FerramentasDialog.SelecionarPasta("Selecione a pasta com XMLs locais (opcional, evita consultar no portal)");
                if (!string.IsNullOrEmpty(pasta))
                {
                    _pastaXmls = pasta;
                    _lblXmlPasta.Text = pasta;
                    _lblXmlPasta.ForeColor = System.Drawing.Color.DarkGreen;
                }
            };
            _lblXmlPasta = new Label { Text = "Opcional: se informado, lê XMLs locais antes de consultar o Portal DF.", Left = 240, Top = 80, Width = 460, ForeColor = System.Drawing.Color.DimGray };

            var btnDePara = new Button { Text = "De/Para Fornecedor (.xlsx/.csv)...", Left = 12, Top = 105, Width = 220, Height = 24 };
            btnDePara.Click += (_, _) =>
            {
                var arquivos = FerramentasDialog.SelecionarArquivos("Selecione o De/Para (Cód. Fornecedor XML -> Cód. Interno Saída)", "Planilhas/CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Todos (*.*)|*.*");
                if (arquivos.Length > 0)
                {
                    // Only the first selected file is used, even if several were picked.
                    _arquivoDePara = arquivos[0];
                    _lblDePara.Text = Path.GetFileName(_arquivoDePara);
                    _lblDePara.ForeColor = System.Drawing.Color.DarkGreen;
                }
            };
            _lblDePara = new Label { Text = "Opcional: vincula Cód. Fornecedor (XML) -> Cód. Interno (Saída).", Left = 240, Top = 109, Width = 340, ForeColor = System.Drawing.Color.DimGray };

            var btnModeloDePara = new Button { Text = "Modelo De/Para", Left = 586, Top = 105, Width = 116, Height = 24 };
            // Builds a blank mapping template in Excel. Failures are reported in a dialog instead
            // of propagating out of the click handler.
            btnModeloDePara.Click += (_, _) =>
            {
                try
                {
                    GeradorPlanilhaIN22.GerarModeloDeParaExcel();
                    MessageBox.Show("Planilha modelo 'DePara_Fornecedor' criada no Excel!\nPreencha, salve em .xlsx e importe no botão ao lado.", "Modelo De/Para", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro ao gerar modelo De/Para: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            grpFiles.Controls.AddRange(new Control[] { btnSped, _lblSpedCount, btnPlan, _lblPlanCount, btnXml, _lblXmlPasta, btnDePara, _lblDePara, btnModeloDePara });
            Controls.Add(grpFiles);
            y += 142;

            var grpFiltros = new GroupBox { Text = "2. Filtros do SPED Fiscal", Left = 14, Top = y, Width = 716, Height = 124 };
            grpFiltros.Controls.Add(new Label { Text = "CST Entrada ST:", Left = 12, Top = 22, AutoSize = true });
            // These default lists are only the initial text. The real sets are parsed from the
            // boxes when the run starts.
            _txtCsts = new TextBox { Text = "10, 60, 70", Left = 110, Top = 19, Width = 105 };
            grpFiltros.Controls.Add(new Label { Text = "CFOPs Entrada:", Left = 225, Top = 22, AutoSize = true });
            _txtCfopsEntrada = new TextBox { Text = "1403, 2403, 1910, 2910", Left = 318, Top = 19, Width = 160 };
            grpFiltros.Controls.Add(new Label { Text = "CFOPs Saída:", Left = 486, Top = 22, AutoSize = true });
            _txtCfops = new TextBox { Text = "5927, 6108, 6102, 6910", Left = 566, Top = 19, Width = 136 };

            grpFiltros.Controls.Add(new Label { Text = "CFOPs s/ ICMS Próprio:", Left = 12, Top = 50, AutoSize = true });
            // Parsed into CfopsSemIcmsProprio. The label next to it describes the effect on the
            // normal ICMS column.
            _txtCfopsSemIcmsProprio = new TextBox { Text = "5927", Left = 146, Top = 47, Width = 160 };
            var lblIcmsSol = new Label { Text = "Ressarce apenas ICMS-ST (zera Col. Q - ICMS Normal a Recuperar).", Left = 316, Top = 51, Width = 390, ForeColor = System.Drawing.Color.DimGray, Font = new System.Drawing.Font("Segoe UI", 8F) };

            _chkFiltrarPeriodoSaida = new CheckBox
            {
                Text = "Filtrar período das Saídas (usa Entradas de todos os SPEDs):",
                Left = 12,
                Top = 77,
                AutoSize = true,
                Checked = false
            };
            var lblInicio = new Label { Text = "De:", Left = 375, Top = 78, AutoSize = true };
            // The start date defaults to the first day of the current month and the end date to
            // today. Both pickers stay disabled until the period checkbox is ticked.
            _dtpSaidaInicio = new DateTimePicker { Left = 402, Top = 74, Width = 115, Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), Enabled = false };
            var lblFim = new Label { Text = "Até:", Left = 528, Top = 78, AutoSize = true };
            _dtpSaidaFim = new DateTimePicker { Left = 560, Top = 74, Width = 115, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };

            // Keeps the pickers' enabled state in step with the checkbox. The dates only reach the
            // config when it is checked.
            _chkFiltrarPeriodoSaida.CheckedChanged += (_, _) =>
            {
                _dtpSaidaInicio.Enabled = _chkFiltrarPeriodoSaida.Checked;
                _dtpSaidaFim.Enabled = _chkFiltrarPeriodoSaida.Checked;
            };

            var lblHint = new Label
            {
                Text = "Dica: separe CSTs e CFOPs por vírgula ou ponto-e-vírgula. Deixe 'CFOPs Entrada' em branco para aceitar qualquer CFOP de entrada ST.",
                Left = 12,
                Top = 102,
                Width = 690,
                ForeColor = System.Drawing.Color.DimGray,
                Font = new System.Drawing.Font("Segoe UI", 8F)
            };
            grpFiltros.Controls.AddRange(new Control[] { _txtCsts, _txtCfopsEntrada, _txtCfops, _txtCfopsSemIcmsProprio, lblIcmsSol, _chkFiltrarPeriodoSaida, lblInicio, _dtpSaidaInicio, lblFim, _dtpSaidaFim, lblHint });
            Controls.Add(grpFiltros);
            y += 130;

            var grpPortal = new GroupBox { Text = "3. Consulta Portal SEFAZ-DF (DecVisualizador) e Cache SQLite", Left = 14, Top = y, Width = 716, Height = 82 };
            grpPortal.Controls.Add(new Label { Text = "Token Sessão DF:", Left = 12, Top = 22, AutoSize = true });
            _txtToken = new TextBox { Left = 115, Top = 19, Width = 445 };
            var btnAbrirPortal = new Button { Text = "Abrir Portal DF", Left = 568, Top = 18, Width = 134, Height = 24 };
            btnAbrirPortal.Click += (_, _) =>
            {
                // Opens the portal page through the shell's default handler. Any failure is
                // silently ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://ww1.receita.fazenda.df.gov.br/dec/") { UseShellExecute = true }); } catch { }
            };

            grpPortal.Controls.Add(new Label { Text = "Pausa (ms):", Left = 12, Top = 52, AutoSize = true });
            // Bounded from 200 to 15000 ms with a default of 1500. It is cast to int into PausaMs
            // when the run starts.
            _numPausa = new NumericUpDown { Left = 82, Top = 49, Width = 75, Minimum = 200, Maximum = 15000, Increment = 250, Value = 1500 };
            _chkUsarCache = new CheckBox { Text = "Usar cache local SQLite", Left = 175, Top = 51, AutoSize = true, Checked = true };
            _lblCacheInfo = new Label { Text = "Cache: 0 notas", Left = 345, Top = 52, Width = 215, ForeColor = System.Drawing.Color.DimGray };
            var btnLimparCache = new Button { Text = "Limpar Cache", Left = 568, Top = 48, Width = 134, Height = 24 };
            // Clears only after the user confirms, then refreshes the count label so it reflects
            // the empty cache.
            btnLimparCache.Click += (_, _) =>
            {
                if (MessageBox.Show("Deseja limpar todas as NF-es salvas no cache local SQLite?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    PortalDfCacheDb.LimparCache();
                    AtualizarInfoCache();
                }
            };

            grpPortal.Controls.AddRange(new Control[] { _txtToken, btnAbrirPortal, _numPausa, _chkUsarCache, _lblCacheInfo, btnLimparCache });
            Controls.Add(grpPortal);
            y += 88;

            // Status, progress bar, log and buttons are stacked below the groups using the same
            // running y offset.
            _lblStatus = new Label { Text = "Pronto para iniciar.", Left = 14, Top = y, Width = 716, Height = 18, ForeColor = System.Drawing.Color.FromArgb(11, 37, 31) };
            y += 20;
            _progress = new ProgressBar { Left = 14, Top = y, Width = 716, Height = 16 };
            y += 22;
            _txtLog = new TextBox { Left = 14, Top = y, Width = 716, Height = 90, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Consolas", 8.5F) };
            y += 98;

            _btnExecutar = new Button { Text = "Executar Extração e Gerar Planilha IN 22", Left = 430, Top = y, Width = 300, Height = 32, BackColor = System.Drawing.Color.FromArgb(11, 37, 31), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold) };
            _btnExecutar.Click += OnExecutarClick;
            _btnCancelar = new Button { Text = "Cancelar", Left = 320, Top = y, Width = 100, Height = 32, Enabled = false };
            // Only signals cancellation. The null-conditional makes a click outside a run do
            // nothing.
            _btnCancelar.Click += (_, _) => _cts?.Cancel();

            Controls.AddRange(new Control[] { _lblStatus, _progress, _txtLog, _btnExecutar, _btnCancelar });
        }

        /// <summary>
        /// Precedence is a non-empty saved file first, then the config's TokenPortalDf. An empty
        /// file, a missing file or any read error falls back to the config value.
        /// </summary>
        private void CarregarTokenSalvo()
        {
            var cfg = new RessarcimentoConfig();
            var tokenAppConfig = cfg.TokenPortalDf;
            try
            {
                if (File.Exists(ConfigTokenPath))
                {
                    var salvo = File.ReadAllText(ConfigTokenPath).Trim();
                    _txtToken.Text = string.IsNullOrEmpty(salvo) ? tokenAppConfig : salvo;
                    return;
                }
            }
            catch { }
            _txtToken.Text = tokenAppConfig;
        }

        /// <summary>
        /// Accepts either a bare token or pasted text containing "token=". The marker match ignores
        /// case, everything up to the next '&amp;' is taken, and the result is unescaped. For
        /// example, "a=1&amp;Token=ab%2Bc&amp;b=2" yields "ab+c". Without the marker, the trimmed
        /// input is returned, and null becomes empty.
        /// </summary>
        private static string ExtrairTokenDeEntrada(string raw)
        {
            var t = (raw ?? "").Trim();
            const string marca = "token=";
            var idx = t.IndexOf(marca, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var resto = t.Substring(idx + marca.Length);
                var amp = resto.IndexOf('&');
                if (amp >= 0)
                    resto = resto.Substring(0, amp);
                return Uri.UnescapeDataString(resto).Trim();
            }
            return t;
        }

        /// <summary>
        /// Writes the trimmed textbox content. Directory creation and write errors are swallowed,
        /// so a failed save never stops a run.
        /// </summary>
        private void SalvarTokenAtual()
        {
            try
            {
                var dir = Path.GetDirectoryName(ConfigTokenPath) ?? "";
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigTokenPath, _txtToken.Text.Trim());
            }
            catch { }
        }

        /// <summary>
        /// Called at construction, after clearing the cache and after each run, so the label tracks
        /// what the query service stored.
        /// </summary>
        private void AtualizarInfoCache()
        {
            var count = PortalDfCacheDb.ContarChavesEmCache();
            _lblCacheInfo.Text = $"Cache local: {count} NF-e(s) salva(s)";
        }

        /// <summary>
        /// Can be called from the background task. BeginInvoke posts the call to the UI thread
        /// without blocking the worker. Each line gets an HH:mm:ss prefix.
        /// </summary>
        private void Log(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Log(msg)));
                return;
            }
            _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        }

        /// <summary>
        /// Maximum is set before Value, and Value is clamped to total: atual 120 with total 100
        /// shows 100. When total is zero or less, only the status text changes.
        /// </summary>
        private void AtualizarProgresso(int atual, int total, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AtualizarProgresso(atual, total, status)));
                return;
            }
            _lblStatus.Text = status;
            if (total > 0)
            {
                _progress.Maximum = total;
                _progress.Value = Math.Min(atual, total);
            }
        }

        /// <summary>
        /// An async void event handler. Both validations return before any state changes, so an
        /// invalid click leaves the form untouched.
        /// </summary>
        private async void OnExecutarClick(object? sender, EventArgs e)
        {
            if (_arquivosSped.Count == 0)
            {
                MessageBox.Show("Selecione pelo menos um arquivo SPED Fiscal (.txt).", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Compares only the date parts. The check applies only when the period filter is
            // enabled.
            if (_chkFiltrarPeriodoSaida.Checked && _dtpSaidaInicio.Value.Date > _dtpSaidaFim.Value.Date)
            {
                MessageBox.Show("A Data Inicial das Saídas não pode ser maior que a Data Final.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The cleaned token is written back to the box and saved before the run, so the
            // persisted value is the extracted one.
            var tokenLimpo = ExtrairTokenDeEntrada(_txtToken.Text);
            _txtToken.Text = tokenLimpo;
            SalvarTokenAtual();

            // Each filter box is split on comma, semicolon or space, trimmed and stripped of
            // empties into a case-insensitive set. For example, "10, 60;70" gives {10, 60, 70},
            // and blank input gives an empty set. The period bounds are null unless the checkbox
            // is ticked, and retries are fixed at 2.
            var config = new RessarcimentoConfig
            {
                CstsEntradaSt = new HashSet<string>(_txtCsts.Text.Split(new[] { ',', ';', ' ' }).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase),
                CfopsEntrada = new HashSet<string>(_txtCfopsEntrada.Text.Split(new[] { ',', ';', ' ' }).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase),
                CfopsSaida = new HashSet<string>(_txtCfops.Text.Split(new[] { ',', ';', ' ' }).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase),
                CfopsSemIcmsProprio = new HashSet<string>(_txtCfopsSemIcmsProprio.Text.Split(new[] { ',', ';', ' ' }).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase),
                TokenPortalDf = tokenLimpo,
                PausaMs = (int)_numPausa.Value,
                UsarCacheSqlite = _chkUsarCache.Checked,
                MaxTentativas = 2,
                DataSaidaInicio = _chkFiltrarPeriodoSaida.Checked ? _dtpSaidaInicio.Value.Date : null,
                DataSaidaFim = _chkFiltrarPeriodoSaida.Checked ? _dtpSaidaFim.Value.Date : null
            };

            // Disabling Execute prevents a second concurrent run. The log is cleared so it shows
            // only this run.
            _btnExecutar.Enabled = false;
            _btnCancelar.Enabled = true;
            _txtLog.Clear();
            _cts = new CancellationTokenSource();

            try
            {
                // The whole pipeline runs off the UI thread. The token passed to Task.Run only
                // stops a start that was already cancelled; cancellation during the portal queries
                // depends on the same token being handed to ConsultarChavesAsync.
                var resultado = await Task.Run(async () =>
                {
                    AtualizarProgresso(0, 100, "Lendo arquivos SPED Fiscal...");
                    var etapaSped = SpedFiscalExtratorST.ExtrairDeArquivos(_arquivosSped, config, Log);

                    // Stays empty when no earlier spreadsheets were chosen. It is keyed by a
                    // (string, int) tuple with a decimal quantity.
                    var consumoAnterior = new Dictionary<(string, int), decimal>();
                    if (_planilhasAnteriores.Count > 0)
                    {
                        AtualizarProgresso(0, 100, "Lendo planilhas anteriores de ressarcimento...");
                        consumoAnterior = LeitorPlanilhasAnteriores.CarregarConsumoAnterior(_planilhasAnteriores, Log);
                    }

                    // Stays null when no mapping file was chosen. The calculation receives it
                    // as-is.
                    DeParaFornecedorMapa? deParaMapa = null;
                    if (!string.IsNullOrWhiteSpace(_arquivoDePara))
                    {
                        AtualizarProgresso(0, 100, "Lendo De/Para de código do fornecedor...");
                        deParaMapa = LeitorDeParaFornecedor.Carregar(_arquivoDePara, Log);
                    }

                    // Union of the entry and exit keys with duplicates removed. A key present in
                    // both is fetched once, and entry keys come first in the list.
                    var chavesArvore = new List<string>(etapaSped.EntradasSt.Keys.Concat(etapaSped.SaidasElegiveis.Keys).Distinct());
                    Log($"Total de chaves únicas a obter (Entradas ST + Saídas): {chavesArvore.Count}");

                    var consultaService = new PortalDfConsultaService();
                    // Returns the fetched documents together with the query errors. The local
                    // folder and cache setting are passed along, and progress and log callbacks
                    // report back through the marshaling helpers.
                    var (documentos, erros) = await consultaService.ConsultarChavesAsync(
                        chavesArvore,
                        config,
                        _pastaXmls,
                        AtualizarProgresso,
                        Log,
                        _cts.Token);

                    AtualizarProgresso(100, 100, "Calculando ressarcimento conforme IN nº 22/2016...");
                    // The null-forgiving operators assume ConsultarChavesAsync returned non-null
                    // collections.
                    return MotorRessarcimentoIN22.Calcular(etapaSped, documentos!, erros!, consumoAnterior, config, deParaMapa, Log);
                }, _cts.Token);

                // After the await, execution resumes on the UI thread, so the cache label and the
                // Excel generation run there directly.
                AtualizarInfoCache();

                Log("Gerando planilha no Excel (padrão Anexo Único IN 22/2016)...");
                GeradorPlanilhaIN22.GerarWorkbookExcel(resultado);

                // Totals are summed over the annex lines. The pending count and quantity come from
                // exits left without a matching entry or balance.
                decimal totalIcmsNormal = resultado.LinhasAnexo.Sum(x => x.IcmsNormalRecuperar);
                decimal totalIcmsSt = resultado.LinhasAnexo.Sum(x => x.IcmsStRessarcir);
                int qtdePendentes = resultado.SaidasSemEntrada.Count;
                decimal qtdeTotalPendente = resultado.SaidasSemEntrada.Sum(x => x.QtdePendente);

                Log($"CONCLUÍDO! ICMS Normal a Recuperar: R$ {totalIcmsNormal:N2} | ICMS/ST a Ressarcir: R$ {totalIcmsSt:N2}");
                if (qtdePendentes > 0)
                    Log($"ATENÇÃO: {qtdePendentes} item(ns) de saída sem vínculo com entrada ou sem saldo (Qtde total pendente: {qtdeTotalPendente:N2}). Veja a aba 'Saidas_Sem_Entrada'.");

                // The dialog title and icon switch to a warning whenever any exit is pending.
                string msgPendente = qtdePendentes > 0
                    ? $"\n\n⚠ ATENÇÃO: {qtdePendentes:N0} item(ns) de saída ficaram SEM VÍNCULO com entrada (ou sem saldo suficiente), somando {qtdeTotalPendente:N2} unidade(s).\nVerifique a aba 'Saidas_Sem_Entrada' (em destaque vermelho) para revisar os códigos ou complementar o De/Para."
                    : "\n\n✓ Todos os itens de saída elegíveis foram vinculados com sucesso às entradas!";

                MessageBox.Show(
                    $"Apuração de Ressarcimento ICMS-ST DF (IN 22/2016) concluída!\n\n" +
                    $"• Linhas no Anexo IN 22: {resultado.LinhasAnexo.Count:N0}\n" +
                    $"• Saídas sem vínculo/saldo: {qtdePendentes:N0}\n" +
                    $"• Erros na consulta Portal DF: {resultado.ErrosConsulta.Count:N0}\n\n" +
                    $"• ICMS Normal a Recuperar: R$ {totalIcmsNormal:N2}\n" +
                    $"• ICMS/ST a Ressarcir: R$ {totalIcmsSt:N2}" + msgPendente,
                    qtdePendentes > 0 ? "LorleNia - Concluído com Pendências" : "LorleNia - Sucesso",
                    MessageBoxButtons.OK,
                    qtdePendentes > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // Must precede the general catch, otherwise cancellation would be reported as an
                // error.
                Log("Operação cancelada pelo usuário.");
                AtualizarProgresso(0, 100, "Cancelado.");
            }
            catch (Exception ex)
            {
                // The exception is recorded in the application logger as well as in the form's log
                // and an error dialog.
                LorleNia.Utils.Logger.LogError(ex, "Erro no Ressarcimento ICMS-ST DF (IN 22/2016).");
                Log("ERRO: " + ex.Message);
                MessageBox.Show("Erro ao processar Ressarcimento ICMS-ST DF:\n" + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, cancellation and error alike. It restores the buttons and
                // disposes and clears the token source, so a later Cancel click does nothing.
                _btnExecutar.Enabled = true;
                _btnCancelar.Enabled = false;
                _cts?.Dispose();
                _cts = null;
            }
        }
    }
    #endregion
}
