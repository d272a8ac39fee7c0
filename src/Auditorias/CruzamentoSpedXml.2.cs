using System;
using System.Collections.Generic;
using LorleNia.Leitura;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        private static void GerarRelatorioAuditoria(dynamic workbook, List<object[]> dados, string nomeAba)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application;
            dynamic ws = null;
            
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
                ws = workbook.Worksheets.Add(Before: workbook.Worksheets[1]);
                ws.Name = nomeAba;
            }
            else
            {
                ws.Move(Before: workbook.Worksheets[1]);
                ws.Cells.Clear();
            }

            ws.Tab.Color = 255;

            string[] headers = new[] { "Tipo", "Chave de Acesso", "Motivo", "Emissão", "Emitente", "Entrada/Saída", "Valor Produto", "NCM", "Cod. Prod", "Descrição Prod.", "CFOP", "Valor Base ICMS", "Aliquota ICMS", "Valor ICMS", "Valor ST" };
            for (int i = 0; i < headers.Length; i++) ws.Cells[1, i + 1].Value = headers[i];

            for (int i = 0; i < dados.Count; i++)
            {
                for (int j = 0; j < dados[i].Length; j++) ws.Cells[i + 2, j + 1].Value = dados[i][j];
            }

            dynamic rng = ws.Range[ws.Cells[1, 1], ws.Cells[1, headers.Length]];
            rng.Font.Bold = true;
            
            string fmt00 = "_-* #.##0,00_-;-* #.##0,00_-;_-* \"-\"??_-;_-@_-";
            ws.Columns[7].NumberFormat = fmt00;
            ws.Columns[12].NumberFormat = fmt00;
            ws.Columns[13].NumberFormat = "#,##0.00";
            ws.Columns[14].NumberFormat = fmt00;
            ws.Columns[15].NumberFormat = fmt00;

            ws.Columns.AutoFit();
            ws.Tab.Color = 255;
        }
    }
}
