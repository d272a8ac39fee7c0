/*
 * Holds the spreadsheet helpers, data shapes and number parsing for a cross-check of PIS and
 * COFINS figures from SPED items against NFe XML items. ObterDadosAba reads a named sheet's used
 * range as a 2D array. GerarRelatorioExcel flattens each ResultadoCruzamento into a row and passes
 * the rows to CruzamentoSpedXml.GerarRelatorioAuditoria under fixed headers. ParseDoubleSafe turns
 * text values into doubles and falls back to 0 when they cannot be parsed.
 */
using System;
using System.Globalization;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoContribuicoesXml
    {
        // =============================================
        // FUNÇÕES AUXILIARES DE PLANILHA
        // =============================================
        private static string ObterLetraColuna(int colIndex)
        {
            string letra = "";
            while (colIndex > 0)
            {
                // Converts a 1-based column number to letters in base 26 with no zero digit. For
                // 28, rem=1 gives "B" and the index becomes 1, then rem=0 gives "A", so the result
                // is "AB". For 26 the result is "Z". An index of zero or less returns an empty
                // string.
                int rem = (colIndex - 1) % 26;
                letra = Convert.ToChar(65 + rem) + letra;
                colIndex = (colIndex - rem) / 26;
            }
            return letra;
        }

        private static void GerarRelatorioExcel(List<ResultadoCruzamento> resultados, dynamic wb)
        {
            // Each result becomes an 18-value row. The order must match the header array below one
            // to one, or values land under the wrong headers.
            var linhas = resultados.Select(r => new object[] {
                r.Chave, r.NF, r.NumItem, r.EntradaSaida, r.Status,
                r.CST_PIS_Sped, r.CST_PIS_Xml, r.BasePIS_Sped, r.BasePIS_Xml, r.ValorPIS_Sped, r.ValorPIS_Xml,
                r.CST_COFINS_Sped, r.CST_COFINS_Xml, r.BaseCOFINS_Sped, r.BaseCOFINS_Xml, r.ValorCOFINS_Sped, r.ValorCOFINS_Xml,
                r.ExclusaoIcmsAplicada }).ToList();
            CruzamentoSpedXml.GerarRelatorioAuditoria(wb, linhas, "Cruzamento_Contrib_XML", new[] {
                "Chave NFe", "NF", "Item", "Entrada/Saída", "Status",
                "CST PIS SPED", "CST PIS XML", "BC PIS SPED", "BC PIS XML", "PIS SPED", "PIS XML",
                "CST COFINS SPED", "CST COFINS XML", "BC COFINS SPED", "BC COFINS XML", "COFINS SPED", "COFINS XML",
                "Exclusão ICMS Aplicada" });
        }

        private static object[,] ObterDadosAba(dynamic workbook, string nomeAba)
        {
            dynamic aba = null;
            foreach (dynamic ws in workbook.Worksheets)
            {
                // Only an exact match on the sheet name selects the sheet. If no sheet matches,
                // the method returns null.
                if (ws.Name == nomeAba)
                {
                    aba = ws;
                    break;
                }
            }
            if (aba == null) return null;
            dynamic range = aba.UsedRange;
            if (range == null) return null;
            // A multi-cell range yields a 1-based object[,]. A single-cell used range yields a
            // scalar, which this cast turns into null, so callers must handle null here as well as
            // for a missing sheet.
            return range.Value as object[,];
        }

        // =============================================
        // CLASSES DE DADOS
        // =============================================
        public class ItemSped
        {
            public string Chave { get; set; } = "";
            public string NumItem { get; set; } = "";
            public double BasePIS { get; set; }
            public double BaseCOFINS { get; set; }
            public double AliqPIS { get; set; }
            public double AliqCOFINS { get; set; }
            public double ValorPIS { get; set; }
            public double ValorCOFINS { get; set; }
            public string CST_PIS { get; set; } = "";
            public string CST_COFINS { get; set; } = "";
            public string CFOP { get; set; } = "";
        }

        public class ItemXml
        {
            public string Chave { get; set; } = "";
            public string NF { get; set; } = "";
            public string NumItem { get; set; } = "";
            public string Descricao { get; set; } = "";
            public string EntradaSaida { get; set; } = "";
            public double ValorICMS { get; set; }
            public double BasePIS { get; set; }
            public double BaseCOFINS { get; set; }
            public double AliqPIS { get; set; }
            public double AliqCOFINS { get; set; }
            public double ValorPIS { get; set; }
            public double ValorCOFINS { get; set; }
            public string CST_PIS { get; set; } = "";
            public string CST_COFINS { get; set; } = "";
        }

        /// <summary>
        /// Places the SPED and XML values of one item side by side. String properties start empty,
        /// so report cells never receive null from them.
        /// </summary>
        public class ResultadoCruzamento
        {
            public string Chave { get; set; } = "";
            public string NF { get; set; } = "";
            public string NumItem { get; set; } = "";
            public string EntradaSaida { get; set; } = "";
            public string Status { get; set; } = "";
            public string ExclusaoIcmsAplicada { get; set; } = "";
            public double BasePIS_Sped { get; set; }
            public double BasePIS_Xml { get; set; }
            public double ValorPIS_Sped { get; set; }
            public double ValorPIS_Xml { get; set; }
            public double BaseCOFINS_Sped { get; set; }
            public double BaseCOFINS_Xml { get; set; }
            public double ValorCOFINS_Sped { get; set; }
            public double ValorCOFINS_Xml { get; set; }
            public string CST_PIS_Sped { get; set; } = "";
            public string CST_PIS_Xml { get; set; } = "";
            public string CST_COFINS_Sped { get; set; } = "";
            public string CST_COFINS_Xml { get; set; } = "";
        }

        private static double ParseDoubleSafe(string v)
        {
            // Null, empty or whitespace input counts as zero.
            if (string.IsNullOrWhiteSpace(v)) return 0;
            // Commas become dots before an invariant-culture parse, so "12,5" gives 12.5.
            if (double.TryParse(v.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) return result;
            // Second attempt with the current culture on the same altered text. Anything that
            // still fails to parse returns 0.
            if (double.TryParse(v.Replace(",", "."), out result)) return result;
            return 0;
        }
    }
}
