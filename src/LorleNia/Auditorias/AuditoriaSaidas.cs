/*
 * Helpers for the exit audit. DataGroup holds per-document totals, ObterLetraColuna turns 1-based
 * column numbers into Excel letters, and FormatarTexto prefixes an apostrophe so Excel keeps
 * values as text. GerarRelatorioAuditoria passes rows to CruzamentoSpedXml with a fixed
 * SPED-versus-XML header, and LerDadosAba reads a named sheet into one header-keyed dictionary per
 * data row.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaSaidas
    {
        private class DataGroup
        {
            public string Cfop { get; set; }
            public double Aliq { get; set; }
            public double VlOpr { get; set; }
            public double VlBcIcms { get; set; }
            public double VlIcms { get; set; }
            public double VlBcIcmsSt { get; set; }
            public double VlIcmsSt { get; set; }
            public double VlIpi { get; set; }
        }

        private static string ObterLetraColuna(int colIndex)
        {
            string letter = "";
            while (colIndex > 0)
            {
                // Columns are numbered from 1 with no zero digit: for 28, mod is 1 ('B') and
                // colIndex becomes 1, then mod is 0 ('A'), giving "AB"; zero or negative input
                // returns "".
                int mod = (colIndex - 1) % 26;
                letter = Convert.ToChar(65 + mod) + letter;
                colIndex = (colIndex - mod) / 26;
            }
            return letter;
        }

        // Função auxiliar para garantir que os valores (CFOPs, NCMs, Chaves) não sejam convertidos para notação científica
        private static string FormatarTexto(string valor)
        {
            // Null and empty both yield "", so blank cells get no apostrophe.
            if (string.IsNullOrEmpty(valor)) return "";
            if (valor.StartsWith("'")) return valor; // Já tem apóstrofo
            return "'" + valor;
        }

        private static void GerarRelatorioAuditoria(dynamic wb, List<object[]> rows, string nomeAba)
        {
            CruzamentoSpedXml.GerarRelatorioAuditoria(wb, rows, nomeAba, new[] {
                "Chave NFe", "Num. Doc", "Situação XML", "CNPJ (0000)", "CFOP SPED", "CFOP XML", "Alíq. SPED", "Alíq. XML",
                "Vl Operação SPED", "Vl Operação XML", "BC ICMS SPED", "BC ICMS XML", "ICMS SPED", "ICMS XML",
                "BC ICMS ST SPED", "BC ICMS ST XML", "ICMS ST SPED", "ICMS ST XML", "IPI SPED", "IPI XML",
                "No SPED", "No XML", "Divergência" });
        }

        private static List<Dictionary<string, string>> LerDadosAba(dynamic workbook, string nomeAba)
        {
            var lista = new List<Dictionary<string, string>>();
            dynamic aba = null;
            
            // Exact name match; when no sheet matches, an empty list comes back.
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if (sheet.Name == nomeAba) { aba = sheet; break; }
            }

            if (aba == null) return lista;

            dynamic usedRange = aba.UsedRange;
            if (usedRange == null) return lista;

            // The array from Value is 1-based in both dimensions, hence the loops from 1.
            object[,] valores = usedRange.Value;
            if (valores == null) return lista;

            int linhas = valores.GetLength(0);
            int colunas = valores.GetLength(1);
            // A sheet with only a header row gives no records.
            if (linhas < 2) return lista; 

            string[] cabecalhos = new string[colunas];
            for (int j = 1; j <= colunas; j++) cabecalhos[j - 1] = valores[1, j]?.ToString() ?? "";

            for (int i = 2; i <= linhas; i++)
            {
                // Keys ignore case, and a repeated header keeps the value of its rightmost column.
                var registro = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int j = 1; j <= colunas; j++)
                {
                    var cab = cabecalhos[j - 1];
                    // Columns with a blank header are left out of every record.
                    if (!string.IsNullOrEmpty(cab)) registro[cab] = valores[i, j]?.ToString() ?? "";
                }
                // Rows are added even when all their cells are empty.
                lista.Add(registro);
            }
            return lista;
        }
    }
}
