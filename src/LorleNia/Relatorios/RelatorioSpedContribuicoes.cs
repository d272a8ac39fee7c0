/*
 * Builds a formatted Excel report of SPED Contribuições data through Excel-DNA's host Excel
 * application, with one worksheet per entry of the input list. For each entry it names the sheet
 * from the digits of the CNPJ and period dates, writes a title, a subtitle and four summary cards,
 * then stacks the PIS block and the COFINS block of tables below them. The table writers are local
 * functions that share the iteration's sheet, colors, header arrays and a running row cursor, and
 * each one moves that cursor past what it wrote. After the tables, the code sets a number format
 * on columns B:H, freezes the rows above the tables, and limits the widths of columns A–H.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public partial class rSpedContribuicoes
    {
        /// <summary>
        /// Each SpedContribuicoesData becomes one sheet, in list order. An empty list leaves the
        /// new workbook with its default sheet untouched, and a null list throws at the foreach.
        /// ApuracaoPis and ApuracaoCofins are dereferenced without checks, so a null value there
        /// throws.
        /// </summary>
        private static void GerarRelatorioExcel(List<SpedContribuicoesData> listDados)
        {
            // The host Excel object model is reached through dynamic, late-bound COM calls, so
            // member names like Workbooks, Sheets and Range are resolved only at runtime and typos
            // surface as runtime exceptions.
            dynamic workbooks = ExcelDnaUtil.Application.Workbooks;

            // The new workbook's existing first sheet is reused for the first entry instead of
            // adding one, so no blank default sheet is left behind.
            dynamic workbook = workbooks.Add();
            bool isFirst = true;
            // Excel's four-section accounting format: positive, negative, zero (shown as a dash)
            // and text, separated by semicolons.
            string nFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            // Case-insensitive because Excel treats sheet names differing only in case as
            // duplicates and rejects assigning one.
            var nomesUsados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var regra in listDados)
            {
                dynamic sheet;

                if (isFirst)
                {
                    // Excel collections are 1-based, so Sheets[1] is the first sheet.
                    sheet = workbook.Sheets[1];
                    isFirst = false;
                }
                else
                {
                    // Appending after the current last sheet keeps sheet order equal to list
                    // order.
                    sheet = workbook.Sheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
                }

                // Apelido: CNPJ apenas números + Data Inicial Apenas Números + Data Final Apenas Numeros
                string cnpjLimpo = new string((regra.CNPJ ?? "").ToCharArray().Where(char.IsDigit).ToArray());
                // Null inputs become empty strings, and every non-digit character is dropped, e.g.
                // "12.345/67" gives "1234567".
                string dI = new string((regra.DataInicio ?? "").ToCharArray().Where(char.IsDigit).ToArray());
                string dF = new string((regra.DataFim ?? "").ToCharArray().Where(char.IsDigit).ToArray());
                
                // The name has the shape "{cnpj}_{start}-{end}", so with no digits at all only the
                // separators "_-" remain, which the next line detects.
                string nomeAba = $"{cnpjLimpo}_{dI}-{dF}";
                // This fallback is used only when the CNPJ and both dates contain no digits.
                if (nomeAba.Trim() == "_-") nomeAba = "Resumo (" + regra.Arquivo + ")";
                
                // Excel sheet names can not exceed 31 characters
                if (nomeAba.Length > 31) nomeAba = nomeAba.Substring(0, 31);

                // This loop de-duplicates names within the workbook. HashSet.Add returns false on
                // a collision, so suffixes "(2)", "(3)", … are tried in turn, cutting the base so
                // the total stays within 31. Example: a 31-char base that collides becomes its
                // first 28 chars plus "(2)", 31 in total.
                string nomeBase = nomeAba;
                int sufixo = 2;
                while (!nomesUsados.Add(nomeAba))
                {
                    string suf = "(" + sufixo++ + ")";
                    nomeAba = (nomeBase.Length + suf.Length > 31 ? nomeBase.Substring(0, 31 - suf.Length) : nomeBase) + suf;
                }
                
                // The name is assigned only after de-duplication, since Excel throws when a sheet
                // name is already in use.
                sheet.Name = nomeAba;

                // Brand Aesthetic Colors
                int corVerdeEscuro = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
                // ColorTranslator.ToOle turns RGB into the OLE integer (blue in the high byte)
                // that Excel's Color properties expect, so raw ARGB values cannot be used here.
                int corVerdeAgil = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(0, 229, 153));
                int corFundoSuave = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(230, 251, 243));
                int corFundoBranco = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
                int corBorda = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(203, 213, 225));
                int corTextoSuave = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(100, 116, 139));
                // A literal is enough for white because its red, green and blue bytes are equal,
                // so the RGB and OLE orderings give the same integer.
                int corBranco = 16777215;
                int corZebra = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
                int corTotalBg = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(241, 245, 249));

                // Cor da aba
                try { sheet.Tab.Color = corVerdeEscuro; } catch { }

                // Header Merges
                sheet.Range["A1:H1"].Merge();

                // After a merge, the value goes into the top-left cell of the merged area.
                sheet.Cells[1, 1].Value = "LORLENIA - RESUMO SPED CONTRIBUIÇÕES (APURAÇÃO PIS / COFINS)";
                dynamic mainTitleRange = sheet.Range["A1:H1"];
                mainTitleRange.Interior.Color = corVerdeEscuro;
                mainTitleRange.Font.Color = corBranco;
                mainTitleRange.Font.Size = 12;
                mainTitleRange.Font.Name = "Segoe UI";
                mainTitleRange.Font.Bold = true;
                mainTitleRange.VerticalAlignment = -4108; // xlCenter
                sheet.Rows[1].RowHeight = 35;

                // Period and company fields are shown as stored, not in the digit-only form used
                // for the sheet name.
                sheet.Cells[2, 1].Value = $"Período: {regra.DataInicio} a {regra.DataFim} | Empresa: {regra.CNPJ} - {regra.NomeEmpresa}";
                dynamic subTitleRange = sheet.Cells[2, 1];
                subTitleRange.Font.Color = corTextoSuave;
                subTitleRange.Font.Size = 9;
                subTitleRange.Font.Name = "Segoe UI";
                subTitleRange.Font.Italic = true;
                sheet.Rows[2].RowHeight = 20;

                // Summary Cards - PIS Recolher
                CriarCard(sheet, "A4:B4", "A5:B5", "PIS A RECOLHER (M200)", regra.ApuracaoPis.TotalRecolher.ToString("N2"), true, corFundoSuave, corVerdeAgil, corVerdeEscuro, corVerdeEscuro);
                // The card values are preformatted "N2" strings, so the current culture decides
                // the separators shown.
                CriarCard(sheet, "C4:D4", "C5:D5", "COFINS A RECOLHER (M600)", regra.ApuracaoCofins.TotalRecolher.ToString("N2"), true, corFundoSuave, corVerdeAgil, corVerdeEscuro, corVerdeEscuro);

                // The two credit cards use the neutral white/border palette to set them apart from
                // the two green amounts to be paid.
                CriarCard(sheet, "E4:F4", "E5:F5", "CRÉDITO PIS (M100)", regra.ValorCredPisM100.ToString("N2"), true, corFundoBranco, corBorda, corTextoSuave, corVerdeEscuro);
                CriarCard(sheet, "G4:H4", "G5:H5", "CRÉDITO COFINS (M500)", regra.ValorCredCofinsM500.ToString("N2"), true, corFundoBranco, corBorda, corTextoSuave, corVerdeEscuro);

                // Tabelas Headers builder
                string[] cabecalhosM = { "Cód. Contribuição", "Receita Bruta", "Base de Cálculo", "Alíquota (%)", "Valor Apurado", "Ajustes Acréscimo", "Ajustes Redução", "Contrib. do Período" };
                // This layout spans nine columns (A–I), one more than cabecalhosM, so the 105 and
                // 110 tables merge and border through column I.
                string[] cabecalhosM105 = { "Nat. BC Crédito", "CST", "Base Tot.", "Base Cumul.", "Base Não Cumul.", "Base Apuração", "Alíquota (%)", "Imposto", "Desc. Crédito" };
                // The empty entries leave E–H blank so that "Descr. Ajuste" lands in column I,
                // matching the data rows, which write the description to column 9.
                string[] cabecalhosM110 = { "Ind. Aj.", "Cód. Aj.", "Num. Doc.", "Valor do Ajuste", "", "", "", "", "Descr. Ajuste" };

                // Rows 1–5 hold the title, subtitle and cards, and row 6 stays blank as the freeze
                // boundary. The local functions below capture currentRow and advance it, so each
                // block starts where the previous one ended.
                int currentRow = 7;

                // Skips null or empty lists entirely. Otherwise it writes a merged title row, a
                // header row and one row per item, and leaves one blank row. Example: starting at
                // row 7 with 3 items, the title is on 7, the header on 8, the items on 9–11, and
                // the cursor ends at 13.
                void ImportarAtivaTabelaM(string headerTitle, List<M210_M610> listItens)
                {
                    if (listItens == null || listItens.Count == 0) return;

                    sheet.Cells[currentRow, 1] = headerTitle;
                    dynamic titleRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    titleRange.Merge();
                    titleRange.Interior.Color = corVerdeAgil;
                    titleRange.Font.Color = corVerdeEscuro;
                    titleRange.Font.Bold = true;
                    titleRange.Font.Size = 9;
                    titleRange.Font.Name = "Segoe UI";
                    currentRow++;

                    for (int i = 0; i < cabecalhosM.Length; i++)
                    {
                        sheet.Cells[currentRow, i + 1] = cabecalhosM[i];
                    }

                    dynamic headerRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    headerRange.Interior.Color = corFundoSuave;
                    headerRange.Font.Color = corVerdeEscuro;
                    headerRange.Font.Bold = true;
                    headerRange.Font.Size = 9;
                    headerRange.Font.Name = "Segoe UI";
                    headerRange.HorizontalAlignment = -4108; // xlCenter
                    headerRange.Borders.Color = corBorda;
                    currentRow++;

                    foreach (var it in listItens)
                    {
                        sheet.Cells[currentRow, 1] = it.CodContribuicao;
                        // Amounts are written as culture-formatted text strings (two decimals,
                        // four for the rate) rather than raw numbers.
                        sheet.Cells[currentRow, 2] = it.ReceitaBruta.ToString("N2");
                        sheet.Cells[currentRow, 3] = it.BaseCalculo.ToString("N2");
                        sheet.Cells[currentRow, 4] = it.Aliquota.ToString("N4");
                        sheet.Cells[currentRow, 5] = it.ValorApurado.ToString("N2");
                        sheet.Cells[currentRow, 6] = it.AjusteAcrescimo.ToString("N2");
                        sheet.Cells[currentRow, 7] = it.AjusteReducao.ToString("N2");
                        sheet.Cells[currentRow, 8] = it.ContribuicaoPeriodo.ToString("N2");

                        dynamic rRow = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                        rRow.Font.Name = "Segoe UI";
                        rRow.Font.Size = 9;
                        rRow.Font.Color = corVerdeEscuro;
                        rRow.Borders.Color = corBorda;
                        // A Range call on a range is relative to it, so "C:H" here means the 3rd
                        // to 8th cells of this row, not sheet columns C–H.
                        rRow.Range("C:H").HorizontalAlignment = -4152; // xlRight
                        rRow.Range("D:D").NumberFormat = nFormat;

                        // Striping follows the absolute sheet row number, not the item index, so
                        // the first data row of a table may or may not be shaded depending on
                        // where the table starts.
                        if (currentRow % 2 == 0)
                        {
                            rRow.Interior.Color = corZebra;
                        }

                        currentRow++;
                    }
                    // Blank separator row before the next block.
                    currentRow++;
                }

                // Same title, header and rows layout as ImportarAtivaTabelaM, but nine columns
                // wide, for the credit-base detail records.
                void ImportarAtivaTabela105(string headerTitle, List<M105_M505> listItens)
                {
                    if (listItens == null || listItens.Count == 0) return;

                    sheet.Cells[currentRow, 1] = headerTitle;
                    dynamic titleRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                    titleRange.Merge();
                    titleRange.Interior.Color = corVerdeAgil;
                    titleRange.Font.Color = corVerdeEscuro;
                    titleRange.Font.Bold = true;
                    titleRange.Font.Size = 9;
                    titleRange.Font.Name = "Segoe UI";
                    currentRow++;

                    for (int i = 0; i < cabecalhosM105.Length; i++)
                    {
                        sheet.Cells[currentRow, i + 1] = cabecalhosM105[i];
                    }

                    dynamic headerRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                    headerRange.Interior.Color = corFundoSuave;
                    headerRange.Font.Color = corVerdeEscuro;
                    headerRange.Font.Bold = true;
                    headerRange.Font.Size = 9;
                    headerRange.Font.Name = "Segoe UI";
                    headerRange.HorizontalAlignment = -4108;
                    headerRange.Borders.Color = corBorda;
                    currentRow++;

                    foreach (var it in listItens)
                    {
                        sheet.Cells[currentRow, 1] = it.NatBcCred;
                        // The leading apostrophe makes Excel store the CST as text, which keeps
                        // leading zeros that numeric parsing would drop.
                        sheet.Cells[currentRow, 2] = "'" + it.Cst;
                        sheet.Cells[currentRow, 3] = it.VlBcTot.ToString("N2");
                        sheet.Cells[currentRow, 4] = it.VlBcCump.ToString("N2");
                        sheet.Cells[currentRow, 5] = it.VlBcNaoCum.ToString("N2");
                        sheet.Cells[currentRow, 6] = it.VlBc.ToString("N2");
                        sheet.Cells[currentRow, 7] = it.Aliquota.ToString("N4");
                        sheet.Cells[currentRow, 8] = it.Imposto.ToString("N2");
                        sheet.Cells[currentRow, 9] = it.DescCred;

                        dynamic rRow = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                        rRow.Font.Name = "Segoe UI";
                        rRow.Font.Size = 9;
                        rRow.Font.Color = corVerdeEscuro;
                        rRow.Borders.Color = corBorda;
                        rRow.Range("C:I").HorizontalAlignment = -4152;
                        // In this table the rate sits in column G, the 7th cell of the row.
                        rRow.Range("G:G").NumberFormat = nFormat;

                        if (currentRow % 2 == 0)
                        {
                            rRow.Interior.Color = corZebra;
                        }

                        currentRow++;
                    }
                    currentRow++;
                }

                // Adjustment rows fill only columns A–D and I. E–H stay empty but still get
                // borders, fonts and striping because the styling range spans A–I.
                void ImportarAtivaTabela110(string headerTitle, List<M110_M510> listItens)
                {
                    if (listItens == null || listItens.Count == 0) return;

                    sheet.Cells[currentRow, 1] = headerTitle;
                    dynamic titleRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                    titleRange.Merge();
                    titleRange.Interior.Color = corVerdeAgil;
                    titleRange.Font.Color = corVerdeEscuro;
                    titleRange.Font.Bold = true;
                    titleRange.Font.Size = 9;
                    titleRange.Font.Name = "Segoe UI";
                    currentRow++;

                    for (int i = 0; i < cabecalhosM110.Length; i++)
                    {
                        sheet.Cells[currentRow, i + 1] = cabecalhosM110[i];
                    }

                    dynamic headerRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                    headerRange.Interior.Color = corFundoSuave;
                    headerRange.Font.Color = corVerdeEscuro;
                    headerRange.Font.Bold = true;
                    headerRange.Font.Size = 9;
                    headerRange.Font.Name = "Segoe UI";
                    headerRange.HorizontalAlignment = -4108;
                    headerRange.Borders.Color = corBorda;
                    currentRow++;

                    foreach (var it in listItens)
                    {
                        sheet.Cells[currentRow, 1] = it.IndAj;
                        sheet.Cells[currentRow, 2] = "'" + it.CodAj;
                        // The apostrophe keeps codes and document numbers as text, and a null
                        // NumDoc becomes an empty cell rather than the text "null".
                        sheet.Cells[currentRow, 3] = "'" + (it.NumDoc ?? "");
                        sheet.Cells[currentRow, 4] = it.VlAj.ToString("N2");
                        sheet.Cells[currentRow, 9] = it.DescrAj ?? "";

                        dynamic rRow = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 9]);
                        rRow.Font.Name = "Segoe UI";
                        rRow.Font.Size = 9;
                        rRow.Font.Color = corVerdeEscuro;
                        rRow.Borders.Color = corBorda;
                        rRow.Range("D:I").HorizontalAlignment = -4152;

                        if (currentRow % 2 == 0)
                        {
                            rRow.Interior.Color = corZebra;
                        }

                        currentRow++;
                    }
                    currentRow++;
                }

                
                // Unlike the table writers, this has no empty check: the block is always written
                // and resumo is dereferenced directly. It writes a title, a header, a regime row
                // and four label/value rows, then moves the cursor two rows, leaving one blank. It
                // reads RegimeTributario from the outer loop's current entry.
                void ImportarResumoM200(string headerTitle, M200_M600 resumo)
                {
                    sheet.Cells[currentRow, 1] = headerTitle;
                    dynamic titleRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    titleRange.Merge();
                    titleRange.Interior.Color = corVerdeAgil;
                    titleRange.Font.Color = corVerdeEscuro;
                    titleRange.Font.Bold = true;
                    titleRange.Font.Size = 9;
                    titleRange.Font.Name = "Segoe UI";
                    currentRow++;

                    // These headers label columns B–H, but this block writes values only into
                    // column B.
                    string[] colsM200 = { "Descrição", "Receita Bruta", "Base Cálculo", "Alíq (%)", "Valor Apurado", "Acréscimo", "Redução", "Apurado/Período" };
                    for (int i = 0; i < colsM200.Length; i++)
                    {
                        sheet.Cells[currentRow, i + 1] = colsM200[i];
                    }

                    dynamic headerRange = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    headerRange.Interior.Color = corFundoSuave;
                    headerRange.Font.Color = corVerdeEscuro;
                    headerRange.Font.Bold = true;
                    headerRange.Font.Size = 9;
                    headerRange.Font.Name = "Segoe UI";
                    headerRange.HorizontalAlignment = -4108;
                    headerRange.Borders.Color = corBorda;
                    currentRow++;

                    sheet.Cells[currentRow, 1] = "Regime de apuração";
                    sheet.Cells[currentRow, 2] = regra.RegimeTributario;
                    dynamic ra1 = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    ra1.Interior.Color = corFundoBranco;
                    ra1.Font.Name = "Segoe UI";
                    ra1.Font.Bold = true;
                    ra1.Font.Size = 9;
                    ra1.Font.Color = corVerdeEscuro;
                    // The regime row is centered, unlike the amount rows below, which are
                    // right-aligned.
                    ra1.HorizontalAlignment = -4108;
                    ra1.Borders.Color = corBorda;
                    currentRow++;

                    sheet.Cells[currentRow, 1] = "Contribuição apurada no período";
                    sheet.Cells[currentRow, 2] = resumo.TotalNaoCumulativo.ToString("N2");
                    dynamic rr1 = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    rr1.Font.Name = "Segoe UI";
                    rr1.Font.Size = 9;
                    rr1.Interior.Color = corFundoBranco;
                    rr1.Font.Color = corVerdeEscuro;
                    rr1.Borders.Color = corBorda;
                    rr1.HorizontalAlignment = -4152;
                    currentRow++;

                    sheet.Cells[currentRow, 1] = "Crédito do Período (Deduções / Cumulatividade)";
                    sheet.Cells[currentRow, 2] = resumo.CreditoDescontado.ToString("N2");
                    dynamic rr2 = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    rr2.Font.Name = "Segoe UI";
                    rr2.Font.Size = 9;
                    rr2.Interior.Color = corFundoBranco;
                    rr2.Font.Color = corVerdeEscuro;
                    rr2.Borders.Color = corBorda;
                    rr2.HorizontalAlignment = -4152;
                    currentRow++;

                    sheet.Cells[currentRow, 1] = "Contribuição a recolher antes contrib retida/plano saúde";
                    sheet.Cells[currentRow, 2] = resumo.NaoCumulativoRecolher.ToString("N2");
                    dynamic rr3 = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    rr3.Font.Name = "Segoe UI";
                    rr3.Font.Size = 9;
                    rr3.Interior.Color = corFundoBranco;
                    rr3.Font.Color = corVerdeEscuro;
                    rr3.Borders.Color = corBorda;
                    rr3.HorizontalAlignment = -4152;
                    currentRow++;

                    // The final net amount is the emphasized row, larger and bold, on the accent
                    // color with a dark border.
                    sheet.Cells[currentRow, 1] = "Valor apurado para recolhimento (TOTAL LÍQUIDO)";
                    sheet.Cells[currentRow, 2] = resumo.TotalRecolher.ToString("N2");
                    dynamic rr4 = sheet.Range(sheet.Cells[currentRow, 1], sheet.Cells[currentRow, 8]);
                    rr4.Font.Name = "Segoe UI";
                    rr4.Font.Size = 10;
                    rr4.Interior.Color = corVerdeAgil;
                    rr4.Font.Color = corVerdeEscuro;
                    rr4.Borders.Color = corVerdeEscuro;
                    rr4.HorizontalAlignment = -4152;
                    rr4.Font.Bold = true;
                    currentRow += 2;
                }

                // M100 & M105
                ImportarAtivaTabela105("DETALHAMENTO DA BASE DE CRÉDITO - PIS (Reg_M105)", regra.CreditosPisM105);
                // Call order sets the vertical layout, because each call advances the shared
                // cursor: the PIS credit base, adjustments, detail and summary come first, then
                // the same four for COFINS.
                ImportarAtivaTabela110("AJUSTES DE CRÉDITO - PIS (Reg_M110)", regra.AjustesCreditoPisM110);
                ImportarAtivaTabelaM("DETALHAMENTO DA APURAÇÃO - PIS (Reg_M210)", regra.AnaliticoPis);
                ImportarResumoM200("RESUMO DE APURAÇÃO PIS (Reg_M200)", regra.ApuracaoPis);

                // M500 & M505
                ImportarAtivaTabela105("DETALHAMENTO DA BASE DE CRÉDITO - COFINS (Reg_M505)", regra.CreditosCofinsM505);
                ImportarAtivaTabela110("AJUSTES DE CRÉDITO - COFINS (Reg_M510)", regra.AjustesCreditoCofinsM510);
                ImportarAtivaTabelaM("DETALHAMENTO DA APURAÇÃO - COFINS (Reg_M610)", regra.AnaliticoCofins);
                ImportarResumoM200("RESUMO DE APURAÇÃO COFINS (Reg_M600)", regra.ApuracaoCofins);

                dynamic cTable = sheet.Range["B:H"];
                cTable.NumberFormat = nFormat;

                // Congelar painel cabeçalho Spreadsheet
                try 
                { 
                    // Freezes rows 1–6 so the title, subtitle and cards stay visible while
                    // scrolling. It acts on the application's active window, and any failure is
                    // ignored so the report still finishes.
                    sheet.Application.ActiveWindow.SplitRow = 6; 
                    sheet.Application.ActiveWindow.FreezePanes = true; 
                } catch {}

                // Column Autoformat
                for (int i = 1; i <= 8; i++)
                {
                    sheet.Columns[i].AutoFit();
                    double cWidth = (double)sheet.Columns[i].ColumnWidth;

                    // Clamp extremely tight columns or overflowing ones
                    if (cWidth < 12)
                    {
                        sheet.Columns[i].ColumnWidth = 12;
                    }
                    else if (cWidth > 45)
                    {
                        sheet.Columns[i].ColumnWidth = 45;
                    }
                }
            }
        }
    }
}
