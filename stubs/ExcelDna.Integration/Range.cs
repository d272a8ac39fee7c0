// Stand-in for Excel (part of stubs/ExcelDna.Integration): Excel.Range with Excel's data rules.
// Reading several cells gives a 1-based object[,] (null for empty cells); numbers read back as double,
// dates as DateTime from Value and as a double from Value2. A string written to a cell not formatted as
// text ("@") is read as Excel reads typed input: "=..." is a formula, a leading apostrophe keeps text,
// numbers (pt-BR "1234,56") and dates become numbers and dates. Formatting members are plain values.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;

namespace ExcelDna.Integration.Excel
{
    public class Range : DynamicObject
    {
        public enum Modo { Celulas, Linhas, Colunas }

        internal readonly Worksheet Planilha;
        internal readonly int R1, C1, R2, C2;
        private readonly Modo _modo;

        internal Range(Worksheet ws, int r1, int c1, int r2, int c2, Modo modo = Modo.Celulas)
        {
            Planilha = ws;
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
            if (R1 < 1 || C1 < 1 || R2 > Worksheet.MaxLinhas || C2 > Worksheet.MaxColunas)
                throw new System.Runtime.InteropServices.COMException("Referência inválida.");
            _modo = modo;
        }

        private IXLWorksheet Xl => Planilha.Xl;
        private bool LinhaInteira => C1 == 1 && C2 == Worksheet.MaxColunas;
        private bool ColunaInteira => R1 == 1 && R2 == Worksheet.MaxLinhas;

