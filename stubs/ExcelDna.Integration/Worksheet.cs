// Stand-in for Excel (part of stubs/ExcelDna.Integration): Excel.Worksheet over a ClosedXML sheet,
// with Excel's rules for names, activation, copies, deletion and AutoFilter.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ExcelDna.Integration.Excel
{
    public class Worksheet : DynamicObject
    {
        internal const int MaxLinhas = 1048576, MaxColunas = 16384;
        private readonly Workbook _wb;
        internal IXLWorksheet Xl;
        internal Range CelulaAtiva;
        internal readonly Dictionary<string, Propriedades> Formatos = new();
        private Range? _filtro;
        private readonly Dictionary<int, string> _criterios = new();

        internal Worksheet(Workbook wb, IXLWorksheet xl)
        {
            _wb = wb;
            Xl = xl;
            CelulaAtiva = new Range(this, 1, 1, 1, 1);
            Tab = new Propriedades();
        }

        public string Name
        {
            get => Xl.Name;
            set => Xl.Name = value;
        }

        public int Index => Xl.Position;
        public Workbook Parent => _wb;
        public ExcelApplication Application => _wb.Application;
        public Propriedades Tab { get; }
        public int Visible { get; set; } = -1;

        public Range Cells => new Range(this, 1, 1, MaxLinhas, MaxColunas);
        public Range Rows => new Range(this, 1, 1, MaxLinhas, MaxColunas, Range.Modo.Linhas);
        public Range Columns => new Range(this, 1, 1, MaxLinhas, MaxColunas, Range.Modo.Colunas);

        public Range UsedRange
        {
            get
            {
                // Only cells with contents count here, whereas Excel's UsedRange also takes in
                // cells that carry only formatting.
                var usado = Xl.RangeUsed(XLCellsUsedOptions.Contents);
                if (usado == null) return new Range(this, 1, 1, 1, 1);
                return new Range(this, usado.FirstRow().RowNumber(), usado.FirstColumn().ColumnNumber(),
                    usado.LastRow().RowNumber(), usado.LastColumn().ColumnNumber());
            }
        }

        // ws.Range("A1") and ws.Range["A1"], ws.Range[c1, c2] both work.
        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            if (binder.Name == "Range") { result = new Indexador(a => Range.Criar(this, a)); return true; }
            result = null;
            return false;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
        {
            result = null;
            switch (binder.Name)
            {
                case "Range": result = Range.Criar(this, args); return true;
                // Calculate, Protect, Unprotect and PrintOut return without doing anything in this
                // stub, whereas Excel recalculates, protects or unprotects, or prints the sheet.
                case "Calculate": case "Protect": case "Unprotect": case "PrintOut": return true;
            }
            return false;
        }

        public void Activate()
        {
            _wb.AtivarPlanilha(this);
        }

        /// <summary>
        /// The Replace argument is ignored here, whereas in Excel passing False adds the sheet to
        /// the current selection instead of replacing it.
        /// </summary>
        public void Select(object? Replace = null) => Activate();

        public void Delete() => _wb.Remover(this);

        public void Copy(object? Before = null, object? After = null)
        {
            Workbook destino = (Before as Worksheet)?._wb ?? (After as Worksheet)?._wb ?? _wb.Application.Workbooks.Add();
            bool novaPasta = Before == null && After == null;
            string nome = Name;
            if (destino.Xl.Worksheets.Contains(nome))
            {
                int n = 2;
                while (destino.Xl.Worksheets.Contains($"{nome} ({n})")) n++;
                nome = $"{nome} ({n})";
            }
            int pos = Before is Worksheet b ? b.Index : After is Worksheet a ? a.Index + 1 : 1;
            var copia = Xl.CopyTo(destino.Xl, nome, pos);
            if (novaPasta) destino.Remover(destino.Todas().First(w => w.Xl != copia));
            destino.AtivarPlanilha(destino.Envolver(copia));
        }

        public void Move(object? Before = null, object? After = null)
        {
            int pos = Before is Worksheet b ? b.Index : After is Worksheet a ? a.Index + 1 : Index;
            if (After is Worksheet && pos > Index) pos--;
            Xl.Position = pos;
        }

        // ---- AutoFilter ----
        public bool AutoFilterMode
        {
            get => _filtro != null;
            set { if (!value) { _filtro = null; _criterios.Clear(); MostrarTudo(); } }
        }

        public bool FilterMode => _filtro != null && _criterios.Count > 0;

        public void ShowAllData()
        {
            _criterios.Clear();
            MostrarTudo();
        }

        private void MostrarTudo()
        {
            foreach (var r in Xl.RowsUsed(XLCellsUsedOptions.All)) r.Unhide();
            foreach (var r in Xl.Rows().Where(r => r.IsHidden)) r.Unhide();
        }

        internal void Filtrar(Range faixa, object? campo, object? criterio)
        {
            if (Valor.Vazio(campo))
            {
                // AutoFilter() with no field turns the filter off when on, on when off.
                if (_filtro != null) { AutoFilterMode = false; return; }
                _filtro = faixa;
                return;
            }
            if (_filtro == null || _filtro.R1 != faixa.R1 || _filtro.C1 != faixa.C1) { _criterios.Clear(); MostrarTudo(); }
            _filtro = faixa;
            int f = Convert.ToInt32(campo);
            if (Valor.Vazio(criterio)) _criterios.Remove(f); else _criterios[f] = Convert.ToString(criterio) ?? "";
            int ultima = Math.Max(faixa.R2 == MaxLinhas ? UsedRange.R2 : faixa.R2, faixa.R1);
            for (int r = faixa.R1 + 1; r <= ultima; r++)
            {
                bool visivel = _criterios.All(c => Atende(Xl.Cell(r, faixa.C1 + c.Key - 1).GetFormattedString(), c.Value));
                if (visivel) Xl.Row(r).Unhide(); else Xl.Row(r).Hide();
            }
        }

        /// <summary>
        /// This stub matches only plain text and '=' or '&lt;&gt;' criteria with * and ? wildcards,
        /// whereas Excel's AutoFilter also accepts comparisons such as '&gt;10' and the Operator
        /// and Criteria2 arguments.
        /// </summary>
        private static bool Atende(string texto, string criterio)
        {
            bool negar = criterio.StartsWith("<>");
            string alvo = negar ? criterio.Substring(2) : criterio.StartsWith("=") ? criterio.Substring(1) : criterio;
            string padrao = "^" + Regex.Escape(alvo).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            bool igual = Regex.IsMatch(texto.Trim(), padrao, RegexOptions.IgnoreCase);
            return negar ? !igual : igual;
        }
    }

    /// <summary>A parameterised property read as X[a, b] or called as X(a, b).</summary>
    public class Indexador : DynamicObject
    {
        private readonly Func<object?[], object?> _f;
        public Indexador(Func<object?[], object?> f) => _f = f;

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result)
        {
            result = _f(indexes);
            return true;
        }

        public override bool TryInvoke(InvokeBinder binder, object?[] args, out object? result)
        {
            result = _f(args);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
        {
            result = binder.Name == "Item" ? _f(args) : null;
            return binder.Name == "Item";
        }
    }
}
