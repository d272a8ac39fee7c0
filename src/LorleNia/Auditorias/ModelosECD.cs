/*
 * Holds the row and header types of the ECD reports (account totals, period balances, monthly
 * trial-balance lines, the company header, journal and ledger lines). It also has a comparer that
 * orders dotted account codes by their numeric parts, and TabelaECD.Montar, which writes a title,
 * optional subtitle, header row and an object[,] grid into a dynamic worksheet. Montar then styles
 * that grid, filters it and freezes the panes. The models and Montar don't reference each other;
 * callers turn model lists into the grid Montar takes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LorleNia.Auditorias
{
    // Tipos dos relatórios da ECD (Balancete, Balancete Mensal, Razão e Diário)
    internal class ContaContabil : PlanoContaItem
    {
        /// <summary>
        /// Adds debit and credit totals to the fields inherited from PlanoContaItem.
        /// </summary>
        public double Debitos { get; set; }
        public double Creditos { get; set; }
    }

    /// <summary>
    /// One balance record per period, account and cost center; every string defaults to "" rather
    /// than null, so readers can compare or concatenate without null checks.
    /// </summary>
    internal class SaldoPeriodoItem
    {
        public string MesAno { get; set; } = "";
        public string DtIni { get; set; } = "";
        public string DtFin { get; set; } = "";
        public string CodigoConta { get; set; } = "";
        public string CentroCusto { get; set; } = "";
        /// <summary>
        /// IndDcIni and IndDcFin are kept as text next to SaldoInicial and SaldoFinal; nothing here
        /// checks or derives them.
        /// </summary>
        public string IndDcIni { get; set; } = "";
        public string IndDcFin { get; set; } = "";
        public double SaldoInicial { get; set; }
        public double Debitos { get; set; }
        public double Creditos { get; set; }
        public double SaldoFinal { get; set; }
    }

    /// <summary>
    /// Extends a period balance with the account's place in the plan (superior account, level,
    /// type, description, referential account) and two separate liquid balances.
    /// </summary>
    internal class LinhaBalanceteMensal : SaldoPeriodoItem
    {
        public string ContaSuperior { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string ContaReferencial { get; set; } = "";
        public double SaldoInicialLiquido { get; set; }
        public double SaldoFinalLiquido { get; set; }
    }

    /// <summary>
    /// The only public model; all fields are strings defaulting to "", dates included.
    /// </summary>
    public class EmpresaECD
    {
        public string RazaoSocial { get; set; } = "";
        public string Cnpj { get; set; } = "";
        public string Uf { get; set; } = "";
        public string Ie { get; set; } = "";
        public string CodMun { get; set; } = "";
        public string Im { get; set; } = "";
        public string DtIni { get; set; } = "";
        public string DtFin { get; set; } = "";
        public string FinalidadeEscrituracao { get; set; } = "";
        public string FormaEscrituracao { get; set; } = "";
        public string NumOrdemLivro { get; set; } = "";
        public string NaturezaLivro { get; set; } = "";
        public string Nire { get; set; } = "";
        public string Municipio { get; set; } = "";
    }

    /// <summary>
    /// Same shape as EmpresaECD with no added members.
    /// </summary>
    internal class EmpresaDiario : EmpresaECD { }

    internal class LinhaDiario
    {
        public string DataStr { get; set; } = "";
        /// <summary>
        /// The date is kept twice, as text in DataStr and as DateTime in DataDt; nothing here keeps
        /// the two in step.
        /// </summary>
        public DateTime DataDt { get; set; }
        public string NumLcto { get; set; } = "";
        public string TipoLcto { get; set; } = "";
        public string CodConta { get; set; } = "";
        public string NomeConta { get; set; } = "";
        public string ContaSuperior { get; set; } = "";
        public string CentroCusto { get; set; } = "";
        public string TipoDC { get; set; } = "";
        public double ValorDebito { get; set; }
        public double ValorCredito { get; set; }
        public string Historico { get; set; } = "";
        public string Participante { get; set; } = "";
        public string Documento { get; set; } = "";
        /// <summary>
        /// OrdemArquivo is a plain int carried with the line; no type here assigns or sorts by it.
        /// </summary>
        public int OrdemArquivo { get; set; }
    }

    /// <summary>
    /// A journal line plus Valor, Debito, Credito, the running SaldoApos and its IndDcApos text.
    /// </summary>
    internal class LinhaRazao : LinhaDiario
    {
        public double Valor { get; set; }
        public double Debito { get; set; }
        public double Credito { get; set; }
        public double SaldoApos { get; set; }
        public string IndDcApos { get; set; } = "";
    }

    // Ordena códigos de conta por partes numéricas: "1.2" antes de "1.10"
    internal class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// Splits both codes on '.' and compares part by part, numerically when both parts parse as
        /// long, otherwise ordinally; the first unequal part decides, so "1.2" vs "1.10" compares 2
        /// with 10 and returns negative. If every shared part is equal, the code with fewer parts
        /// sorts first ("1" before "1.1"). Null is treated as "", one empty part.
        /// </summary>
        public int Compare(string x, string y)
        {
            var a = (x ?? "").Split('.');
            var b = (y ?? "").Split('.');
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                // Numerically equal parts such as "01" and "1" tie, so "01.2" and "1.2" compare as
                // 0. Mixed parts like "2" vs "A" fall to ordinal, putting the digit first.
                int cmp = long.TryParse(a[i], out long na) && long.TryParse(b[i], out long nb)
                    ? na.CompareTo(nb) : string.CompareOrdinal(a[i], b[i]);
                if (cmp != 0) return cmp;
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    // Tabela padrão dos relatórios da ECD (título, subtítulo, cabeçalho, dados zebrados, filtro e painel congelado)
    internal static class TabelaECD
    {
        // Paleta única dos relatórios (EstiloRelatorioDorririo)
        internal static readonly int CorEscuroPrim = LorleNia.Utils.EstiloRelatorioDorririo.CorVerdeEscuro;
        internal static readonly int CorCardBg = LorleNia.Utils.EstiloRelatorioDorririo.CorCardBg;
        internal static readonly int CorBorda = LorleNia.Utils.EstiloRelatorioDorririo.CorBorda;
        internal static readonly int CorTextoLabel = LorleNia.Utils.EstiloRelatorioDorririo.CorCinzaTexto;
        internal static readonly int CorTextoBranco = LorleNia.Utils.EstiloRelatorioDorririo.CorBranco;
        /// <summary>
        /// Excel number format with positive, negative, zero and text sections; zero shows as a
        /// dash.
        /// </summary>
        internal const string FormatoMoeda = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";

        /// <summary>
        /// Title goes in row 1 merged across headers.Length columns, subtitle in row 2, headers in
        /// row linhaCab and data right below; dados must have as many columns as headers.
        /// colunasMoeda are 1-based sheet column numbers.
        /// </summary>
        internal static void Montar(dynamic ws, string titulo, string subtitulo, int linhaCab, string[] headers, object[,] dados, params int[] colunasMoeda)
        {
            int numCols = headers.Length, total = dados.GetLength(0);
            // With linhaCab 4 and 10 data rows, data fills rows 5 to 14.
            int ini = linhaCab + 1, fim = linhaCab + total;
            // Any failure setting the tab color is ignored and the table is still built.
            try { ws.Tab.Color = CorEscuroPrim; } catch { }

            dynamic rngTit = ws.Range[ws.Cells[1, 1], ws.Cells[1, numCols]];
            rngTit.Merge();
            ws.Cells[1, 1].Value = titulo;
            ws.Rows[1].RowHeight = 35;
            rngTit.Interior.Color = CorEscuroPrim;
            rngTit.Font.Name = "Segoe UI";
            rngTit.Font.Size = 12;
            rngTit.Font.Bold = true;
            rngTit.Font.Color = CorTextoBranco;
            rngTit.VerticalAlignment = -4108;

            // Only null skips row 2; an empty string still writes and styles the cell.
            if (subtitulo != null)
            {
                ws.Rows[2].RowHeight = 20;
                ws.Cells[2, 1].Value = subtitulo;
                ws.Cells[2, 1].Font.Name = "Segoe UI";
                ws.Cells[2, 1].Font.Size = 9;
                ws.Cells[2, 1].Font.Italic = true;
                ws.Cells[2, 1].Font.Color = CorTextoLabel;
            }

            for (int c = 0; c < numCols; c++) ws.Cells[linhaCab, c + 1].Value = headers[c];
            ws.Rows[linhaCab].RowHeight = 26;
            dynamic rngHeader = ws.Range[ws.Cells[linhaCab, 1], ws.Cells[linhaCab, numCols]];
            rngHeader.Font.Bold = true;
            rngHeader.Font.Name = "Segoe UI";
            rngHeader.Font.Size = 10;
            rngHeader.Interior.Color = CorEscuroPrim;
            rngHeader.Font.Color = CorTextoBranco;
            rngHeader.VerticalAlignment = -4108;
            rngHeader.Borders.Color = CorBorda;
            rngHeader.Borders.LineStyle = 1;

            // With no data rows, the data range, currency format, banding and filter are skipped
            // (fim would be linhaCab); the header is still styled and panes still frozen.
            if (total > 0)
            {
                dynamic rngDados = ws.Range[ws.Cells[ini, 1], ws.Cells[fim, numCols]];
                // The whole grid is written in one assignment rather than cell by cell.
                rngDados.Value = dados;
                rngDados.Font.Name = "Segoe UI";
                rngDados.Font.Size = 9;
                rngDados.VerticalAlignment = -4108;
                rngDados.Borders.Color = CorBorda;
                rngDados.Borders.LineStyle = 1;
                foreach (int c in colunasMoeda) ws.Range[ws.Cells[ini, c], ws.Cells[fim, c]].NumberFormat = FormatoMoeda;
                // Bands every other row starting at the first data row: with ini 5, rows 5, 7, 9
                // get the card background.
                for (int r = ini; r <= fim; r += 2) ws.Range[ws.Cells[r, 1], ws.Cells[r, numCols]].Interior.Color = CorCardBg;
                // The filter range starts at the header row so the headers become the filter
                // buttons.
                ws.Range[ws.Cells[linhaCab, 1], ws.Cells[fim, numCols]].AutoFilter(1);
            }

            // Acts on the application's active window, not on ws directly, so ws must be the
            // active sheet for the freeze to land on it.
            ws.Application.ActiveWindow.SplitRow = linhaCab;
            ws.Application.ActiveWindow.FreezePanes = true;
        }
    }
}
