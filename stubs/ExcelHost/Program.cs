// Example host (stubs/ExcelHost): does what Excel and Excel-DNA do with LorleNia and no more. It loads
// LorleNia.dll, calls AutoOpen on each IExcelAddIn, reads each ExcelRibbon's GetCustomUI (onLoad, getImage,
// getScreentip, getSupertip, getText), calls the callbacks of the controls named on the command line, on an STA
// thread under pt-BR, then prints each open sheet's used range and calls AutoClose.
//   ExcelHost.exe [--auto] [--open FILE.xlsx] [--arquivos A;B] [--pasta DIR] [--responder No] [--preencher txtChave=VALOR] [--save DIR] [controlId | editId=texto]...
// --auto answers the dialogs as the tests do (Usuario): queued files and folder, message boxes printed and accepted.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    public static class Programa
    {
        [STAThread]
        public static int Main(string[] args)
        {
            int codigo = 0;
            var t = new Thread(() => codigo = Executar(args, Console.Out));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return codigo;
        }

        public static int Executar(string[] args, TextWriter saida, Usuario? usuario = null)
        {
            var pt = new CultureInfo("pt-BR");
            Thread.CurrentThread.CurrentCulture = pt;
            Thread.CurrentThread.CurrentUICulture = pt;
            System.Windows.Forms.Application.EnableVisualStyles();

            Servidores.ServidorLicencas? licencas = null;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORLENIA_LICENCA_URL")))
            {
                licencas = new Servidores.ServidorLicencas(0);
                Environment.SetEnvironmentVariable("LORLENIA_LICENCA_URL", licencas.Url);
            }

            int codigo = 0;
            bool auto = false;
            string? salvarEm = null;
            var controles = new List<string>();
            dynamic app = ExcelDnaUtil.Application;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--auto": auto = true; break;
                    case "--open": app.Workbooks.Open(Path.GetFullPath(args[++i])); break;
                    case "--save": salvarEm = args[++i]; break;
                    case "--arquivos": (usuario ??= new Usuario()).Arquivos(args[++i].Split(';')); break;
                    case "--pasta": (usuario ??= new Usuario()).Pasta(args[++i]); break;
                    case "--responder": (usuario ??= new Usuario()).Responder((System.Windows.Forms.DialogResult)Enum.Parse(typeof(System.Windows.Forms.DialogResult), args[++i], true)); break;
                    case "--preencher": (usuario ??= new Usuario()).Preencher(args[++i].Split('=')[0], args[i].Substring(args[i].IndexOf('=') + 1)); break;
                    default: controles.Add(args[i]); break;
                }
            }
            if (auto && usuario == null) usuario = new Usuario();
            if (usuario != null && auto) usuario.Eco = true;

            // Loads only LorleNia.dll from the host's own folder. Excel-DNA instead loads the
            // assembly named in the add-in's .dna file.
            var dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorleNia.dll"));
            var addins = dll.GetTypes().Where(x => typeof(IExcelAddIn).IsAssignableFrom(x) && !x.IsAbstract)
                .Select(x => (IExcelAddIn)Activator.CreateInstance(x)!).ToList();
            foreach (var a in addins)
            {
                a.AutoOpen();
                saida.WriteLine($"AutoOpen: {a.GetType().FullName} ok");
            }

            var faixas = dll.GetTypes().Where(x => typeof(ExcelRibbon).IsAssignableFrom(x) && !x.IsAbstract)
                .Select(x => new Faixa((ExcelRibbon)Activator.CreateInstance(x)!)).ToList();
            if (faixas.Count == 0) saida.WriteLine("Nenhuma faixa de opções (ExcelRibbon) encontrada no suplemento.");
            foreach (var f in faixas) f.Listar(saida);

            var anterior = SynchronizationContext.Current;
            var contexto = new Contexto();
            foreach (var c in controles)
            {
                int eq = c.IndexOf('=');
                string id = eq > 0 ? c.Substring(0, eq) : c;
                var faixa = faixas.FirstOrDefault(f => f.Tem(id));
                if (faixa == null) { saida.WriteLine($"Controle não encontrado: {id}"); codigo = 1; continue; }
                saida.WriteLine($"Clique: {id}");
                SynchronizationContext.SetSynchronizationContext(contexto); // WinForms puts its own back whenever a control is made
                if (eq > 0) faixa.Alterar(id, c.Substring(eq + 1)); else faixa.Clicar(id);
                while (Volatile.Read(ref contexto.Abertas) > 0) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
            }
            SynchronizationContext.SetSynchronizationContext(anterior);

            if (salvarEm != null)
            {
                Directory.CreateDirectory(salvarEm);
                foreach (dynamic wb in app.Workbooks)
                {
                    string nome = Path.GetFileNameWithoutExtension((string)wb.Name) + ".xlsx";
                    wb.SaveAs(Path.Combine(Path.GetFullPath(salvarEm), nome));
                    saida.WriteLine($"Salvo: {wb.FullName}");
                }
            }

            foreach (dynamic wb in app.Workbooks)
                foreach (dynamic ws in wb.Worksheets)
                {
                    saida.WriteLine($"== {wb.Name} / {ws.Name}");
                    dynamic usado = ws.UsedRange;
                    object valor = usado.Value;
                    if (valor is object[,] m)
                        for (int r = m.GetLowerBound(0); r <= m.GetUpperBound(0); r++)
                            saida.WriteLine(string.Join("\t", Enumerable.Range(m.GetLowerBound(1), m.GetLength(1)).Select(c => Convert.ToString(m[r, c], CultureInfo.CurrentCulture))));
                    else if (valor != null) saida.WriteLine(Convert.ToString(valor, CultureInfo.CurrentCulture));
                }

            foreach (var a in addins) a.AutoClose();
            saida.WriteLine("AutoClose: ok");
            usuario?.Dispose();
            licencas?.Dispose();
            return codigo;
        }

        // Excel stays open until an async void callback ends: such a callback reports OperationStarted/OperationCompleted
        // to the context current when it is called, and its awaits come back to the host's thread through WinForms.
        private sealed class Contexto : SynchronizationContext
        {
            private readonly System.Windows.Forms.WindowsFormsSynchronizationContext _winforms = new();
            public int Abertas;
            public override void Post(SendOrPostCallback d, object? state) => _winforms.Post(d, state);
            public override void Send(SendOrPostCallback d, object? state) => _winforms.Send(d, state);
            public override void OperationStarted() => Interlocked.Increment(ref Abertas);
            public override void OperationCompleted() => Interlocked.Decrement(ref Abertas);
        }
    }
}
