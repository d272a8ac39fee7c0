/*
 * Adds a new worksheet after the last one in an Excel workbook and fills it with one row per entry
 * of a list of C100 omissions. Each row flattens fields taken from the entry's C100, 0150, 0200
 * and C170 records, with values from ItemRef used in place of some C170 fields when it is present.
 * PIS and COFINS values are first summed for each key and then written into the note-level
 * columns. All cells are built in one object array and written in a single range assignment, then
 * the header is styled and the panes are frozen; any exception is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// The workbook is reached only through dynamic COM calls, so member names are resolved at
        /// run time. Each entry supplies the C100, C170, 0150 and 0200 records, an optional
        /// ItemRef, IdSpedDestino and DescrUnid.
        /// </summary>
        private static void GerarAbaOmissoesC100(object wb, List<OmissaoC100Fiscal> omissoes)
        {
            // A failure at any step is logged and swallowed, so the caller may be left with a
            // partly built sheet.
            try
            {
                dynamic app = wb;
                // Adding after the sheet at index Sheets.Count places the new tab last.
                dynamic ws = app.Sheets.Add(After: app.Sheets[app.Sheets.Count]);
                ws.Name = "Faltam_no_Contrib_C100";
                // A failure to color the tab is ignored so that it cannot stop the report.
                try { ws.Tab.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(0, 229, 153)); } catch { }

                // The position of each label must match the column index written below: 86 labels
                // for indexes 0 to 85. Adding or moving one means shifting every later data[row,
                // n].
                var headers = new string[] {
                    "ID_SPED", "REG_NOTA", "CHV_NFE", "IND_OPER", "IND_EMIT", "COD_PART", "COD_MOD", "COD_SIT", "SER", "NUM_DOC", "DT_DOC", "DT_ENT", "VL_DOC", "IND_PGTO", "VL_DESC_NF", "VL_ABAT_NT", "VL_MERC", "VL_OUT_DA", "VL_BC_ICMS_NF", "VL_ICMS_NF", "VL_BC_ICMS_ST_NF", "VL_ICMS_ST_NF", "VL_IPI_NF", "VL_PIS_NF", "VL_COFINS_NF", "VL_PIS_ST_NF", "VL_COFINS_ST_NF",
                    "NOME", "COD_PAIS", "CNPJ", "CPF", "IE", "COD_MUN", "SUFRAMA", "END", "NUM", "COMPL", "BAIRRO",
                    "COD_ITEM", "DESCR_ITEM", "COD_BARRA", "COD_ANT_ITEM", "UNID_INV", "TIPO_ITEM", "COD_NCM", "EX_IPI", "COD_GEN", "COD_LST", "ALIQ_ICMS_PROD",
                    "REG_ITEM", "NUM_ITEM", "DESCR_COMPL", "QTD", "UNID", "VL_ITEM", "VL_DESC_ITEM", "IND_MOV", "CST_ICMS", "CFOP", "COD_NAT", "VL_BC_ICMS", "ALIQ_ICMS", "VL_ICMS", "VL_BC_ICMS_ST", "ALIQ_ST", "VL_ICMS_ST", "IND_APUR", "CST_IPI", "COD_ENQ", "VL_BC_IPI", "ALIQ_IPI", "VL_IPI",
                    "CST_PIS", "VL_BC_PIS", "ALIQ_PIS", "QUANT_BC_PIS", "ALIQ_PIS_QUANT", "VL_PIS",
                    "CST_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "QUANT_BC_COFINS", "ALIQ_COFINS_QUANT", "VL_COFINS",
                    "COD_CTA", "DESCR_UNID"
                };

                // Both maps are keyed by field 9 of the C100 record. The first sums PIS values
                // despite its name, and the second sums COFINS values.
                var totaisC100_PIS_COFINS = new Dictionary<string, double>();
                var totaisC100_COFINS = new Dictionary<string, double>();

                foreach (var om in omissoes)
                {
                    var c100 = om.RegC100;
                    var itemRef = om.ItemRef;
                    string chv = GetCampo(c100, 9);
                    // Entries with an empty key add to no total, and their rows later fall back to
                    // fields 26 and 27 of the C100 record.
                    if (string.IsNullOrEmpty(chv)) continue;
                    // With ItemRef present its value wins; otherwise field 30 (PIS) or 36 (COFINS)
                    // of the C170 record is parsed. Example: two items of one key with PIS 1.50
                    // and 2.25 give 3.75.
                    double vPis = itemRef != null ? ParseDoubleSafe(itemRef.Valor_PIS) : ParseDoubleSafe(GetCampo(om.RegC170, 30));
                    double vCof = itemRef != null ? ParseDoubleSafe(itemRef.Valor_COFINS) : ParseDoubleSafe(GetCampo(om.RegC170, 36));
                    if (!totaisC100_PIS_COFINS.ContainsKey(chv))
                    {
                        totaisC100_PIS_COFINS[chv] = 0.0;
                        totaisC100_COFINS[chv] = 0.0;
                    }
                    totaisC100_PIS_COFINS[chv] += vPis;
                    totaisC100_COFINS[chv] += vCof;
                }

                int colCount = headers.Length;
                int rowCount = omissoes.Count;
                // Row 0 of the array holds the labels, so omission i lands in array row i+1, which
                // is sheet row i+2.
                var data = new object[rowCount + 1, colCount];
                for (int j = 0; j < colCount; j++) data[0, j] = headers[j];

                for (int i = 0; i < rowCount; i++)
                {
                    var om = omissoes[i];
                    var c100 = om.RegC100;
                    var c170 = om.RegC170;
                    var c150 = om.Reg0150;
                    var c200 = om.Reg0200;
                    var itemRef = om.ItemRef;
                    int row = i + 1;

                    string chv = GetCampo(c100, 9);
                    // Every row of the same key shows the same summed total, 3.75 in the example
                    // above, formatted with two decimals in the current culture, rather than that
                    // item's own value.
                    string valTotTrib = totaisC100_PIS_COFINS.ContainsKey(chv) ? totaisC100_PIS_COFINS[chv].ToString("F2") : GetCampo(c100, 26);
                    string valTotCofins = totaisC100_COFINS.ContainsKey(chv) ? totaisC100_COFINS[chv].ToString("F2") : GetCampo(c100, 27);

                    data[row, 0] = om.IdSpedDestino;
                    // C100 fields 2 to 8 fill columns 3 to 9 and fields 10 to 16 fill columns 10
                    // to 16. Field 9 is already in column 2 as the key, and fields 17 to 19 are
                    // not written.
                    data[row, 1] = "C100";
                    data[row, 2] = chv;
                    data[row, 3] = GetCampo(c100, 2);
                    data[row, 4] = GetCampo(c100, 3);
                    data[row, 5] = GetCampo(c100, 4);
                    data[row, 6] = GetCampo(c100, 5);
                    data[row, 7] = GetCampo(c100, 6);
                    data[row, 8] = GetCampo(c100, 7);
                    data[row, 9] = GetCampo(c100, 8);
                    data[row, 10] = GetCampo(c100, 10);
                    data[row, 11] = GetCampo(c100, 11);
                    data[row, 12] = GetCampo(c100, 12);
                    data[row, 13] = GetCampo(c100, 13);
                    data[row, 14] = GetCampo(c100, 14);
                    data[row, 15] = GetCampo(c100, 15);
                    data[row, 16] = GetCampo(c100, 16);
                    // Columns 17 to 22 take C100 fields 20 to 25, and columns 23 and 24 take the
                    // summed totals.
                    data[row, 17] = GetCampo(c100, 20);
                    data[row, 18] = GetCampo(c100, 21);
                    data[row, 19] = GetCampo(c100, 22);
                    data[row, 20] = GetCampo(c100, 23);
                    data[row, 21] = GetCampo(c100, 24);
                    data[row, 22] = GetCampo(c100, 25);
                    data[row, 23] = valTotTrib;
                    data[row, 24] = valTotCofins;
                    data[row, 25] = GetCampo(c100, 28);
                    data[row, 26] = GetCampo(c100, 29);
                    // 0150 fields 3 to 13 fill columns 27 to 37 in order.
                    data[row, 27] = GetCampo(c150, 3);
                    data[row, 28] = GetCampo(c150, 4);
                    data[row, 29] = GetCampo(c150, 5);
                    data[row, 30] = GetCampo(c150, 6);
                    data[row, 31] = GetCampo(c150, 7);
                    data[row, 32] = GetCampo(c150, 8);
                    data[row, 33] = GetCampo(c150, 9);
                    data[row, 34] = GetCampo(c150, 10);
                    data[row, 35] = GetCampo(c150, 11);
                    data[row, 36] = GetCampo(c150, 12);
                    data[row, 37] = GetCampo(c150, 13);
                    // The COD_ITEM column is read from field 3 of the C170 record, not from the
                    // 0200 record.
                    data[row, 38] = GetCampo(c170, 3);
                    // 0200 fields 3 to 12 fill columns 39 to 48.
                    data[row, 39] = GetCampo(c200, 3);
                    data[row, 40] = GetCampo(c200, 4);
                    data[row, 41] = GetCampo(c200, 5);
                    data[row, 42] = GetCampo(c200, 6);
                    data[row, 43] = GetCampo(c200, 7);
                    data[row, 44] = GetCampo(c200, 8);
                    data[row, 45] = GetCampo(c200, 9);
                    data[row, 46] = GetCampo(c200, 10);
                    data[row, 47] = GetCampo(c200, 11);
                    data[row, 48] = GetCampo(c200, 12);
                    // This is a constant label, while column 1 holds the C100 label.
                    data[row, 49] = "C170";
                    data[row, 50] = GetCampo(c170, 2);
                    data[row, 51] = GetCampo(c170, 4);
                    data[row, 52] = GetCampo(c170, 5);
                    data[row, 53] = GetCampo(c170, 6);
                    data[row, 54] = GetCampo(c170, 7);
                    data[row, 55] = GetCampo(c170, 8);
                    data[row, 56] = GetCampo(c170, 9);
                    data[row, 57] = GetCampo(c170, 10);
                    data[row, 58] = GetCampo(c170, 11);
                    data[row, 59] = GetCampo(c170, 12);
                    data[row, 60] = GetCampo(c170, 13);
                    data[row, 61] = GetCampo(c170, 14);
                    data[row, 62] = GetCampo(c170, 15);
                    data[row, 63] = GetCampo(c170, 16);
                    data[row, 64] = GetCampo(c170, 17);
                    data[row, 65] = GetCampo(c170, 18);
                    data[row, 66] = GetCampo(c170, 19);
                    data[row, 67] = GetCampo(c170, 20);
                    data[row, 68] = GetCampo(c170, 21);
                    data[row, 69] = GetCampo(c170, 22);
                    data[row, 70] = GetCampo(c170, 23);
                    data[row, 71] = GetCampo(c170, 24);
                    // When ItemRef is present, it supplies CST, base, rate and value for PIS and
                    // for COFINS. Fields 28, 29, 34 and 35 always come from the C170 record.
                    data[row, 72] = itemRef != null ? itemRef.CST_PIS : GetCampo(c170, 25);
                    data[row, 73] = itemRef != null ? itemRef.Base_PIS : GetCampo(c170, 26);
                    data[row, 74] = itemRef != null ? itemRef.Aliquota_PIS : GetCampo(c170, 27);
                    data[row, 75] = GetCampo(c170, 28);
                    data[row, 76] = GetCampo(c170, 29);
                    data[row, 77] = itemRef != null ? itemRef.Valor_PIS : GetCampo(c170, 30);
                    data[row, 78] = itemRef != null ? itemRef.CST_COFINS : GetCampo(c170, 31);
                    data[row, 79] = itemRef != null ? itemRef.Base_COFINS : GetCampo(c170, 32);
                    data[row, 80] = itemRef != null ? itemRef.Aliquota_COFINS : GetCampo(c170, 33);
                    data[row, 81] = GetCampo(c170, 34);
                    data[row, 82] = GetCampo(c170, 35);
                    data[row, 83] = itemRef != null ? itemRef.Valor_COFINS : GetCampo(c170, 36);
                    data[row, 84] = GetCampo(c170, 37);
                    data[row, 85] = om.DescrUnid;
                }

                dynamic rangeDest = ws.Range[ws.Cells[1, 1], ws.Cells[rowCount + 1, colCount]];
                // The text format is set before the values are written, so that Excel stores every
                // cell as typed and does not convert keys or codes to numbers, which could drop
                // leading zeros or round long digit strings.
                rangeDest.NumberFormat = "@";
                // Assigning the whole two-dimensional array in one call writes all cells with a
                // single COM round trip instead of one per cell.
                rangeDest.Value = data;

                // Excel expects colors as OLE integers, so the RGB values are converted through
                // ColorTranslator.
                int colorNavy = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
                int colorWhite = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                dynamic cabecalho = ws.Range[ws.Cells[1, 1], ws.Cells[1, colCount]];
                ws.Rows[1].RowHeight = 26;
                cabecalho.Interior.Color = colorNavy;
                cabecalho.Font.Color = colorWhite;
                cabecalho.Font.Bold = true;
                cabecalho.Font.Name = "Segoe UI";
                cabecalho.Font.Size = 10;

                try
                {
                    // AutoFit covers data rows only, from row 2 up to at most row 1001, which
                    // bounds its cost on large lists. With 5 omissions it spans rows 2 to 6, and
                    // the header labels do not affect the widths.
                    dynamic corpo = ws.Range[ws.Cells[2, 1], ws.Cells[Math.Min(1001, rowCount + 1), colCount]];
                    corpo.Columns.AutoFit();
                    // The sheet is activated first because SplitRow and FreezePanes act on the
                    // active window. Failures in this block are ignored, so only the layout is
                    // lost.
                    ws.Activate();
                    app.Application.ActiveWindow.SplitRow = 1;
                    app.Application.ActiveWindow.FreezePanes = true;
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The exception is logged with the sheet name, and the method returns normally.
                Logger.LogError(ex, "Erro ao gerar aba Faltam_no_Contrib_C100");
            }
        }
    }
}
