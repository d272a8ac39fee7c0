// Stand-in for Excel (part of stubs/ExcelDna.Integration): Excel.Application, its Workbooks and Workbook,
// driven by the add-in through `dynamic`. Workbooks live in memory (ClosedXML); Open and SaveAs read and
// write real .xlsx files through ClosedXML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace ExcelDna.Integration.Excel
{
    public class ExcelApplication : Propriedades
    {
        internal readonly List<Workbook> Abertos = new();
        private Workbook? _ativo;
        private int _proximaPasta = 1;

        /// <summary>
        /// Version is fixed at "16.0" in this stub, whereas Excel reports the version actually
        /// running.
        /// </summary>
        public ExcelApplication() : base(new Dictionary<string, object?>
        {
            ["ScreenUpdating"] = true, ["DisplayAlerts"] = true, ["EnableEvents"] = true, ["Interactive"] = true,
            ["Calculation"] = -4105, ["StatusBar"] = false, ["Cursor"] = -4143, ["Visible"] = true,
            ["DisplayStatusBar"] = true, ["CutCopyMode"] = false, ["Version"] = "16.0"
        })
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }
        public ExcelApplication Application => this;
        public Workbook? ActiveWorkbook => _ativo;
        public Worksheet? ActiveSheet => _ativo?.ActiveSheet;
        public Range? ActiveCell => _ativo?.ActiveSheet.CelulaAtiva;
        public Sheets? Worksheets => _ativo?.Worksheets;
        public Sheets? Sheets => _ativo?.Worksheets;
        /// <summary>
        /// With no workbook open this stub gives a fresh, empty property bag, while Excel's
        /// ActiveWindow gives Nothing.
        /// </summary>
        public Propriedades ActiveWindow => (_ativo?.Janela) ?? new Propriedades();

        internal string ProximoNome() => "Pasta" + _proximaPasta++;

        internal void Ativar(Workbook wb)
        {
            Abertos.Remove(wb);
            Abertos.Add(wb);
            _ativo = wb;
        }

        internal void Fechar(Workbook wb)
        {
            Abertos.Remove(wb);
            _ativo = Abertos.LastOrDefault();
        }

        /// <summary>
        /// Excel's Union builds a multi-area range holding just the given cells; this stub returns
        /// the bounding rectangle, which also covers cells in neither range.
        /// </summary>
        public Range Union(Range a, Range b) =>
            new Range(a.Planilha, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
    }

    internal static class Valor
    {
        internal static bool Vazio(object? o) => o == null || o is Missing;
    }

    public class Workbooks : IEnumerable
    {
        private readonly ExcelApplication _app;
        internal Workbooks(ExcelApplication app) => _app = app;

        public int Count => _app.Abertos.Count;
        public ExcelApplication Application => _app;

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Workbook this[object indice] => Item(indice);

        public Workbook Item(object indice)
        {
            if (indice is string nome)
                return _app.Abertos.FirstOrDefault(w => string.Equals(w.Name, nome, StringComparison.OrdinalIgnoreCase))
                       ?? throw new COMException("Índice fora do intervalo.", unchecked((int)0x8002000B));
            int i = Convert.ToInt32(indice);
            if (i < 1 || i > _app.Abertos.Count) throw new COMException("Índice fora do intervalo.", unchecked((int)0x8002000B));
            return _app.Abertos[i - 1];
        }

        /// <summary>
        /// Template is ignored here; in Excel it can name a file or sheet type to base the new
        /// workbook on.
        /// </summary>
        public Workbook Add(object? Template = null)
        {
            var wb = new Workbook(_app, new XLWorkbook(), _app.ProximoNome(), null);
            wb.Adicionar(null, null);
            _app.Ativar(wb);
            return wb;
        }

        public Workbook Open(string Filename, object? UpdateLinks = null, object? ReadOnly = null, object? Format = null,
            object? Password = null, object? WriteResPassword = null, object? IgnoreReadOnlyRecommended = null,
            object? Origin = null, object? Delimiter = null, object? Editable = null, object? Notify = null,
            object? Converter = null, object? AddToMru = null, object? Local = null, object? CorruptLoad = null)
        {
            string caminho = Path.GetFullPath(Filename);
            var jaAberto = _app.Abertos.FirstOrDefault(w => string.Equals(w.FullName, caminho, StringComparison.OrdinalIgnoreCase));
            if (jaAberto != null) { _app.Ativar(jaAberto); return jaAberto; }
            if (!File.Exists(caminho)) throw new COMException($"Não foi possível encontrar '{Filename}'.");
            // Kept open: ClosedXML reads the source stream again when the workbook is saved (Save after Open).
            var xl = new XLWorkbook(new MemoryStream(File.ReadAllBytes(caminho)));
            var wb = new Workbook(_app, xl, Path.GetFileName(caminho), caminho);
            _app.Ativar(wb);
            return wb;
        }

        public IEnumerator GetEnumerator() => _app.Abertos.ToList().GetEnumerator();
    }

    public class Workbook
    {
        private readonly ExcelApplication _app;
        internal readonly XLWorkbook Xl;
        private readonly Dictionary<IXLWorksheet, Worksheet> _planilhas = new();
        private int _proximaPlanilha = 1;
        private Worksheet? _ativa;
        internal readonly Propriedades Janela = new(new Dictionary<string, object?>
        {
            ["ScrollRow"] = 1, ["ScrollColumn"] = 1, ["FreezePanes"] = false, ["SplitRow"] = 0, ["SplitColumn"] = 0,
            ["DisplayGridlines"] = true, ["Zoom"] = 100
        });

        internal Workbook(ExcelApplication app, XLWorkbook xl, string nome, string? caminho)
        {
            _app = app;
            Xl = xl;
            Name = nome;
            FullName = caminho ?? nome;
            Worksheets = new Sheets(this);
            _ativa = xl.Worksheets.Any() ? Envolver(xl.Worksheets.First()) : null;
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public string Path => System.IO.Path.IsPathRooted(FullName) ? System.IO.Path.GetDirectoryName(FullName) ?? "" : "";
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public ExcelApplication Application => _app;
        public ExcelApplication Parent => _app;
        /// <summary>
        /// Excel clears Saved whenever the workbook changes; in this stub only a save sets it, and
        /// nothing clears it.
        /// </summary>
        public bool Saved { get; set; }
        public bool ReadOnly => false;
        public Worksheet ActiveSheet => _ativa ??= Envolver(Xl.Worksheets.First());

        internal Worksheet Envolver(IXLWorksheet ws)
        {
            if (!_planilhas.TryGetValue(ws, out var w)) _planilhas[ws] = w = new Worksheet(this, ws);
            return w;
        }

        internal List<Worksheet> Todas() => Xl.Worksheets.OrderBy(w => w.Position).Select(Envolver).ToList();

        internal void AtivarPlanilha(Worksheet ws)
        {
            _ativa = ws;
            _app.Ativar(this);
        }

        internal Worksheet Adicionar(Worksheet? antes, Worksheet? depois)
        {
            string nome;
            do nome = "Planilha" + _proximaPlanilha++;
            while (Xl.Worksheets.Contains(nome));
            int pos = depois != null ? depois.Index + 1 : antes != null ? antes.Index : (_ativa != null ? _ativa.Index : 1);
            var ws = Envolver(Xl.Worksheets.Add(nome, pos));
            _ativa = ws;
            return ws;
        }

        internal void Remover(Worksheet ws)
        {
            var todas = Todas();
            if (todas.Count <= 1) throw new COMException("Uma pasta de trabalho deve conter pelo menos uma planilha visível.");
            int i = todas.IndexOf(ws);
            Xl.Worksheets.Delete(ws.Xl.Name);
            _planilhas.Remove(ws.Xl);
            if (_ativa == ws) _ativa = Todas()[Math.Max(0, Math.Min(i, todas.Count - 2))];
        }

        public void Activate() => _app.Ativar(this);

        public void Save() => Gravar(FullName);

        /// <summary>
        /// FileFormat is ignored: every save writes an .xlsx package through ClosedXML, while Excel
        /// writes the format asked for, such as CSV.
        /// </summary>
        public void SaveAs(object? Filename = null, object? FileFormat = null, object? Password = null, object? WriteResPassword = null,
            object? ReadOnlyRecommended = null, object? CreateBackup = null, object? AccessMode = null, object? ConflictResolution = null,
            object? AddToMru = null, object? TextCodepage = null, object? TextVisualLayout = null, object? Local = null)
        {
            string caminho = System.IO.Path.GetFullPath(Convert.ToString(Filename) ?? Name);
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(caminho))) caminho += ".xlsx";
            Gravar(caminho);
            FullName = caminho;
            Name = System.IO.Path.GetFileName(caminho);
        }

        private void Gravar(string caminho)
        {
            if (!System.IO.Path.IsPathRooted(caminho)) throw new COMException("A pasta de trabalho ainda não foi salva.");
            using (var ms = new MemoryStream())
            {
                Xl.SaveAs(ms);
                File.WriteAllBytes(caminho, ms.ToArray());
            }
            Saved = true;
        }

        /// <summary>
        /// With SaveChanges omitted, Excel asks the user about unsaved changes when alerts are on;
        /// this stub closes without saving.
        /// </summary>
        public void Close(object? SaveChanges = null, object? Filename = null, object? RouteWorkbook = null)
        {
            if (SaveChanges is bool salvar && salvar)
            {
                if (!Valor.Vazio(Filename)) SaveAs(Filename); else Save();
            }
            _app.Fechar(this);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal Sheets(Workbook wb) => _wb = wb;

        public int Count => _wb.Xl.Worksheets.Count;
        public Workbook Parent => _wb;
        public ExcelApplication Application => _wb.Application;

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Worksheet this[object indice] => Item(indice);

        public Worksheet Item(object indice)
        {
            if (indice is string nome)
            {
                if (_wb.Xl.Worksheets.TryGetWorksheet(nome, out var ws)) return _wb.Envolver(ws);
                throw new COMException("Índice fora do intervalo.", unchecked((int)0x8002000B));
            }
            int i = Convert.ToInt32(indice);
            var todas = _wb.Todas();
            if (i < 1 || i > todas.Count) throw new COMException("Índice fora do intervalo.", unchecked((int)0x8002000B));
            return todas[i - 1];
        }

        /// <summary>
        /// Type is ignored, so only worksheets are added, unlike Excel, which can also add chart
        /// sheets.
        /// </summary>
        public Worksheet Add(object? Before = null, object? After = null, object? Count = null, object? Type = null)
        {
            Worksheet? ultima = null;
            int n = Valor.Vazio(Count) ? 1 : Convert.ToInt32(Count);
            for (int i = 0; i < n; i++)
                ultima = _wb.Adicionar(Before as Worksheet, After as Worksheet);
            _wb.Application.Ativar(_wb);
            return ultima!;
        }

        public IEnumerator GetEnumerator() => _wb.Todas().GetEnumerator();
    }
}
