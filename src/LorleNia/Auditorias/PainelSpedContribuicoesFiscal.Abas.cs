/*
 * Turns lists of fiscal item records into Excel worksheets through late-bound COM calls. One sheet
 * lists every NotaItem property as a column, and a summary sheet groups items by entry/exit flag
 * and PIS/COFINS tax codes and totals their amounts. Both sheets are added after the current last
 * sheet. Each is filled by building an in-memory object matrix and assigning it to a range in one
 * write, then given a styled header. Number formats are applied to the data rows before values are
 * written, so text columns stay as text.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Data.Common;
using System.Windows.Forms;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// Every field is held as a string, including amounts and dates. PreencherAba turns the
        /// amounts into numbers when writing. It uses the property names, in the order reflection
        /// returns them, as sheet headers.
        /// </summary>
        public class NotaItem
        {
            public string Tipo { get; set; } = "";
            public string ID { get; set; } = "";
            public string EntradaSaida { get; set; } = "";
            public string Data { get; set; } = "";
            public string NF { get; set; } = "";
            public string ChaveAcesso { get; set; } = "";
            public string CNPJ_Matriz { get; set; } = "";
            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";
            public string CodigoProduto { get; set; } = "";
            public string DescricaoProduto { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
            public string CFOP { get; set; } = "";
            public string Valor { get; set; } = "";
            public string ValorICMS { get; set; } = "";
            public string ValorICMS_ST { get; set; } = "";
            public string ValorIPI { get; set; } = "";
            public string CST_PIS { get; set; } = "";
            public string CST_COFINS { get; set; } = "";
            public string Base_PIS { get; set; } = "";
            public string Base_COFINS { get; set; } = "";
            public string Aliquota_PIS { get; set; } = "";
            public string Valor_PIS { get; set; } = "";
            public string Aliquota_COFINS { get; set; } = "";
            public string Valor_COFINS { get; set; } = "";
            public string ContaContabil { get; set; } = "";
            public string DescricaoConta { get; set; } = "";
            public string OrigemDado { get; set; } = "SPED Contribuições";
        }

        public class Participante
        {
            public string CNPJ { get; set; } = "";
            public string Nome { get; set; } = "";
        }

        public class Produto
        {
            public string Descricao { get; set; } = "";
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
        }

        /// <summary>
        /// Converts a 1-based column number to Excel letters, using base 26 with no zero digit. For
        /// example, 28 gives rem 1 ("B") and then (28-1)/26 = 1, which gives "A", for "AB". 26
        /// gives "Z" in one step. Zero or negative input returns an empty string.
        /// </summary>
        private static string ObterLetraColuna(int colIndex)
        {
            string result = "";
            while (colIndex > 0)
            {
                int rem = (colIndex - 1) % 26;
                char letter = Convert.ToChar(65 + rem);
                result = letter + result;
                colIndex = (colIndex - rem) / 26;
            }
            return result;
        }

        /// <summary>
        /// Entries must match NotaItem property names exactly. Matching columns are written as
        /// doubles with a two-decimal format, including the rate columns. Every other column is
        /// written as text.
        /// </summary>
        private static readonly string[] ColunasValor = { "Valor", "ValorICMS", "ValorICMS_ST", "ValorIPI", "Base_PIS", "Base_COFINS", "Aliquota_PIS", "Valor_PIS", "Aliquota_COFINS", "Valor_COFINS" };

        /// <summary>
        /// Writes one row per item under a header row of property names. Values are converted cell
        /// by cell, so adding a NotaItem property adds a column automatically.
        /// </summary>
        private static void PreencherAba(dynamic wb, List<NotaItem> itens, string nomeAba)
        {
            dynamic ws = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
            ws.Name = nomeAba;

            var props = typeof(NotaItem).GetProperties();
            // The row count includes the header row.
            int linhas = itens.Count + 1, cols = props.Length;
            var matriz = new object[linhas, cols];
            for (int c = 0; c < cols; c++) matriz[0, c] = props[c].Name;
            for (int r = 0; r < itens.Count; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    string val = props[c].GetValue(itens[r])?.ToString() ?? "";
                    // Amount columns go through ParseDoubleSafe, and the Data column goes through
                    // FormatDataSped. All other values are written as-is.
                    if (ColunasValor.Contains(props[c].Name)) matriz[r + 1, c] = ParseDoubleSafe(val);
                    else matriz[r + 1, c] = props[c].Name == "Data" ? FormatDataSped(val) : val;
                }
            }

            for (int c = 1; c <= cols; c++)
            {
                string letra = ObterLetraColuna(c);
                // With an empty list, linhas is 1. The Math.Max keeps the range at row 2 alone, so
                // it never reaches back and reformats the header row.
                ws.Range[$"{letra}2:{letra}{Math.Max(linhas, 2)}"].NumberFormat = ColunasValor.Contains(props[c - 1].Name) ? "#,##0.00" : "@";
            }
            // A single assignment of the whole matrix avoids one COM round trip per cell.
            ws.Range[ws.Cells[1, 1], ws.Cells[linhas, cols]].Value = matriz;
            FormatarCabecalho(ws, cols);
        }

        /// <summary>
        /// Items with neither a CST_PIS nor a CST_COFINS code are left out. Each remaining distinct
        /// combination of entry/exit flag and both codes becomes one row. Rows are sorted by flag
        /// and then by CST_PIS.
        /// </summary>
        private static void GerarAbaApuracao(dynamic wb, List<NotaItem> itens, string tipo)
        {
            dynamic ws = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
            ws.Name = "Apuração";

            var grupos = itens.Where(i => !string.IsNullOrEmpty(i.CST_PIS) || !string.IsNullOrEmpty(i.CST_COFINS))
                .GroupBy(i => new { i.EntradaSaida, i.CST_PIS, i.CST_COFINS })
                .OrderBy(g => g.Key.EntradaSaida).ThenBy(g => g.Key.CST_PIS).ToList();

            string[] cab = { "Entrada/Saída", "CST PIS", "CST COFINS", "Valor", "Base PIS", "Valor PIS", "Base COFINS", "Valor COFINS" };
            var matriz = new object[grupos.Count + 1, cab.Length];
            for (int c = 0; c < cab.Length; c++) matriz[0, c] = cab[c];
            for (int r = 0; r < grupos.Count; r++)
            {
                var g = grupos[r];
                matriz[r + 1, 0] = g.Key.EntradaSaida;
                matriz[r + 1, 1] = g.Key.CST_PIS;
                matriz[r + 1, 2] = g.Key.CST_COFINS;
                // Each total sums the parsed string values of the group's items. Columns D to H
                // follow the order of the cab headers.
                matriz[r + 1, 3] = g.Sum(i => ParseDoubleSafe(i.Valor));
                matriz[r + 1, 4] = g.Sum(i => ParseDoubleSafe(i.Base_PIS));
                matriz[r + 1, 5] = g.Sum(i => ParseDoubleSafe(i.Valor_PIS));
                matriz[r + 1, 6] = g.Sum(i => ParseDoubleSafe(i.Base_COFINS));
                matriz[r + 1, 7] = g.Sum(i => ParseDoubleSafe(i.Valor_COFINS));
            }

            // The formatted ranges run one row past the last data row.
            ws.Range[$"A2:C{grupos.Count + 2}"].NumberFormat = "@";
            ws.Range[$"D2:H{grupos.Count + 2}"].NumberFormat = "#,##0.00";
            ws.Range[ws.Cells[1, 1], ws.Cells[grupos.Count + 1, cab.Length]].Value = matriz;
            FormatarCabecalho(ws, cab.Length);
        }

        private static void FormatarCabecalho(dynamic ws, int cols)
        {
            dynamic cab = ws.Range[ws.Cells[1, 1], ws.Cells[1, cols]];
            cab.Font.Bold = true;
            // Excel's Color property takes an OLE color value, so the RGB colour is converted with
            // ColorTranslator.ToOle.
            cab.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
            cab.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            // If AutoFit throws, the column widths stay unchanged and sheet generation still
            // finishes.
            try { ws.Columns.AutoFit(); } catch { }
        }








    }
}
