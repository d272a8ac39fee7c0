/*
 * Builds a new Excel worksheet summarising a list of diagnostics. Three cards across A1:F2 show
 * the file count, total credits and total payable. Below them, from row 4, a transposed table
 * gives one row per property of DiagnosticoItem and one column per item. ObterLetraColuna turns
 * the column count into the letter that bounds each range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public static partial class DiagnosticoSpedContribuicoes
    {
        /// <summary>
        /// Bijective base 26 works with no zero digit, so 28 gives modulo 1 ('B') and then 27/26 =
        /// 1 ('A'), which yields "AB". Zero or negative input returns "".
        /// </summary>
        private static string ObterLetraColuna(int colNumber)
        {
            string columnName = "";
            while (colNumber > 0)
            {
                int modulo = (colNumber - 1) % 26;
                char letra = (char)('A' + modulo);
                columnName = letra + columnName;
                colNumber = (colNumber - 1) / 26;
            }
            return columnName;
        }

        private static void GerarRelatorioExcel(List<DiagnosticoItem> diagnosticos)
        {
            // Each call opens a new workbook and writes to its first sheet.
            dynamic ws = ExcelDnaUtil.Application.Workbooks.Add().Worksheets[1];
            ws.Name = "Diagnostico_SPED_Contrib";

            CriarCard(ws, "A1:B1", "A2:B2", "ARQUIVOS ANALISADOS", diagnosticos.Count.ToString(), false, EstiloRelatorioDorririo.CorFundoSuave, EstiloRelatorioDorririo.CorVerdeAgil, EstiloRelatorioDorririo.CorVerdeEscuro, EstiloRelatorioDorririo.CorVerdeEscuro);
            CriarCard(ws, "C1:D1", "C2:D2", "CRÉDITOS PIS + COFINS (M100/M500)", diagnosticos.Sum(d => d.TotalCreditoPIS_M100 + d.TotalCreditoCOFINS_M500).ToString("N2"), true, EstiloRelatorioDorririo.CorCardBg, EstiloRelatorioDorririo.CorBorda, EstiloRelatorioDorririo.CorCinzaTexto, EstiloRelatorioDorririo.CorVerdeEscuro);
            CriarCard(ws, "E1:F1", "E2:F2", "A RECOLHER PIS + COFINS (M200/M600)", diagnosticos.Sum(d => d.TotalRecolherPIS_M200 + d.TotalRecolherCOFINS_M600).ToString("N2"), true, EstiloRelatorioDorririo.CorCardBg, EstiloRelatorioDorririo.CorBorda, EstiloRelatorioDorririo.CorCinzaTexto, EstiloRelatorioDorririo.CorVerdeEscuro);

            // Uma linha por campo do diagnóstico, uma coluna por arquivo
            var campos = typeof(DiagnosticoItem).GetProperties();
            // Column 0 holds the property names, so the matrix is one column wider than the item
            // count.
            object[,] matriz = new object[campos.Length, diagnosticos.Count + 1];
            for (int c = 0; c < campos.Length; c++)
            {
                matriz[c, 0] = campos[c].Name;
                for (int i = 0; i < diagnosticos.Count; i++) matriz[c, i + 1] = campos[c].GetValue(diagnosticos[i]);
            }

            // An empty list still gives column "A", so only the names are written.
            string ultimaColuna = ObterLetraColuna(diagnosticos.Count + 1);
            // The range covers rows 4 to Length+3 and columns A to ultimaColuna, which matches the
            // matrix dimensions exactly, so it is filled in a single assignment.
            ws.Range[$"A4:{ultimaColuna}{campos.Length + 3}"].Value = matriz;

            // Row 4 is the first property's row, styled as the header.
            dynamic cabecalho = ws.Range[$"A4:{ultimaColuna}4"];
            cabecalho.Font.Bold = true;
            cabecalho.Font.Color = EstiloRelatorioDorririo.CorBranco;
            cabecalho.Interior.Color = EstiloRelatorioDorririo.CorVerdeEscuro;
            dynamic tabela = ws.Range[$"A4:{ultimaColuna}{campos.Length + 3}"];
            tabela.Font.Name = "Segoe UI";
            tabela.Font.Size = 9.5;
            tabela.Borders.Color = EstiloRelatorioDorririo.CorBorda;
            ws.Range[$"A5:A{campos.Length + 3}"].Font.Bold = true;

            // Takes at least six columns so that the card area A–F is always adjusted.
            AjustarColunas(ws, Math.Max(diagnosticos.Count + 1, 6));
        }
    }
}
