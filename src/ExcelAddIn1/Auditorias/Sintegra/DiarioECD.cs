/*
 * Fills a worksheet header block with a company's identification and bookkeeping data, writing
 * bold labels beside their values and then styling the whole area. The sheet is late-bound through
 * dynamic, so cell and range calls are resolved at runtime against the Excel object model.
 */
using ExcelDna.Integration;
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorleNia.Auditorias
{
    public static partial class DiarioECD
    {
        /// <summary>
        /// Rows 2–4 each hold four label/value pairs at columns A/B, F/G, I/J and K/L; row 5 stays
        /// empty as a thin shaded spacer.
        /// </summary>
        private static void MontarQuadroDeclarante(dynamic ws, EmpresaDiario emp, int bg, int borda, int corTit, int corSub)
        {
            // The shading and borders cover A2:M5, including column M and row 5, which receive no
            // values; LineStyle 1 is Excel's continuous line.
            ws.Range["A2:M5"].Interior.Color = bg;
            ws.Range["A2:M5"].Borders.Color = borda;
            ws.Range["A2:M5"].Borders.LineStyle = 1;

            ws.Cells[2, 1].Value = "EMPRESA:";
            ws.Cells[2, 1].Font.Bold = true;
            ws.Cells[2, 2].Value = emp.RazaoSocial;
            ws.Cells[2, 6].Value = "CNPJ:";
            ws.Cells[2, 6].Font.Bold = true;
            // The leading apostrophe makes Excel store the value as text, so leading zeros survive
            // and long digit strings aren't converted to numbers.
            ws.Cells[2, 7].Value = "'" + emp.Cnpj;
            ws.Cells[2, 9].Value = "UF:";
            ws.Cells[2, 9].Font.Bold = true;
            ws.Cells[2, 10].Value = emp.Uf;
            ws.Cells[2, 11].Value = "MUNICÍPIO:";
            ws.Cells[2, 11].Font.Bold = true;
            ws.Cells[2, 12].Value = emp.Municipio;

            ws.Cells[3, 1].Value = "PERÍODO:";
            ws.Cells[3, 1].Font.Bold = true;
            ws.Cells[3, 2].Value = emp.DtIni + " a " + emp.DtFin;
            ws.Cells[3, 6].Value = "INSC. ESTADUAL:";
            ws.Cells[3, 6].Font.Bold = true;
            ws.Cells[3, 7].Value = "'" + emp.Ie;
            ws.Cells[3, 9].Value = "INSC. MUNICIPAL:";
            ws.Cells[3, 9].Font.Bold = true;
            ws.Cells[3, 10].Value = emp.Im;
            ws.Cells[3, 11].Value = "NIRE:";
            ws.Cells[3, 11].Font.Bold = true;
            ws.Cells[3, 12].Value = "'" + emp.Nire;

            ws.Cells[4, 1].Value = "ESCRITURAÇÃO:";
            ws.Cells[4, 1].Font.Bold = true;
            ws.Cells[4, 2].Value = emp.FormaEscrituracao;
            ws.Cells[4, 6].Value = "FINALIDADE:";
            ws.Cells[4, 6].Font.Bold = true;
            ws.Cells[4, 7].Value = emp.FinalidadeEscrituracao;
            ws.Cells[4, 9].Value = "Nº DO LIVRO:";
            ws.Cells[4, 9].Font.Bold = true;
            ws.Cells[4, 10].Value = emp.NumOrdemLivro;
            ws.Cells[4, 11].Value = "NATUREZA LIVRO:";
            ws.Cells[4, 11].Font.Bold = true;
            ws.Cells[4, 12].Value = emp.NaturezaLivro;

            ws.Range["A2:M5"].Font.Name = "Segoe UI";
            ws.Range["A2:M5"].Font.Size = 9;
            // -4108 is Excel's centre alignment constant.
            ws.Range["A2:M5"].VerticalAlignment = -4108;
            for (int r = 2; r <= 4; r++) ws.Rows[r].RowHeight = 18;
            // Row 5 at 6 points acts as a gap below the block.
            ws.Rows[5].RowHeight = 6;
        }
    }
}
