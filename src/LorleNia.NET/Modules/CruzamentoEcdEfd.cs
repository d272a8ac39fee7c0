using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia;
using Xl = ExcelDna.Integration.XlCall;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
        private static void PreencherRazao(dynamic ws, List<LancamentoECD> lancamentos)
        {
            int azulEscuro = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(11, 37, 31));
            int bgCard = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
            int borderCard = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(203, 213, 225));
            int textMuted = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(100, 116, 139));
            int branco = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            int cinzaClaro = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
            int cinzaStripe = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(241, 245, 249));

            try { ws.Tab.Color = azulEscuro; } catch { }

            ws.Range["A1:F1"].Merge();
            ws.Cells[1, 1].Value = "LORLENIA - RAZÃO DETALHADO ECD (LANÇAMENTOS CONTÁBEIS)";
            ws.Rows[1].RowHeight = 35;
            ws.Range["A1:F1"].Interior.Color = azulEscuro;
            ws.Range["A1:F1"].Font.Name = "Segoe UI";
            ws.Range["A1:F1"].Font.Size = 12;
            ws.Range["A1:F1"].Font.Bold = true;
            ws.Range["A1:F1"].Font.Color = branco;
            ws.Range["A1:F1"].VerticalAlignment = -4108;

            int k = lancamentos.Count;

            ws.Rows[2].RowHeight = 20;
            ws.Cells[2, 1].Value = $"{k:N0} lançamentos contábeis extraídos da ECD";
            ws.Cells[2, 1].Font.Name = "Segoe UI";
            ws.Cells[2, 1].Font.Size = 9;
            ws.Cells[2, 1].Font.Italic = true;
            ws.Cells[2, 1].Font.Color = textMuted;

            // Cards de Resumo
            CriarCard(ws, "A4:B4", "A5:B5", "TOTAL LANÇAMENTOS", k > 0 ? $"=COUNTA(A8:A{8 + k - 1})" : "0", false, bgCard, borderCard, textMuted, azulEscuro);
            CriarCard(ws, "C4:E4", "C5:E5", "TOTAL DÉBITOS LANÇADOS", k > 0 ? $"=SUM(E8:E{8 + k - 1})" : "0", true, bgCard, borderCard, textMuted, azulEscuro);

            // Cabeçalhos
            int headerRow = 7;
            string[] headers = { "COD_CTA", "DESCRICAO", "DATA", "MES_ANO", "VALOR_DEBITO", "HISTORICO" };
            int cols = headers.Length;

            for (int i = 0; i < cols; i++)
            {
                ws.Cells[headerRow, i + 1].Value = headers[i];
            }

            // Dados
            object[,] data = new object[k, cols];
            for (int i = 0; i < k; i++)
            {
                var l = lancamentos[i];
                data[i, 0] = "'" + l.CodCta;
                data[i, 1] = l.Descricao;
                data[i, 2] = l.Data != DateTime.MinValue ? (object)l.Data : "";
                data[i, 3] = "'" + l.MesAno;
                data[i, 4] = l.Valor;
                data[i, 5] = l.Historico;
            }

            int firstDataRow = 8;
            int lastDataRow = firstDataRow + k - 1;

            if (k > 0)
            {
                ws.Range[ws.Cells[firstDataRow, 1], ws.Cells[lastDataRow, cols]].Value = data;
            }

            // Headers style
            ws.Rows[headerRow].RowHeight = 26;
            dynamic headerRange = ws.Range[ws.Cells[headerRow, 1], ws.Cells[headerRow, cols]];
            headerRange.Font.Bold = true;
            headerRange.Font.Name = "Segoe UI";
            headerRange.Font.Size = 10;
            headerRange.Interior.Color = azulEscuro;
            headerRange.Font.Color = branco;
            headerRange.VerticalAlignment = -4108;

            ws.Columns[3].NumberFormat = "dd/mm/aaaa";
            ws.Columns[5].NumberFormat = "_-* #.##0,00_-;-* #.##0,00_-;_-* \"-\"??_-;_-@_-";

            if (k > 0)
            {
                // Data style
                dynamic dataRange = ws.Range[ws.Cells[firstDataRow, 1], ws.Cells[lastDataRow, cols]];
                dataRange.Font.Name = "Segoe UI";
                dataRange.Font.Size = 9.5;
                dataRange.Borders.Color = borderCard;
                dataRange.VerticalAlignment = -4108;
                for (int i = firstDataRow; i <= lastDataRow; i++)
                {
                    ws.Rows[i].RowHeight = 20;
                    if (i % 2 == 0)
                    {
                        ws.Range[ws.Cells[i, 1], ws.Cells[i, cols]].Interior.Color = cinzaClaro;
                    }
                }

                // Totalizador
                int totalRow = lastDataRow + 1;
                ws.Rows[totalRow].RowHeight = 24;

                dynamic totalRange = ws.Range[ws.Cells[totalRow, 1], ws.Cells[totalRow, cols]];
                totalRange.Interior.Color = cinzaStripe;
                totalRange.Font.Name = "Segoe UI";
                totalRange.Font.Size = 10;
                totalRange.Font.Bold = true;
                totalRange.Font.Color = azulEscuro;
                totalRange.VerticalAlignment = -4108;
                totalRange.Borders.Item(9).LineStyle = 1; // xlEdgeBottom, xlContinuous
                totalRange.Borders.Item(9).Color = borderCard;
                totalRange.Borders.Item(8).LineStyle = -4119; // xlEdgeTop, xlDouble

                ws.Cells[totalRow, 1].Value = "TOTAL CONSOLIDADO";
                ws.Cells[totalRow, 5].Formula = $"=SUM(E{firstDataRow}:E{lastDataRow})";
            }

            try { ws.Application.ActiveWindow.SplitRow = 7; ws.Application.ActiveWindow.FreezePanes = true; } catch { }

            AjustarColunas(ws, cols);
        }
    }
}
