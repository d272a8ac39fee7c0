/*
 * Helpers for the XML tax audit. They turn column numbers into spreadsheet letters and mark values
 * as text. Three worksheet tabs are built through AuditoriaTributacao.GerarAba with fixed header
 * lists. The most specific tax rules for an item are picked by scoring the candidates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class AuditoriaTributacaoXml
    {
        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For 28, rem is 1,
        /// giving "B", and colIndex becomes (28-1)/26 = 1. Then rem is 0, giving "A", so the result
        /// is "AB". Zero or a negative number returns "".
        /// </summary>
        private static string ObterLetraColuna(int colIndex)
        {
            string letra = "";
            while (colIndex > 0)
            {
                int rem = (colIndex - 1) % 26;
                letra = Convert.ToChar(65 + rem) + letra;
                // Subtracting rem before dividing handles exact multiples. For 26, rem is 25 ("Z")
                // and (26-25)/26 = 0 ends the loop.
                colIndex = (colIndex - rem) / 26;
            }
            return letra;
        }

        /// <summary>
        /// A leading apostrophe makes spreadsheets keep the value as text. Values that already
        /// start with one are returned unchanged so the mark is not doubled. Null or empty input
        /// gives "".
        /// </summary>
        private static string FormatarTexto(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return "";
            if (valor.StartsWith("'")) return valor;
            return "'" + valor; 
        }

        /// <summary>
        /// The 28 headers are written by GerarAba together with linhas. The escritos counter is
        /// passed by reference so GerarAba can change the caller's value.
        /// </summary>
        private static void GerarAbaAuditoriaXml(dynamic wb, List<object[]> linhas, ref int escritos)
        {
            AuditoriaTributacao.GerarAba(wb, "Auditoria XML", new[] {
                "CNPJ Empresa", "Chave NFe", "Número", "Emissão", "Operação", "CNPJ Participante", "NCM", "Cód. Produto", "Descrição",
                "CFOP Nota", "CFOP Esperado", "CST ICMS Nota", "CST ICMS Esperado", "Alíq. ICMS Nota", "Alíq. ICMS Esperada",
                "ICMS Nota", "ICMS Esperado", "CST PIS Nota", "CST PIS Esperado", "Alíq. PIS Nota", "Alíq. PIS Esperada",
                "CST COFINS Nota", "CST COFINS Esperado", "Alíq. COFINS Nota", "Alíq. COFINS Esperada",
                "Divergência ICMS", "Divergência PIS/COFINS", "Observação" }, linhas, ref escritos);
        }

        private static void GerarAbaNovasVariacoesXml(dynamic wb, List<object[]> linhas, ref int escritos)
        {
            // Reuses the shared ICMS rule header rather than defining its own.
            AuditoriaTributacao.GerarAba(wb, "Novas Variações XML", AuditoriaTributacao.CabecalhoRegrasIcms, linhas, ref escritos);
        }

        private static void GerarAbaCalculoStXml(dynamic wb, List<object[]> linhas, ref int escritos)
        {
            AuditoriaTributacao.GerarAba(wb, "Cálculo ST-Antecipação XML", new[] {
                "CNPJ Empresa", "CNPJ Participante", "Razão Social", "Número", "Emissão", "UF", "Cód. Produto", "Descrição", "NCM", "CFOP", "CST ICMS",
                "Vl Produto", "Vl IPI", "Frete/Seguro/Outros", "Desconto", "BC ICMS Próprio", "Alíq. ICMS", "ICMS Próprio",
                "MVA ST (%)", "Alíq. Interna", "Redução BC (%)", "Base ST Calculada", "ICMS ST a Recolher", "Antecipação a Recolher" }, linhas, ref escritos);
        }

        /// <summary>
        /// Rules must match the operation, ignoring case, and either match the NCM or leave it
        /// empty. A filled field that differs adds -1000, which drops the rule. A rule matching
        /// product (100), leaving CNPJ empty (0), matching UF (10) and matching NCM (1) scores 111.
        /// </summary>
        private static List<AuditoriaTributacao.RegraTributaria> EncontrarRegras(List<AuditoriaTributacao.RegraTributaria> regras, string ncm, string codProduto, string cnpj, string operacao, string uf)
        {
            // 1. Start with rules that match common structural fields (Operation, NCM)
            var candidatas = regras.Where(r => 
                r.Operacao.Equals(operacao, StringComparison.OrdinalIgnoreCase) && 
                (string.IsNullOrEmpty(r.NCM) || r.NCM == ncm)
            ).ToList();

            if (candidatas.Count == 0) return new List<AuditoriaTributacao.RegraTributaria>();

            // 2. Score the rules based on specificity and exclude those that have conflicting product code, CNPJ or UF
            var scores = candidatas.Select(r => new { 
                Regra = r, 
                Score = 
                    (r.CodigoProduto == codProduto ? 100 : string.IsNullOrEmpty(r.CodigoProduto) ? 0 : -1000) + 
                    (r.CNPJ == cnpj ? 50 : string.IsNullOrEmpty(r.CNPJ) ? 0 : -1000) + 
                    (r.UFDestino == uf ? 10 : string.IsNullOrEmpty(r.UFDestino) ? 0 : -1000) +
                    (r.NCM == ncm ? 1 : 0)
            }).Where(x => x.Score >= 0).ToList();

            // Guards the Max call below, which throws on an empty sequence.
            if (scores.Count == 0) return new List<AuditoriaTributacao.RegraTributaria>();

            int maxScore = scores.Max(x => x.Score);
            
            // 3. Return ALL rules with the max score (to easily detect duplicate or conflicting rules)
            return scores.Where(x => x.Score == maxScore).Select(x => x.Regra).ToList();
        }
    }
}
