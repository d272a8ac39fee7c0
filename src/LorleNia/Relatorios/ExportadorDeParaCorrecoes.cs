/*
 * Gathers every row whose Status Auditoria starts with AJUSTADO from each sheet of the active
 * workbook and writes them to a new workbook under a fixed 14-column header, on one sheet named
 * Entradas. Each sheet's header row is mapped by name, so source columns may be in any order and
 * absent ones export as empty. Values from Base PIS onward pass through FormatNum, and
 * GetColLetter turns the header length into the last column letter for range addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.FuncUteis;

namespace LorleNia.Relatorios
{
    internal partial class ExportadorDeParaCorrecoes
    {
        /// <summary>
        /// Exporta as correções (Status Auditoria = AJUSTADO) do relatório da Auditoria PIS/COFINS De/Para
        /// (abas Entradas/Saídas da pasta ativa) no De/Para que o SaneadorSpedNotas lê.
        /// </summary>
        internal static void Executar()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook;
            if (wb == null) return;

            string[] cabecalho = { "Tipo", "ID_SPED", "ID_Registro", "Entrada/Saida", "NF", "Cod Produto/Serv", "CST PIS", "CST COFINS", "Base PIS", "Base COFINS", "Aliquota PIS", "Valor PIS", "Aliquota COFINS", "Valor COFINS" };
            // Both names refer to the same array, so output columns are looked up by these exact
            // header texts.
            string[] origem = cabecalho; // o 7.1.3 (RelatorioNotasContribuicoes.CabecalhoItens) escreve estes mesmos cabeçalhos
            var linhas = new List<string[]>();

            foreach (dynamic ws in wb.Worksheets)
            {
                object[,] v = ObterDadosAba(wb, (string)ws.Name);
                if (v == null) continue;
                var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int c = 1; c <= v.GetLength(1); c++)
                {
                    string h = v[1, c]?.ToString()?.Trim() ?? "";
                    // With duplicate headers the leftmost column wins.
                    if (h != "" && !col.ContainsKey(h)) col[h] = c;
                }
                // Sheets missing either column are skipped entirely.
                if (!col.ContainsKey("Status Auditoria") || !col.ContainsKey("CST PIS")) continue;

                // Row 1 is the header.
                for (int r = 2; r <= v.GetLength(0); r++)
                {
                    if (!(v[r, col["Status Auditoria"]]?.ToString() ?? "").StartsWith("AJUSTADO", StringComparison.OrdinalIgnoreCase)) continue;
                    linhas.Add(origem.Select((o, i) =>
                    {
                        // A header absent from this sheet yields an empty string, which FormatNum
                        // turns into "0" for numeric columns.
                        string val = col.TryGetValue(o, out int c) ? v[r, c]?.ToString()?.Trim() ?? "" : "";
                        // Index 8 is Base PIS, so only the six value and rate columns are
                        // normalized.
                        return i >= 8 ? FormatNum(val) : val;
                    }).ToArray());
                }
            }

            if (linhas.Count == 0)
            {
                MessageBox.Show("Nenhuma correção (Status Auditoria = AJUSTADO) encontrada na pasta ativa.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string caminho = Dialogos.SalvarArquivo("Salvar De/Para de Correções", "Arquivos Excel (*.xlsx)|*.xlsx", "DePara_Correcoes.xlsx");
            if (string.IsNullOrEmpty(caminho)) return;

            dynamic novo = app.Workbooks.Add();
            dynamic ws1 = novo.Worksheets[1];
            ws1.Name = "Entradas";
            string ult = GetColLetter(cabecalho.Length);
            ws1.Range["A1:" + ult + "1"].Value = cabecalho;
            ws1.Range["A1:" + ult + "1"].Font.Bold = true;
            var dados = new object[linhas.Count, cabecalho.Length];
            for (int r = 0; r < linhas.Count; r++)
                for (int c = 0; c < cabecalho.Length; c++) dados[r, c] = linhas[r][c];
            dynamic destino = ws1.Range["A2:" + ult + (linhas.Count + 1)];
            // Text format keeps Excel from reinterpreting the strings, for example dropping
            // leading zeros from codes.
            destino.NumberFormat = "@";
            destino.Value = dados;
            novo.SaveAs(caminho);
            // False discards the save prompt, as SaveAs already wrote the file.
            novo.Close(false);

            MessageBox.Show($"{linhas.Count} correções exportadas para:\n{caminho}\n\nUse-o em '2.2.1 Sanear e Injetar Auditoria'.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string FormatNum(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return "0";
            // Dots become commas before the pt-BR parse, so "12.5" parses as 12.5 and prints with
            // at most four decimals in the current culture.
            if (double.TryParse(val.Replace(".", ","), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out double d1)) return d1.ToString("0.####");
            if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d2)) return d2.ToString("0.####");
            // Unparseable text is kept as is.
            return val.Trim();
        }

        private static string GetColLetter(int col)
        {
            string s = "";
            while (col > 0)
            {
                // Bijective base 26: for 28, rem 1 gives B, col becomes 1, then rem 0 gives A,
                // yielding "AB"; 14 yields "N".
                int rem = (col - 1) % 26;
                s = (char)('A' + rem) + s;
                col = (col - 1) / 26;
            }
            return s;
        }
    }
}
