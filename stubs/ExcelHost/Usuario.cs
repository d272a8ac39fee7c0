// Part of the example host (stubs/ExcelHost): answers the add-in's dialogs as a user would, on a WinForms
// timer of the thread that runs the job. File dialogs get the queued paths typed in and accepted, folder
// dialogs the queued folder, message boxes are recorded and answered (queued answer, else the first button),
// and the add-in's own forms get the queued fields filled and their accept button pressed.
using System.Reflection;
using System.Windows.Forms;

namespace ExcelHost
{
    public sealed class Usuario : IDisposable
    {
        private const BindingFlags Privado = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly HashSet<Form> _vistos = new();
        private readonly HashSet<Form> _aceitos = new();
        private readonly Queue<string[]> _arquivos = new();
        private readonly Queue<string> _salvar = new();
        private readonly Queue<string> _pastas = new();
        private readonly Queue<DialogResult> _respostas = new();
        private readonly List<(string Controle, object Valor)> _campos = new();
        private readonly Dictionary<string, Action<Form>> _acoes = new();

        /// <summary>Texts of the message boxes shown ("Título: mensagem").</summary>
        public List<string> Mensagens { get; } = new();
        public bool Eco { get; set; }

        public Usuario()
        {
            _timer.Tick += (s, e) => Olhar();
            _timer.Start();
        }

        public Usuario Arquivos(params string[] caminhos) { _arquivos.Enqueue(caminhos); return this; }
        public Usuario Salvar(string caminho) { _salvar.Enqueue(caminho); return this; }
        public Usuario Pasta(string caminho) { _pastas.Enqueue(caminho); return this; }
        public Usuario Responder(DialogResult resposta) { _respostas.Enqueue(resposta); return this; }
        /// <summary>Fills a text box / combo box (by Name) or ticks a check box of the add-in's next form.</summary>
        public Usuario Preencher(string controle, object valor) { _campos.Add((controle, valor)); return this; }
        /// <summary>Handles the add-in's form of that type name itself (instead of pressing its accept button).</summary>
        public Usuario NoFormulario(string tipo, Action<Form> acao) { _acoes[tipo] = acao; return this; }

        private void Olhar()
        {
            var abertos = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
            foreach (Form f in abertos)
            {
                // An add-in form still open once its accept was pressed and nothing stands above it: the user closes it.
                if (_aceitos.Contains(f) && f.Modal && f == abertos.Last())
                {
                    _aceitos.Remove(f);
                    Clicar(f, f.CancelButton as Button ?? Todos(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Cancel));
                    continue;
                }
                if (_vistos.Contains(f)) continue;
                _vistos.Add(f);
                try { Responder(f); }
                catch (Exception ex) { Mensagens.Add("Usuario: " + ex.Message); }
            }
        }

        private void Responder(Form f)
        {
            var dono = f.GetType().GetField("owner", Privado)?.GetValue(f);
            if (dono is FileDialog fd)
            {
                var fila = fd is SaveFileDialog ? (_salvar.Count > 0 ? new[] { _salvar.Dequeue() } : null) : (_arquivos.Count > 0 ? _arquivos.Dequeue() : null);
                if (fila == null) { Clicar(f, Botao(fd, "cancelButton")); return; }
                var nome = (ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Privado)!.GetValue(fd)!;
                nome.Text = fila.Length == 1 ? fila[0] : string.Join(" ", fila.Select(a => "\"" + a + "\""));
                Clicar(f, Botao(fd, "openSaveButton"));
            }
            else if (dono is FolderBrowserDialog fb)
            {
                if (_pastas.Count == 0) { Clicar(f, Botao(fb, "cancelButton")); return; }
                fb.SelectedPath = _pastas.Dequeue();
                Clicar(f, Botao(fb, "okButton"));
            }
            else if (f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
            {
                string texto = (string)f.GetType().GetField("msgbox_text", Privado)!.GetValue(f)!;
                Mensagens.Add(f.Text + ": " + texto);
                if (Eco) Console.WriteLine("[MessageBox] " + f.Text + ": " + texto);
                var botoes = (Button[])f.GetType().GetField("buttons", Privado)!.GetValue(f)!;
                var validos = botoes.Where(b => b != null).ToList();
                Button alvo = validos[0];
                if (validos.Count > 1 && _respostas.Count > 0)
                {
                    var r = _respostas.Dequeue();
                    // Mono's buttons don't carry their answer ("Yes" carries None, "No" Cancel): their Click handler (YesClick, NoClick...) gives it.
                    var clique = typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);
                    var eventos = typeof(System.ComponentModel.Component).GetProperty("Events", Privado)!;
                    alvo = validos.FirstOrDefault(b => string.Equals(((System.ComponentModel.EventHandlerList)eventos.GetValue(b))[clique]?.Method.Name, r + "Click", StringComparison.OrdinalIgnoreCase)) ?? alvo;
                }
                Clicar(f, alvo);
            }
            else if (_acoes.TryGetValue(f.GetType().Name, out var acao))
            {
                Depois(() => acao(f));
            }
            else if (f.GetType().Assembly != typeof(Form).Assembly || f.GetType() == typeof(Form))
            {
                foreach (var (controle, valor) in _campos)
                {
                    var c = f.Controls.Find(controle, true).FirstOrDefault();
                    if (c is CheckBox cb) cb.Checked = Convert.ToBoolean(valor);
                    else if (c is RadioButton rb) rb.Checked = Convert.ToBoolean(valor);
                    else if (c is NumericUpDown nu) nu.Value = Convert.ToDecimal(valor);
                    else if (c != null) c.Text = Convert.ToString(valor);
                }
                _campos.Clear();
                var aceitar = f.AcceptButton as Button ?? Todos(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK);
                Clicar(f, aceitar, () => _aceitos.Add(f));
            }
        }

        // The click runs on a timer of its own, not inside this timer's tick, so that a dialog it opens is answered too;
        // 'depois' runs once the click has returned (an accepted form counts as accepted only then).
        // A form shown from another thread (an async job's message box) is answered on its own thread.
        private static void Clicar(Form f, Button? botao, Action? depois = null)
        {
            Action clique = () =>
            {
                if (botao != null) botao.PerformClick();
                else { f.DialogResult = DialogResult.Cancel; f.Close(); }
                depois?.Invoke();
            };
            if (f.InvokeRequired) f.BeginInvoke(clique); else Depois(clique);
        }

        private static void Depois(Action acao)
        {
            var t = new System.Windows.Forms.Timer { Interval = 1 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); acao(); };
            t.Start();
        }

        private static IEnumerable<Control> Todos(Control c) =>
            c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Todos(k)));

        private static Button Botao(CommonDialog d, string campo) =>
            (Button)d.GetType().BaseType!.GetField(campo, Privado)?.GetValue(d)! ?? (Button)d.GetType().GetField(campo, Privado)!.GetValue(d)!;

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
