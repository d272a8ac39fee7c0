/*
 * Picks the tax rule that best fits an item by filtering rules on operation and NCM, then scoring
 * the matches on their other fields.
 */
using System;
using static LorleNia.Auditorias.AuditoriaTributacao;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using IoPath = System.IO.Path;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEFDContribuicoes
    {
        private static RegraTributaria EncontrarRegra(List<RegraTributaria> regras, string ncm, string codProduto, string cnpj, string operacao, string uf, string cfop)
        {
            // An empty rule NCM matches any NCM, and the operation is compared ignoring case.
            var candidatas = regras.Where(r => r.Operacao.Equals(operacao, StringComparison.OrdinalIgnoreCase) && 
                                              (string.IsNullOrEmpty(r.NCM) || r.NCM == ncm)).ToList();

            if (candidatas.Count == 0) return null;

            // A differing product, CNPJ or UF gives -1000, which sinks any total, while a
            // differing CFOP costs only 10, so product and CNPJ with another CFOP score
            // 100+50-10=90 and the rule is kept.
            var pontuadas = candidatas.Select(r => new {
                Regra = r,
                Score = (r.CodigoProduto == codProduto ? 100 : (string.IsNullOrEmpty(r.CodigoProduto) ? 0 : -1000)) +
                        (r.CNPJ == cnpj ? 50 : (string.IsNullOrEmpty(r.CNPJ) ? 0 : -1000)) +
                        (r.UFDestino == uf ? 10 : (string.IsNullOrEmpty(r.UFDestino) ? 0 : -1000)) +
                        (r.CFOP == cfop ? 5 : (string.IsNullOrEmpty(r.CFOP) ? 0 : -10)) +
                        (r.NCM == ncm ? 1 : 0)
            }).Where(x => x.Score >= 0).OrderByDescending(x => x.Score).ToList();

            // OrderByDescending is stable, so a tie goes to the rule listed first.
            return pontuadas.Count > 0 ? pontuadas.First().Regra : null;
        }
    }
}
