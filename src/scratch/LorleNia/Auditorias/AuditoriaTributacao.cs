using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacao
    {
        private static string ObterLetraColuna(int colIndex)
        {
            string columnLetter = "";
            while (colIndex > 0)
            {
                int n = (colIndex - 1) % 26;
                columnLetter = System.Convert.ToChar(65 + n) + columnLetter;
                colIndex = (colIndex - n) / 26;
            }
            return columnLetter;
        }
    
        private static string FormatarTexto(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return "";
            if (valor.StartsWith("'")) return valor;
            return "'" + valor;
        }

        public static List<RegraTributaria> EncontrarRegras(List<RegraTributaria> regras, string ncm, string codProduto, string cnpj, string operacao, string uf, string cfop = "")
        {
            var matches = regras.Where(r => (string.IsNullOrEmpty(r.Operacao) || r.Operacao.Replace("Í", "I").Replace("í", "i").Equals(operacao, StringComparison.OrdinalIgnoreCase)) && (string.IsNullOrEmpty(r.NCM) || r.NCM == ncm)).ToList();
            if (matches.Count == 0) return new List<RegraTributaria>();

            var scores = matches.Select(r =>
            {
                int score = 0;
                score += r.CodigoProduto == codProduto ? 100 : (string.IsNullOrEmpty(r.CodigoProduto) ? 0 : -1000);
                score += r.CNPJ == cnpj ? 50 : (string.IsNullOrEmpty(r.CNPJ) ? 0 : -1000);
                score += r.CFOP == cfop ? 20 : (string.IsNullOrEmpty(r.CFOP) ? 0 : -1000);
                score += r.UFDestino == uf ? 10 : (string.IsNullOrEmpty(r.UFDestino) ? 0 : -1000);
                score += (r.NCM == ncm ? 1 : 0);
                return new { Regra = r, Score = score };
            }).Where(x => x.Score >= 0).ToList();

            if (scores.Count == 0) return new List<RegraTributaria>();

            int maxScore = scores.Max(x => x.Score);
            return scores.Where(x => x.Score == maxScore).Select(x => x.Regra).ToList();
        }

        private static readonly string[] CabecalhoRegrasIcms = { "NCM", "CEST", "CodProd", "Descrição", "EAN", "CNPJ", "Operação", "UF", "CFOP", "CFOP Padrão", "CST ICMS", "Alíq ICMS", "MVA ST", "Redução BC", "CST IPI", "Alíq IPI", "Obs", "Calcular ST", "Calcular Antecipação", "Alíq Interna" };

        private static void GerarAbaAuditoriaC170(dynamic wb, List<object[]> linhas, ref int insCount)
        {
            GerarAba(wb, "Auditoria C170", new[] { "CNPJ Empresa", "ID_Registro", "Nº Nota", "Chave", "Operação", "IE Participante", "CNPJ/Mun. Participante", "NCM", "CodProd", "Descrição", "EAN", "CFOP Nota", "CFOP Esperado", "CST Nota", "CST Esperado", "Alíq Nota", "Alíq Esperada", "VL ICMS Nota", "VL ICMS Calculado", "Divergência", "Obs Regra" }, linhas, ref insCount);
        }

        private static void GerarAbaNovasVariacoes(dynamic wb, List<object[]> linhas, ref int insCount)
        {
            GerarAba(wb, "Novas Variações", CabecalhoRegrasIcms, linhas, ref insCount);
        }

        private static void GerarAbaCalculoST(dynamic wb, List<object[]> linhas, ref int insCount)
        {
            GerarAba(wb, "Cálculo ST-Antecipação", new[] { "CNPJ Empresa", "CNPJ/Mun. Participante", "IE Participante", "Nº Nota", "Chave", "UF", "CodProd", "Descrição", "NCM", "CFOP", "CST", "VL Produto", "VL Frete", "VL Seguro", "VL Desconto", "BC ICMS", "Alíq ICMS", "VL IPI", "MVA ST", "Alíq Interna", "Redução BC", "Base ST Calculada", "VL ST", "VL Antecipação" }, linhas, ref insCount);
        }

        private static void GerarAba(dynamic wb, string nome, string[] headers, List<object[]> linhas, ref int insCount)
        {
            dynamic ws = insCount == 1 ? wb.Worksheets[1] : wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            insCount++;
            ws.Name = nome;
            string ultCol = ObterLetraColuna(headers.Length);
            ws.Range["A1:" + ultCol + "1"].Value = headers;
            ws.Range["A1:" + ultCol + "1"].Font.Bold = true;

            var dados = new object[linhas.Count, headers.Length];
            for (int i = 0; i < linhas.Count; i++)
                for (int j = 0; j < headers.Length && j < linhas[i].Length; j++)
                    dados[i, j] = linhas[i][j] is string s ? FormatarTexto(s) : linhas[i][j];
            if (linhas.Count > 0) ws.Range["A2:" + ultCol + (linhas.Count + 1)].Value = dados;
            ws.Columns.AutoFit();
        }

        public static void GerarTemplateMatriz()
        {
            string caminho;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Arquivos Excel (*.xlsx)|*.xlsx";
                sfd.Title = "Salvar Template da Matriz de Tributação";
                sfd.FileName = "Matriz_Tributacao.xlsx";
                if (sfd.ShowDialog() != DialogResult.OK) return;
                caminho = sfd.FileName;
            }

            dynamic excel = ExcelDnaUtil.Application;
            dynamic wb = excel.Workbooks.Add();
            int insCount = 1;
            GerarAba(wb, "Regras ICMS", CabecalhoRegrasIcms, new List<object[]>(), ref insCount);
            GerarAba(wb, "Regras PIS COFINS", new[] { "NCM", "CEST", "CodProd", "Descrição", "EAN", "CNPJ", "Operação", "UF", "CFOP", "CST PIS", "Alíq PIS", "CST COFINS", "Alíq COFINS", "Obs" }, new List<object[]>(), ref insCount);
            GerarAba(wb, "Exceções CFOP", new[] { "CFOP", "Descrição", "Obs", "CST PIS", "Alíq PIS", "CST COFINS", "Alíq COFINS" }, new List<object[]>(), ref insCount);
            wb.SaveAs(caminho);
            wb.Close(false);
            MessageBox.Show("Template da Matriz de Tributação salvo em:\n" + caminho, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