        // ---- creation from addresses ----
        internal static Range Criar(Worksheet ws, object?[] args)
        {
            if (args.Length == 1 && args[0] is Range r) return r;
            if (args.Length == 1) return Endereco(ws, Convert.ToString(args[0]) ?? "");
            var a = args[0] as Range ?? Endereco(ws, Convert.ToString(args[0]) ?? "");
            var b = args[1] as Range ?? Endereco(ws, Convert.ToString(args[1]) ?? "");
            return new Range(ws, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        }

        /// <summary>
        /// Only A1-style addresses are read here; Excel's Range also accepts sheet-qualified
        /// references, defined names and comma-separated multi-area lists, which this stub rejects
        /// or misreads.
        /// </summary>
        internal static Range Endereco(Worksheet ws, string endereco)
        {
            var partes = endereco.Replace("$", "").Trim().Split(':');
            var (ra, ca) = Ponto(partes[0]);
            var (rb, cb) = partes.Length > 1 ? Ponto(partes[1]) : (ra, ca);
            if (ra == 0 && rb == 0) return new Range(ws, 1, ca, Worksheet.MaxLinhas, cb, Modo.Colunas);
            if (ca == 0 && cb == 0) return new Range(ws, ra, 1, rb, Worksheet.MaxColunas, Modo.Linhas);
            if (ra == 0 || ca == 0 || rb == 0 || cb == 0) throw new System.Runtime.InteropServices.COMException($"Endereço inválido: {endereco}");
            return new Range(ws, ra, ca, rb, cb);
        }

        private static (int linha, int coluna) Ponto(string s)
        {
            int i = 0, col = 0;
            while (i < s.Length && char.IsLetter(s[i])) col = col * 26 + (char.ToUpperInvariant(s[i++]) - 'A' + 1);
            int lin = i < s.Length ? int.Parse(s.Substring(i), CultureInfo.InvariantCulture) : 0;
            return (lin, col);
        }

        private static string Letra(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        // ---- shape ----
        public int Row => R1;
        public int Column => C1;
        public int Count => _modo == Modo.Linhas ? R2 - R1 + 1 : _modo == Modo.Colunas ? C2 - C1 + 1 : (int)Math.Min(int.MaxValue, (long)(R2 - R1 + 1) * (C2 - C1 + 1));
        public Range Cells => new Range(Planilha, R1, C1, R2, C2);
        public Range Rows => new Range(Planilha, R1, C1, R2, C2, Modo.Linhas);
        public Range Columns => new Range(Planilha, R1, C1, R2, C2, Modo.Colunas);
        public Range EntireRow => new Range(Planilha, R1, 1, R2, Worksheet.MaxColunas, Modo.Linhas);
        public Range EntireColumn => new Range(Planilha, 1, C1, Worksheet.MaxLinhas, C2, Modo.Colunas);
        public Worksheet Worksheet => Planilha;
        public Worksheet Parent => Planilha;
        public ExcelApplication Application => Planilha.Application;

        public string Address => R1 == R2 && C1 == C2 ? $"${Letra(C1)}${R1}" : $"${Letra(C1)}${R1}:${Letra(C2)}${R2}";

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[object a] => Item(a);
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[object a, object b] => Item(a, b);

        public Range Item(object a, object? b = null)
        {
            if (_modo == Modo.Linhas && Valor.Vazio(b))
            {
                if (a is string sl) { var x = Endereco(Planilha, sl); return new Range(Planilha, x.R1, C1, x.R2, C2, Modo.Linhas); }
                int i = Convert.ToInt32(a);
                return new Range(Planilha, R1 + i - 1, C1, R1 + i - 1, C2, Modo.Linhas);
            }
            if (_modo == Modo.Colunas && Valor.Vazio(b))
            {
                if (a is string sc) { var x = Endereco(Planilha, sc.Contains(":") ? sc : sc + ":" + sc); return new Range(Planilha, R1, x.C1, R2, x.C2, Modo.Colunas); }
                int j = Convert.ToInt32(a);
                return new Range(Planilha, R1, C1 + j - 1, R2, C1 + j - 1, Modo.Colunas);
            }
            if (Valor.Vazio(b))
            {
                int n = Convert.ToInt32(a) - 1, largura = C2 - C1 + 1;
                return new Range(Planilha, R1 + n / largura, C1 + n % largura, R1 + n / largura, C1 + n % largura);
            }
            int c = b is string letra ? Ponto(letra).coluna : Convert.ToInt32(b);
            int r = Convert.ToInt32(a);
            return new Range(Planilha, R1 + r - 1, C1 + c - 1, R1 + r - 1, C1 + c - 1);
        }

        public Range Offset(object? RowOffset = null, object? ColumnOffset = null)
        {
            int dr = Valor.Vazio(RowOffset) ? 0 : Convert.ToInt32(RowOffset);
            int dc = Valor.Vazio(ColumnOffset) ? 0 : Convert.ToInt32(ColumnOffset);
            return new Range(Planilha, R1 + dr, C1 + dc, R2 + dr, C2 + dc, _modo);
        }

        public Range Resize(object? RowSize = null, object? ColumnSize = null)
        {
            int nr = Valor.Vazio(RowSize) ? R2 - R1 + 1 : Convert.ToInt32(RowSize);
            int nc = Valor.Vazio(ColumnSize) ? C2 - C1 + 1 : Convert.ToInt32(ColumnSize);
            return new Range(Planilha, R1, C1, R1 + nr - 1, C1 + nc - 1);
        }

        // End(xlUp) and End[xlUp]; Offset/Resize/Item/Range also as indexed properties.
        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            switch (binder.Name)
            {
                case "End": result = new Indexador(a => Fim(Convert.ToInt32(a[0]))); return true;
                case "Offset": result = new Indexador(a => Offset(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1))); return true;
                case "Resize": result = new Indexador(a => Resize(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1))); return true;
                case "Range": result = new Indexador(a => Relativo(a)); return true;
            }
            result = Formatacao().Obter(binder.Name);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object? value) => Formatacao().TrySetMember(binder, value);

