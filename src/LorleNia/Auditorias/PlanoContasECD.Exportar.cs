/*
 * Builds a new Excel workbook with one sheet that lists chart-of-accounts items under a dark title
 * band, a subtitle line and four summary cards. The layout is fixed: cards in rows 4 and 5, column
 * headers in row 7 and data from row 8 on. The card formulas and the data writes both depend on
 * these rows, so moving startRow means the card ranges move with it. Rows are written in one block
 * from a 2D array and then styled, filtered and frozen, and column widths are finally handed to
 * AjustarColunas.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LorleNia.Auditorias
{
    public static partial class PlanoContasECD
    {
        private static void ExportarPlanoContas(List<PlanoContaItem> contas, string empresa, string dtIni, string dtFin)
        {
            // The Excel object model is used late-bound through dynamic, so member names here are
            // checked only at run time.
            dynamic excel = ExcelDnaUtil.Application;
            dynamic novaAba = excel.Workbooks.Add();
            dynamic plan1 = novaAba.Worksheets[1];
            plan1.Name = "Plano de Contas ECD";

            // ColorTranslator.ToOle turns each RGB color into the OLE integer (red in the low
            // byte) that Interior.Color and Font.Color expect.
            int CorEscuroPrim = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(11, 37, 31));    // #0B251F
            int CorDestaque = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(0, 229, 153));      // #00E599
            int CorCardBg = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(248, 250, 252));     // #F8FAFC
            int CorBorda = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(203, 213, 225));      // #CBD5E1
            int CorTextoLabel = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(100, 116, 139)); // #64748B
            // 16777215 is 0xFFFFFF, which is white in either byte order, so it needs no
            // conversion.
            int CorTextoBranco = 16777215;                                                           // Branco puro
            int CorFundoCinza = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(248, 250, 252)); // Cinza Gelo

            // Any failure while setting the tab color is swallowed so the rest of the export still
            // runs.
            try { plan1.Tab.Color = CorEscuroPrim; } catch { }
            
            int totalContas = contas.Count;

            // Titulo e subtitulo
            plan1.Range["A1:H1"].Merge();
            plan1.Cells[1, 1].Value = "LORLENIA - PLANO DE CONTAS ECD (SPED CONTÁBIL)";
            plan1.Rows[1].RowHeight = 35;
            plan1.Range["A1:H1"].Interior.Color = CorEscuroPrim;
            plan1.Range["A1:H1"].Font.Name = "Segoe UI";
            plan1.Range["A1:H1"].Font.Size = 12;
            plan1.Range["A1:H1"].Font.Bold = true;
            plan1.Range["A1:H1"].Font.Color = CorTextoBranco;
            // -4108 is the Excel constant for centered alignment; -4131 further down is left
            // alignment.
            plan1.Range["A1:H1"].VerticalAlignment = -4108;
            
            plan1.Rows[2].RowHeight = 20;
            // N0 adds group separators by the current culture, for example 1234 becomes "1.234"
            // under pt-BR.
            plan1.Cells[2, 1].Value = $"Empresa: {empresa} | Período: {dtIni} a {dtFin} | {totalContas:N0} contas cadastradas";
            plan1.Cells[2, 1].Font.Name = "Segoe UI";
            plan1.Cells[2, 1].Font.Size = 9;
            plan1.Cells[2, 1].Font.Italic = true;
            plan1.Cells[2, 1].Font.Color = CorTextoLabel;

            // Cards
            int startRow = 8;
            // With 3 accounts the data spans rows 8 to 10; with none, endRow is 7, the header row,
            // which is why later steps check totalContas first.
            int endRow = startRow + totalContas - 1;

            // The cards hold live formulas over the data rows, so they recount after the sheet is
            // edited; with no accounts a literal "0" is used instead of a reversed range like
            // A8:A7.
            CriarCard(plan1, "A4:B4", "A5:B5", "TOTAL DE CONTAS", totalContas > 0 ? $"=COUNTA(A{startRow}:A{endRow})" : "0", false, CorCardBg, CorBorda, CorTextoLabel, CorEscuroPrim);
            CriarCard(plan1, "C4:D4", "C5:D5", "CONTAS SINTÉTICAS", totalContas > 0 ? $"=COUNTIF(D{startRow}:D{endRow}, \"Sintética\")" : "0", false, CorCardBg, CorBorda, CorTextoLabel, CorEscuroPrim);
            CriarCard(plan1, "E4:F4", "E5:F5", "CONTAS ANALÍTICAS", totalContas > 0 ? $"=COUNTIF(D{startRow}:D{endRow}, \"Analítica\")" : "0", false, CorCardBg, CorBorda, CorTextoLabel, CorEscuroPrim);
            // COUNTIF with "<>" counts non-blank cells, which works because a missing reference
            // account is written as null below.
            CriarCard(plan1, "G4:H4", "G5:H5", "COM CTA REFERENCIAL", totalContas > 0 ? $"=COUNTIF(G{startRow}:G{endRow}, \"<>\")" : "0", false, CorCardBg, CorBorda, CorTextoLabel, CorEscuroPrim);

            int startHeader = 7;
            string[] headers = { "COD_CTA", "COD_CTA_SUP", "NIVEL", "TIPO", "NATUREZA", "DESCRICAO", "COD_CTA_REF", "DATA_INCLUSAO_ALTERACAO" };
            int numCols = headers.Length;

            for (int cIdx = 0; cIdx < numCols; cIdx++)
            {
                plan1.Cells[startHeader, cIdx + 1].Value = headers[cIdx];
            }

            // Dados
            var dados = new object[totalContas, numCols];
            for (int i = 0; i < totalContas; i++)
            {
                // The leading apostrophe makes Excel store account codes as text, so they are not
                // turned into numbers or dates.
                dados[i, 0] = "'" + contas[i].Codigo;
                dados[i, 1] = "'" + contas[i].ContaSuperior;
                dados[i, 2] = contas[i].Nivel;
                dados[i, 3] = contas[i].Tipo;
                dados[i, 4] = contas[i].DescricaoNatureza;
                dados[i, 5] = contas[i].Descricao;
                dados[i, 6] = string.IsNullOrEmpty(contas[i].ContaReferencial) ? null : "'" + contas[i].ContaReferencial;
                dados[i, 7] = contas[i].DataInclusaoAlteracao;
            }

            if (totalContas > 0)
            {
                dynamic startCell = plan1.Cells[startRow, 1];
                dynamic dynEnd = plan1.Cells[endRow, numCols];
                // The array size is exactly totalContas by numCols, matching the target range cell
                // for cell.
                plan1.Range[startCell, dynEnd].Value = dados;
            }

            // Formatacao da tabela
            plan1.Rows[startHeader].RowHeight = 26;
            dynamic rngHeader = plan1.Range[plan1.Cells[startHeader, 1], plan1.Cells[startHeader, numCols]];
            rngHeader.Font.Bold = true;
            rngHeader.Font.Name = "Segoe UI";
            rngHeader.Font.Size = 10;
            rngHeader.Interior.Color = CorEscuroPrim;
            rngHeader.Font.Color = CorTextoBranco;
            rngHeader.VerticalAlignment = -4108;

            if (totalContas > 0)
            {
                dynamic rngDados = plan1.Range[plan1.Cells[startRow, 1], plan1.Cells[endRow, numCols]];
                rngDados.Font.Name = "Segoe UI";
                rngDados.Font.Size = 9;
                rngDados.VerticalAlignment = -4108;

                // Alignment is set on whole columns, so it also applies to the title, subtitle and
                // card cells above the table.
                plan1.Columns[1].HorizontalAlignment = -4131; // Esquerda
                plan1.Columns[2].HorizontalAlignment = -4131; // Esquerda
                plan1.Columns[3].HorizontalAlignment = -4108; // Centro
                plan1.Columns[4].HorizontalAlignment = -4108; // Centro
                plan1.Columns[5].HorizontalAlignment = -4131; // Esquerda
                plan1.Columns[6].HorizontalAlignment = -4131; // Esquerda
                plan1.Columns[7].HorizontalAlignment = -4108; // Centro
                plan1.Columns[8].HorizontalAlignment = -4108; // Centro

                // Stepping by two shades rows 8, 10, 12 and so on, starting with the first data
                // row.
                for (int r = startRow; r <= endRow; r += 2)
                {
                    plan1.Range[plan1.Cells[r, 1], plan1.Cells[r, numCols]].Interior.Color = CorFundoCinza;
                }

                for (int r = 0; r < totalContas; r++)
                {
                    // The exact text "Sintética" must match the value the synthetic-accounts card
                    // counts.
                    if (contas[r].Tipo == "Sintética")
                    {
                        plan1.Range[plan1.Cells[startRow + r, 1], plan1.Cells[startRow + r, numCols]].Font.Bold = true;
                    }
                }

                rngDados.Borders.Color = CorBorda;
                rngDados.Borders.LineStyle = 1;

                rngHeader.Borders.Color = CorBorda;
                rngHeader.Borders.LineStyle = 1;

                // The filter covers the header row through the last data row.
                plan1.Range[plan1.Cells[startHeader, 1], plan1.Cells[endRow, numCols]].AutoFilter(1);
            }

            // Freezing below row 7 keeps the title, cards and headers in view; this acts on the
            // active window, which is taken to be the new workbook.
            plan1.Application.ActiveWindow.SplitRow = startHeader;
            plan1.Application.ActiveWindow.FreezePanes = true;

            AjustarColunas(plan1, numCols);
        }
    }
}
