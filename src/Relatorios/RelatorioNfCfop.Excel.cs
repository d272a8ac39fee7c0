/*
 * Writes two sheets into wb from the C190/D190 items: an analytic sheet with one row per item and
 * a summary grouped by operation type, CFOP and CST with a final TOTAL row. Both go through
 * EstiloRelatorioDorririo.AplicarRelatorioPadrao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNfCfop
    {
        private static void GerarRelatorioExcel(List<ItemAnalitico> itens, dynamic wb)
        {
            string[] cabAnalitico = { "ID SPED", "Tipo", "Data", "Chave", "NF", "CFOP", "CST", "Valor Contábil", "Base ICMS", "Alíq. ICMS", "Valor ICMS", "Valor ICMS ST", "Valor IPI", "Observação" };
            // Value fields are text on the item and go through ParseDouble so the sheet receives
            // numbers; columns 8 to 13 are passed as currency columns.
            var analitico = itens.Select(i => new object[]
            {
                i.IdSped, i.TipoOperacao, i.Data, i.Chave, i.NF, i.CFOP, i.CST, ParseDouble(i.ValorContabil), ParseDouble(i.BaseICMS),
                ParseDouble(i.AliquotaICMS), ParseDouble(i.ValorICMS), ParseDouble(i.ValorICMSST), ParseDouble(i.ValorIPI), i.OBS
            }).ToList();
            // An item counts as an alert when its OBS is not empty.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "NF_CFOP_Analitico", "LORLENIA - RELATÓRIO NF x CFOP (ANALÍTICO)",
                $"{itens.Count:N0} linhas de C190/D190 | {itens.Count(i => i.OBS != ""):N0} alertas de crédito/débito",
                cabAnalitico, analitico, new[] { 8, 9, 10, 11, 12, 13 });

            // Resumo por CFOP/CST: base, ICMS creditado (entradas) e debitado (saídas)
            string[] cabResumo = { "Tipo", "CFOP", "CST", "Valor Contábil", "Base ICMS", "ICMS Creditado", "ICMS Debitado", "Alertas" };
            // ICMS lands in the credited column only when the type is exactly "Entrada"; any other
            // type goes to debited, so a "Saída" group with ICMS 100 gives 0 and 100. Ordering
            // ignores the type, so both types of one CFOP/CST sit together.
            var resumo = itens.GroupBy(i => (i.TipoOperacao, i.CFOP, i.CST)).OrderBy(g => g.Key.CFOP).ThenBy(g => g.Key.CST)
                .Select(g => new object[]
                {
                    g.Key.TipoOperacao, g.Key.CFOP, g.Key.CST, g.Sum(i => ParseDouble(i.ValorContabil)), g.Sum(i => ParseDouble(i.BaseICMS)),
                    g.Key.TipoOperacao == "Entrada" ? g.Sum(i => ParseDouble(i.ValorICMS)) : 0.0,
                    g.Key.TipoOperacao == "Entrada" ? 0.0 : g.Sum(i => ParseDouble(i.ValorICMS)),
                    g.Count(i => i.OBS != "")
                }).ToList();
            // The sums run before Add, so the TOTAL row doesn't count itself; the casts rely on
            // columns 3 to 6 holding double and column 7 int.
            resumo.Add(new object[]
            {
                "TOTAL", "", "", resumo.Sum(r => (double)r[3]), resumo.Sum(r => (double)r[4]), resumo.Sum(r => (double)r[5]), resumo.Sum(r => (double)r[6]), resumo.Sum(r => (int)r[7])
            });
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "NF_CFOP_Resumo", "LORLENIA - APURAÇÃO ICMS POR CFOP / CST",
                "Base e ICMS creditado/debitado por CFOP e CST", cabResumo, resumo, new[] { 4, 5, 6, 7 }, new[] { 8 }, true);
        }
    }
}
