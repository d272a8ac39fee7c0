/*
 * Builds a formatted report worksheet in the running Excel instance through late-bound COM calls.
 * Any sheet with the requested name is replaced, then a merged banner, an italic subtitle, a
 * header row on row 4 and a data block from row 5 are written and styled. Each data row is an
 * object array indexed by header position, while currency and integer columns are given as 1-based
 * column numbers. Screen updating stays off during the build and is restored in the finally block
 * even when a COM call throws.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Utils
{
    /// <summary>Padrão visual único dos relatórios em Excel (faixa agil, cabeçalho verde, linhas zebradas).</summary>
    internal static partial class EstiloRelatorioDorririo
    {
        /// <summary>Cria aba no formato premium (título verde, subtítulo, tabela com zebrado).</summary>
        public static void AplicarRelatorioPadrao(
            dynamic workbook,
            string nomeAba,
            string tituloBanner,
            string subtitulo,
            string[] headers,
            List<object[]> linhas,
            int[]? colunasMoeda = null,
            int[]? colunasInteiro = null,
            bool ultimaLinhaEhTotal = false)
        {
            dynamic app = ExcelDnaUtil.Application;
            bool prevUpdate = (bool)app.ScreenUpdating;
            app.ScreenUpdating = false;
            try
            {
                dynamic? novaAba = null;
                foreach (dynamic w in workbook.Worksheets)
                {
                    if (w.Name == nomeAba)
                    {
                        // Excel refuses to delete the only sheet in a workbook, so in that case a
                        // new sheet is added first and reused as the target instead of adding
                        // another one below.
                        if ((int)workbook.Worksheets.Count == 1) novaAba = workbook.Worksheets.Add();
                        // Turning alerts off suppresses the delete confirmation prompt; the
                        // finally block turns them back on even if Delete fails.
                        app.DisplayAlerts = false;
                        try { w.Delete(); }
                        finally { app.DisplayAlerts = true; }
                        // Leaves the loop right after deleting, since the Worksheets collection
                        // has just changed; only the first sheet with a matching name is removed.
                        break;
                    }
                }

                dynamic ws = novaAba ?? workbook.Worksheets.Add();
                ws.Name = nomeAba;
                // A failure to set the tab color is ignored so the report is still built.
                try { ws.Tab.Color = CorVerdeEscuro; } catch { }

                int nHeaders = headers.Length;
                int nLinhas = linhas.Count;

                // Banner
                dynamic bannerCell = ws.Range[ws.Cells[1, 1], ws.Cells[1, nHeaders]];
                // The banner spans columns 1 to nHeaders, so headers needs at least one entry;
                // with none, Cells[1, 0] is not a valid cell.
                bannerCell.Merge();
                ws.Cells[1, 1].Value = tituloBanner;
                ws.Rows[1].RowHeight = 35;
                bannerCell.Interior.Color = CorVerdeEscuro;
                bannerCell.Font.Name = "Segoe UI";
                bannerCell.Font.Size = 12;
                bannerCell.Font.Bold = true;
                bannerCell.Font.Color = CorBranco;
                bannerCell.VerticalAlignment = -4108; // center

                // Subtítulo
                ws.Rows[2].RowHeight = 20;
                ws.Cells[2, 1].Value = subtitulo;
                dynamic sec = ws.Cells[2, 1];
                sec.Font.Name = "Segoe UI";
                sec.Font.Size = 9;
                sec.Font.Italic = true;
                sec.Font.Color = CorCinzaTexto;

                // Cabeçalhos premium
                for (int i = 0; i < nHeaders; i++)
                {
                    // Row 3 is left empty as a gap between the subtitle and the headers.
                    dynamic cel = ws.Cells[4, i + 1];
                    cel.Value = headers[i];
                }
                ws.Rows[4].RowHeight = 26;
                dynamic hdr = ws.Range[ws.Cells[4, 1], ws.Cells[4, nHeaders]];
                hdr.Font.Bold = true;
                hdr.Font.Name = "Segoe UI";
                hdr.Font.Size = 10;
                hdr.Font.Color = CorBranco;
                hdr.Interior.Color = CorVerdeEscuro;
                hdr.VerticalAlignment = -4108;

                // Dados premium (escrita em bloco)
                if (nLinhas > 0)
                {
                    // The column numbers are 1-based, which is why the loop below checks c + 1.
                    var numCols = new HashSet<int>(colunasMoeda ?? Array.Empty<int>());
                    var intCols = new HashSet<int>(colunasInteiro ?? Array.Empty<int>());

                    var matriz = new object[nLinhas, nHeaders];
                    for (int r = 0; r < nLinhas; r++)
                    {
                        for (int c = 0; c < nHeaders; c++)
                        {
                            // Each row must have at least nHeaders entries. Decimals in currency
                            // or integer columns are written as double, other values pass through
                            // unchanged, and null becomes an empty string.
                            var v = linhas[r][c];
                            if ((numCols.Contains(c + 1) || intCols.Contains(c + 1)) && v is decimal dv)
                                matriz[r, c] = (double)dv;
                            else
                                matriz[r, c] = v ?? "";
                        }
                    }

                    // Data starts on row 5; with 3 rows, dataBase is 7 and the block covers rows 5
                    // to 7.
                    int dataTopo = 5;
                    int dataBase = dataTopo + nLinhas - 1;
                    for (int c = 1; c <= nHeaders; c++)
                    {
                        dynamic cDest = ws.Range[ws.Cells[dataTopo, c], ws.Cells[dataBase, c]];
                        // Formats are applied before the block write. A column listed as both
                        // currency and integer gets the currency format, and columns in neither
                        // set get the text format "@".
                        if (numCols.Contains(c)) cDest.NumberFormat = FormatoMoeda;
                        else if (intCols.Contains(c))
                        {
                            cDest.NumberFormat = FormatoInteiro;
                            cDest.HorizontalAlignment = -4108;
                        }
                        else cDest.NumberFormat = "@";
                    }

                    dynamic dest = ws.Range[ws.Cells[dataTopo, 1], ws.Cells[dataBase, nHeaders]];
                    // Assigning the 2D array writes the whole block in one COM call instead of one
                    // call per cell.
                    dest.Value = matriz;

                    dynamic font = ws.Range[ws.Cells[dataTopo, 1], ws.Cells[dataBase, nHeaders]];
                    font.Font.Name = "Segoe UI";
                    font.Font.Size = 9.5;

                    dynamic rng = ws.Range[ws.Cells[dataTopo, 1], ws.Cells[dataBase, nHeaders]];
                    rng.Borders.Color = CorBorda;
                    rng.VerticalAlignment = -4108;

                    // Zebrado premium no miolo
                    {
                        // The total row is left out of the zebra stripes. Shading even sheet rows
                        // means that, with data starting on row 5, rows 6, 8 and so on (the 2nd,
                        // 4th… data rows) get the card background.
                        int miolo = ultimaLinhaEhTotal ? dataBase - 1 : dataBase;
                        for (int r = dataTopo; r <= miolo; r++)
                        {
                            ws.Rows[r].RowHeight = 20;
                            if (r % 2 == 0)
                            {
                                var linha = ws.Range[ws.Cells[r, 1], ws.Cells[r, nHeaders]];
                                linha.Interior.Color = CorCardBg;
                            }
                        }
                    }

                    // Última linha em destaque premium
                    if (ultimaLinhaEhTotal && nLinhas >= 1)
                    {
                        // The total is the last data row, for example row 7 when there are 3 rows.
                        int r = dataBase;
                        ws.Rows[r].RowHeight = 24;
                        dynamic rng2 = ws.Range[ws.Cells[r, 1], ws.Cells[r, nHeaders]];
                        rng2.Font.Bold = true;
                        rng2.Font.Name = "Segoe UI";
                        rng2.Font.Size = 10;
                        rng2.Interior.Color = CorFundoSuave;
                        rng2.Font.Color = CorVerdeEscuro;
                        rng2.Borders.Color = CorVerdeAgil;
                    }
                }

                // The sheet must be active before the selection and freeze below, because they act
                // on the active window.
                ws.Activate();

                try
                {
                    app.ActiveWindow.DisplayGridlines = false;
                    // Selecting A5 before freezing keeps rows 1–4 visible while scrolling. Errors
                    // here are ignored.
                    ws.Cells[5, 1].Select();
                    app.ActiveWindow.FreezePanes = true;
                }
                catch { }

                ws.Columns.AutoFit();
                for (int i = 1; i <= nHeaders; i++)
                {
                    double w = (double)ws.Columns[i].ColumnWidth;
                    // Adds 3 to the AutoFit width and clamps the result to 12–55: for example, 8
                    // becomes 12, 20 becomes 23 and 60 becomes 55.
                    ws.Columns[i].ColumnWidth = Math.Min(Math.Max(w + 3, 12), 55);
                }
            }
            finally
            {
                // Restores the earlier setting rather than forcing it on.
                app.ScreenUpdating = prevUpdate;
            }
        }
    }
}
