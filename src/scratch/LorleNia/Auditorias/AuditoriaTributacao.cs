using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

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
    }
}