        // ws.Cells[r, c] = valor: Excel's default member, Value.
        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object? value)
        {
            Item(indexes[0], indexes.Length > 1 ? indexes[1] : null).Value = value;
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
        {
            switch (binder.Name)
            {
                case "End": result = Fim(Convert.ToInt32(args[0])); return true;
                case "Range": result = Relativo(args); return true;
            }
            return Formatacao().TryInvokeMember(binder, args, out result);
        }

        private Propriedades Formatacao()
        {
            if (!Planilha.Formatos.TryGetValue(Address, out var p)) Planilha.Formatos[Address] = p = new Propriedades();
            return p;
        }

        private Range Relativo(object?[] args)
        {
            // Relative to this range; a whole-column reference keeps this range's rows.
            var r = Criar(Planilha, args);
            if (r.R1 == 1 && r.R2 == Worksheet.MaxLinhas) return new Range(Planilha, R1, C1 + r.C1 - 1, R2, C1 + r.C2 - 1);
            return new Range(Planilha, R1 + r.R1 - 1, C1 + r.C1 - 1, Math.Min(R1 + r.R2 - 1, Worksheet.MaxLinhas), Math.Min(C1 + r.C2 - 1, Worksheet.MaxColunas));
        }

        private bool Tem(int r, int c) => !Xl.Cell(r, c).Value.IsBlank;

        private Range Fim(int direcao)
        {
            var usado = Xl.RangeUsed(XLCellsUsedOptions.Contents);
            int ultL = usado?.LastRow().RowNumber() ?? 0, ultC = usado?.LastColumn().ColumnNumber() ?? 0;
            int r = R1, c = C1;
            switch (direcao)
            {
                case -4162: // xlUp
                    if (r > ultL + 1) r = ultL + 1;
                    if (r > 1 && Tem(r, c) && Tem(r - 1, c)) { while (r > 1 && Tem(r - 1, c)) r--; }
                    else { r--; while (r > 1 && !Tem(r, c)) r--; r = Math.Max(r, 1); }
                    break;
                case -4121: // xlDown
                    if (r < Worksheet.MaxLinhas && Tem(r, c) && Tem(r + 1, c)) { while (r < Worksheet.MaxLinhas && Tem(r + 1, c)) r++; }
                    else { r++; while (r <= ultL && !Tem(r, c)) r++; if (r > ultL) r = Worksheet.MaxLinhas; }
                    break;
                case -4159: // xlToLeft
                    if (c > ultC + 1) c = ultC + 1;
                    if (c > 1 && Tem(r, c) && Tem(r, c - 1)) { while (c > 1 && Tem(r, c - 1)) c--; }
                    else { c--; while (c > 1 && !Tem(r, c)) c--; c = Math.Max(c, 1); }
                    break;
                case -4161: // xlToRight
                    if (c < Worksheet.MaxColunas && Tem(r, c) && Tem(r, c + 1)) { while (c < Worksheet.MaxColunas && Tem(r, c + 1)) c++; }
                    else { c++; while (c <= ultC && !Tem(r, c)) c++; if (c > ultC) c = Worksheet.MaxColunas; }
                    break;
            }
            return new Range(Planilha, r, c, r, c);
        }

        /// <summary>
        /// Type and Value are ignored: every call gives the last cell of the used range, unlike
        /// Excel, which also finds blanks, constants, visible cells and more, and raises an error
        /// when none match.
        /// </summary>
        public Range SpecialCells(object Type, object? Value = null)
        {
            // xlCellTypeLastCell (11): the last cell of the used area.
            var u = Planilha.UsedRange;
            return new Range(Planilha, u.R2, u.C2, u.R2, u.C2);
        }

        // ---- data ----
        private (int r2, int c2) Limite()
        {
            int r2 = R2, c2 = C2;
            if (R2 == Worksheet.MaxLinhas || C2 == Worksheet.MaxColunas)
            {
                var u = Planilha.UsedRange;
                if (R2 == Worksheet.MaxLinhas) r2 = Math.Max(R1, u.R2);
                if (C2 == Worksheet.MaxColunas) c2 = Math.Max(C1, u.C2);
            }
            return (r2, c2);
        }

        /// <summary>
        /// A range reaching the sheet's last row or column is read only up to the used range, so
        /// reading whole columns gives a short array where Excel returns every row.
        /// </summary>
        private object? Ler(bool valor2)
        {
            if (R1 == R2 && C1 == C2) return LerCelula(Xl.Cell(R1, C1), valor2);
            var (r2, c2) = Limite();
            var arr = (object?[,])Array.CreateInstance(typeof(object), new[] { r2 - R1 + 1, c2 - C1 + 1 }, new[] { 1, 1 });
            foreach (var cel in Xl.Range(R1, C1, r2, c2).CellsUsed(XLCellsUsedOptions.Contents))
                arr[cel.Address.RowNumber - R1 + 1, cel.Address.ColumnNumber - C1 + 1] = LerCelula(cel, valor2);
            return arr;
        }

        internal static object? LerCelula(IXLCell cel, bool valor2)
        {
            XLCellValue v;
            try { v = cel.Value; }
            catch { return -2146826259; } // #NAME?
            switch (v.Type)
            {
                case XLDataType.Blank: return null;
                case XLDataType.Boolean: return v.GetBoolean();
                case XLDataType.Number: return v.GetNumber();
                case XLDataType.Text: return v.GetText();
                case XLDataType.DateTime: return valor2 ? v.GetDateTime().ToOADate() : v.GetDateTime();
                case XLDataType.TimeSpan: return v.GetTimeSpan().TotalDays;
                default:
                    switch (v.GetError())
                    {
                        case XLError.NullValue: return -2146826288;
                        case XLError.DivisionByZero: return -2146826281;
                        case XLError.IncompatibleValue: return -2146826273;
                        case XLError.CellReference: return -2146826265;
                        case XLError.NameNotRecognized: return -2146826259;
                        case XLError.NumberInvalid: return -2146826252;
                        default: return -2146826246; // #N/A
                    }
            }
        }

        private void Escrever(object? valor)
        {
            if (valor is Array arr && arr.Rank == 2)
            {
                int l0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                // Assigning a smaller array to a larger range leaves the extra cells untouched
                // here; Excel fills them with #N/A.
                int nl = Math.Min(arr.GetLength(0), R2 - R1 + 1), nc = Math.Min(arr.GetLength(1), C2 - C1 + 1);
                for (int i = 0; i < nl; i++)
                    for (int j = 0; j < nc; j++)
                        EscreverCelula(Xl.Cell(R1 + i, C1 + j), arr.GetValue(l0 + i, c0 + j));
                return;
            }
            if (valor is Array lin && lin.Rank == 1 && !(valor is byte[]))
            {
                int nc = Math.Min(lin.Length, C2 - C1 + 1), l0 = lin.GetLowerBound(0);
                for (int r = R1; r <= R2; r++)
                    for (int j = 0; j < nc; j++)
                        EscreverCelula(Xl.Cell(r, C1 + j), lin.GetValue(l0 + j));
                return;
            }
            var (r2, c2) = Limite();
            if (Valor.Vazio(valor) || (valor is string s0 && s0.Length == 0))
            {
                Xl.Range(R1, C1, r2, c2).Clear(XLClearOptions.Contents);
                return;
            }
            for (int r = R1; r <= r2; r++)
                for (int c = C1; c <= c2; c++)
                    EscreverCelula(Xl.Cell(r, c), valor);
        }

        internal static void EscreverCelula(IXLCell cel, object? valor)
        {
            switch (valor)
            {
                case null:
                case Missing:
                case DBNull:
                    cel.Clear(XLClearOptions.Contents);
                    return;
                case string s:
                    EscreverTexto(cel, s);
                    return;
                case bool b: cel.Value = b; return;
                case DateTime d: cel.Value = d; return;
                case double or float or decimal or int or long or short or byte or uint or ulong or ushort or sbyte:
                    cel.Value = Convert.ToDouble(valor, CultureInfo.InvariantCulture);
                    return;
                default:
                    EscreverTexto(cel, Convert.ToString(valor, CultureInfo.CurrentCulture) ?? "");
                    return;
            }
        }

        /// <summary>
        /// Only these date patterns and plain culture numbers are recognized; typed input that
        /// Excel converts, such as percentages like "10%", times on their own or currency, stays
        /// text here.
        /// </summary>
        private static readonly string[] FormatosData = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm" };

        private static void EscreverTexto(IXLCell cel, string s)
        {
            if (s.Length == 0) { cel.Clear(XLClearOptions.Contents); return; }
            if (s[0] == '\'') { cel.Value = s.Substring(1); return; }
            if (EhTexto(cel)) { cel.Value = s; return; }
            if (s.Length > 1 && s[0] == '=') { cel.FormulaA1 = s.Substring(1); return; }
            var cultura = CultureInfo.CurrentCulture;
            if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, cultura, out double d) && !double.IsNaN(d) && !double.IsInfinity(d))
            {
                cel.Value = d;
                return;
            }
            if (DateTime.TryParseExact(s.Trim(), FormatosData, cultura, DateTimeStyles.None, out var dt))
            {
                cel.Value = dt;
                return;
            }
            cel.Value = s;
        }

        private static bool EhTexto(IXLCell cel) =>
            cel.Style.NumberFormat.NumberFormatId == 49 || cel.Style.NumberFormat.Format == "@";

        public object? Value
        {
            get => Ler(false);
            set => Escrever(value);
        }

        public object? Value2
        {
            get => Ler(true);
            set => Escrever(value);
        }

        public object? Formula
        {
            get
            {
                var cel = Xl.Cell(R1, C1);
                return cel.HasFormula ? "=" + cel.FormulaA1 : cel.Value.IsBlank ? "" : Convert.ToString(LerCelula(cel, true), CultureInfo.InvariantCulture);
            }
            set
            {
                if (value is string f && f.StartsWith("=") && f.Length > 1) Xl.Range(R1, C1, R2, C2).FormulaA1 = f.Substring(1);
                else Escrever(value);
            }
        }

        /// <summary>
        /// Excel's FormulaLocal uses the user's language for function names and separators; this
        /// stub treats it exactly as Formula.
        /// </summary>
        public object? FormulaLocal { get => Formula; set => Formula = value; }

        public string Text => Xl.Cell(R1, C1).GetFormattedString();

        private IXLStyle Estilo()
        {
            if (ColunaInteira && LinhaInteira) return Xl.Style;
            if (ColunaInteira) return Xl.Columns(C1, C2).Style;
            if (LinhaInteira) return Xl.Rows(R1, R2).Style;
            return Xl.Range(R1, C1, R2, C2).Style;
        }

        public object NumberFormat
        {
            get
            {
                var nf = Xl.Cell(R1, C1).Style.NumberFormat;
                return !string.IsNullOrEmpty(nf.Format) ? nf.Format : nf.NumberFormatId == 49 ? "@" : "General";
            }
            set => Estilo().NumberFormat.Format = Convert.ToString(value) ?? "General";
        }

        /// <summary>
        /// Likewise, Excel's NumberFormatLocal uses localized format codes, while here it is the
        /// same as NumberFormat.
        /// </summary>
        public object NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }

        public object Hidden
        {
            get => _modo == Modo.Colunas || ColunaInteira ? Xl.Column(C1).IsHidden : Xl.Row(R1).IsHidden;
            set
            {
                bool ocultar = Convert.ToBoolean(value);
                if (_modo == Modo.Colunas || ColunaInteira)
                    for (int c = C1; c <= C2; c++) { if (ocultar) Xl.Column(c).Hide(); else Xl.Column(c).Unhide(); }
                else
                    for (int r = R1; r <= R2; r++) { if (ocultar) Xl.Row(r).Hide(); else Xl.Row(r).Unhide(); }
            }
        }

        public object ColumnWidth
        {
            get => Xl.Column(C1).Width;
            // For spans of 1001 or more columns the new width is silently dropped, whereas Excel
            // sets it on all of them, entire-sheet spans included.
            set { if (C2 - C1 < 1000) Xl.Columns(C1, C2).Width = Convert.ToDouble(value); }
        }

        public object RowHeight
        {
            get => Xl.Row(R1).Height;
            // Likewise, heights are dropped for spans of 100001 rows or more, so an entire-column
            // range never gets its row height set here.
            set { if (R2 - R1 < 100000) Xl.Rows(R1, R2).Height = Convert.ToDouble(value); }
        }

        // ---- actions ----
        public void Clear()
        {
            var (r2, c2) = Limite();
            Xl.Range(R1, C1, r2, c2).Clear();
        }

        public void ClearContents()
        {
            var (r2, c2) = Limite();
            Xl.Range(R1, C1, r2, c2).Clear(XLClearOptions.Contents);
        }

        /// <summary>
        /// With Shift omitted, Excel picks the direction from the range's shape; this stub shifts
        /// up unless Shift is xlShiftToLeft.
        /// </summary>
        public void Delete(object? Shift = null)
        {
            if (LinhaInteira) Xl.Rows(R1, R2).Delete();
            else if (ColunaInteira) Xl.Columns(C1, C2).Delete();
            else if (!Valor.Vazio(Shift) && Convert.ToInt32(Shift) == -4159) Xl.Range(R1, C1, R2, C2).Delete(XLShiftDeletedCells.ShiftCellsLeft);
            else Xl.Range(R1, C1, R2, C2).Delete(XLShiftDeletedCells.ShiftCellsUp);
        }

        /// <summary>
        /// Likewise, Insert here shifts down unless Shift is xlShiftToRight, rather than choosing
        /// by shape, and CopyOrigin is ignored.
        /// </summary>
        public void Insert(object? Shift = null, object? CopyOrigin = null)
        {
            if (LinhaInteira) Xl.Row(R1).InsertRowsAbove(R2 - R1 + 1);
            else if (ColunaInteira) Xl.Column(C1).InsertColumnsBefore(C2 - C1 + 1);
            else if (!Valor.Vazio(Shift) && Convert.ToInt32(Shift) == -4161) Xl.Range(R1, C1, R2, C2).InsertColumnsBefore(C2 - C1 + 1);
            else Xl.Range(R1, C1, R2, C2).InsertRowsAbove(R2 - R1 + 1);
        }

        public void Select(object? Replace = null) => Activate();

        public void Activate()
        {
            Planilha.Activate();
            Planilha.CelulaAtiva = new Range(Planilha, R1, C1, R1, C1);
        }

        /// <summary>
        /// Only Field and Criteria1 reach the filter; Operator, Criteria2 and VisibleDropDown are
        /// ignored, so Excel's two-criteria and operator filters are not reproduced, and the result
        /// is always true.
        /// </summary>
        public object? AutoFilter(object? Field = null, object? Criteria1 = null, object? Operator = null, object? Criteria2 = null, object? VisibleDropDown = null)
        {
            Planilha.Filtrar(this, Field, Criteria1);
            return true;
        }

        /// <summary>
        /// Excel starts searching after the After cell (by default the top-left cell, which is then
        /// checked last), honors LookIn, order and direction, and remembers LookAt and MatchCase
        /// between calls. This stub ignores those and returns the first match by rows from the
        /// top-left cell.
        /// </summary>
        public Range? Find(object What, object? After = null, object? LookIn = null, object? LookAt = null, object? SearchOrder = null,
            object? SearchDirection = null, object? MatchCase = null, object? MatchByte = null, object? SearchFormat = null)
        {
            string alvo = Convert.ToString(What, CultureInfo.CurrentCulture) ?? "";
            bool inteiro = !Valor.Vazio(LookAt) && Convert.ToInt32(LookAt) == 1;
            var comp = !Valor.Vazio(MatchCase) && Convert.ToBoolean(MatchCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var (r2, c2) = Limite();
            var cel = Xl.Range(R1, C1, r2, c2).CellsUsed(XLCellsUsedOptions.Contents)
                .OrderBy(x => x.Address.RowNumber).ThenBy(x => x.Address.ColumnNumber)
                .FirstOrDefault(x =>
                {
                    string t = x.GetFormattedString();
                    return inteiro ? string.Equals(t, alvo, comp) : t.IndexOf(alvo, comp) >= 0;
                });
            return cel == null ? null : new Range(Planilha, cel.Address.RowNumber, cel.Address.ColumnNumber, cel.Address.RowNumber, cel.Address.ColumnNumber);
        }
    }
}
