/*
 * Writes audit result rows into a named Excel worksheet, creating it or reusing and clearing it,
 * and always moving it to the first tab position. GerarRelatorioAuditoria selects the sheet and
 * supplies default headers, then hands off to PreencherAbaRelatorio. PreencherAbaRelatorio writes
 * the header row, writes all data in a single range assignment, bolds the header and formats
 * numeric columns. GerarAbaXML takes its headers from the first row of its input. GerarAbaC170Xml
 * first converts a fixed set of column positions with ParseDoubleV so those columns can receive
 * the numeric format.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        internal static void GerarRelatorioAuditoria(dynamic workbook, List<object[]> dados, string nomeAba, string[] headers = null)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic ws = null;
            
            // Linear search by exact sheet name; the first match wins.
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if (sheet.Name == nomeAba)
                {
                    ws = sheet;
                    break;
                }
            }

            if (ws == null)
            {
                // Inserting before the current first sheet makes the report open as the leftmost
                // tab.
                ws = workbook.Worksheets.Add(Before: workbook.Worksheets[1]);
                ws.Name = nomeAba;
            }
            else
            {
                ws.Move(Before: workbook.Worksheets[1]);
                // Clearing removes both values and formats, so leftover rows from an earlier,
                // longer report do not remain.
                ws.Cells.Clear();
            }

            ws.Tab.Color = 255;

            // The default list has 15 columns, and any data beyond the header count is dropped
            // when the sheet is filled.
            headers = headers ?? new[] { "Tipo", "Chave de Acesso", "Motivo", "Emissão", "Emitente", "Entrada/Saída", "Valor Produto", "NCM", "Cod. Prod", "Descrição Prod.", "CFOP", "Valor Base ICMS", "Aliquota ICMS", "Valor ICMS", "Valor ST" };
            PreencherAbaRelatorio(ws, headers, dados);
            ws.Tab.Color = 255;
        }

        // Cabeçalho na linha indicada e dados logo abaixo, numa só escrita; textos com apóstrofo, colunas numéricas formatadas.
        internal static void PreencherAbaRelatorio(dynamic ws, string[] headers, List<object[]> dados, int linha = 1)
        {
            for (int i = 0; i < headers.Length; i++) ws.Cells[linha, i + 1].Value = headers[i];

            if (dados.Count > 0)
            {
                // The matrix is sized to the header count, so short rows leave null cells that
                // appear blank. For example, 3 rows and 15 headers fill rows 2–4, columns 1–15.
                var matriz = new object[dados.Count, headers.Length];
                for (int i = 0; i < dados.Count; i++)
                    for (int j = 0; j < dados[i].Length && j < headers.Length; j++)
                        matriz[i, j] = dados[i][j] is string s ? FormatarTexto(s) : dados[i][j];
                ws.Range[ws.Cells[linha + 1, 1], ws.Cells[linha + dados.Count, headers.Length]].Value = matriz;
            }

            dynamic rng = ws.Range[ws.Cells[linha, 1], ws.Cells[linha, headers.Length]];
            rng.Font.Bold = true;

            string fmt00 = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";
            for (int j = 0; j < headers.Length; j++)
                if (dados.Count > 0 && dados[0].Length > j && dados[0][j] is double) ws.Columns[j + 1].NumberFormat = fmt00;

            ws.Columns.AutoFit();
        }

        private static void GerarAbaXML(dynamic wb, string nomeAba, List<object[]> linhas)
        {
            // The input must hold at least one row, and every header cell must be non-null for
            // ToString to succeed.
            GerarRelatorioAuditoria(wb, linhas.Skip(1).ToList(), nomeAba, linhas[0].Select(h => h.ToString()).ToArray());
        }

        private static void GerarAbaC170Xml(dynamic wb, List<object[]> rows)
        {
            // These zero-based indices match the quantity, value, rate and tax columns in the
            // header list below; for example, 17 is "Qtd SPED" and 36 is "IPI XML".
            var numericas = new HashSet<int> { 17, 18, 19, 20, 25, 26, 27, 28, 29, 30, 33, 34, 35, 36 };
            var linhas = rows.Select(r => r.Select((v, j) => numericas.Contains(j) ? ParseDoubleV(v?.ToString()) : v).ToArray()).ToList();
            GerarRelatorioAuditoria(wb, linhas, "Auditoria_C170_XML", new[] {
                "Chave NFe", "Num. Doc", "Participante", "CNPJ Dest. SPED", "CNPJ Dest. XML",
                "Item SPED", "Item XML", "Cód. SPED", "Cód. XML", "Descrição SPED", "Descrição XML",
                "EAN SPED", "EAN XML", "NCM SPED", "NCM XML", "CEST SPED", "CEST XML",
                "Qtd SPED", "Qtd XML", "Valor SPED", "Valor XML", "CFOP SPED", "CFOP XML",
                "CST ICMS SPED", "CST ICMS XML", "Alíq. ICMS SPED", "Alíq. ICMS XML", "ICMS SPED", "ICMS XML",
                "ICMS ST SPED", "ICMS ST XML", "CST IPI SPED", "CST IPI XML", "Alíq. IPI SPED", "Alíq. IPI XML",
                "IPI SPED", "IPI XML", "Vinculado", "Status" });
        }
    }
}
