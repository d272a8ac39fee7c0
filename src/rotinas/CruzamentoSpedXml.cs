using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        /// <summary>
        /// Valida se o valor bate de forma flexível.
        /// Regra do usuário: 
        /// - Se a soma de produtos + (IPI, ICMS ST, Frete, Seguro, Outros, menos Desconto) for igual ao SPED.
        /// - Em XMLs antigos, o SPED pode ter usado Valor Total da Nota (incluindo impostos retidos).
        /// </summary>
        public static bool MatchValor(Dictionary<string, string> x, double vlrSped)
        {
            double vProd = ParseDoubleV(GetVal(x, "Item. vProd", "vProd"));
            double vIPI = ParseDoubleV(GetVal(x, "IPI. vIPI", "ipiVIPI"));
            double vICMSST = ParseDoubleV(GetVal(x, "ICMS. vICMSST", "icmsVICMSST"));
            double vFrete = ParseDoubleV(GetVal(x, "Item. vFrete", "vFrete"));
            double vOutro = ParseDoubleV(GetVal(x, "Item. vOutro", "vOutro"));
            double vSeg = ParseDoubleV(GetVal(x, "Item. vSeg", "vSeg"));
            double vDesc = ParseDoubleV(GetVal(x, "Item. vDesc", "vDesc"));

            // Regra 1: Valor da mercadoria original
            if (Math.Abs(vProd - vlrSped) < 0.10) return true;
            if (Math.Abs((vProd + vIPI) - vlrSped) < 0.10) return true;
            if (Math.Abs((vProd + vICMSST) - vlrSped) < 0.10) return true;
            
            // Regra Total Nota (compatibilidade para SPEDs que botam o total da nota)
            if (Math.Abs((vProd + vICMSST + vIPI) - vlrSped) < 0.10) return true;
            // Example: vProd 100, vFrete 10, vIPI 5, vDesc 2 gives 113, so a SPED value of 113.05
            // matches.
            if (Math.Abs((vProd + vFrete + vSeg + vOutro + vIPI + vICMSST - vDesc) - vlrSped) < 0.10) return true;
            
            return false;
        }

        /// <summary>
        /// Mesma validacao de MatchValor, mas para um GRUPO de registros que compartilham
        /// a mesma chave NF+CNPJ+CFOP. Soma os valores do grupo, ja que o contador deve
        /// ter consolidado em 1 NF no SPED o que eram multiplas NF-e com mesma chave no
        /// arquivo XML.
        /// </summary>
        public static bool MatchValorGrupo(IEnumerable<Dictionary<string, string>> grupo, double vlrSped)
        {
            double soma_vProd = 0, soma_vIPI = 0, soma_vICMSST = 0, soma_vFrete = 0, soma_vOutro = 0, soma_vSeg = 0, soma_vDesc = 0;
            foreach (var x in grupo)
            {
                soma_vProd   += ParseDoubleV(GetVal(x, "Item. vProd", "vProd"));
                soma_vIPI    += ParseDoubleV(GetVal(x, "IPI. vIPI", "ipiVIPI"));
                soma_vICMSST += ParseDoubleV(GetVal(x, "ICMS. vICMSST", "icmsVICMSST"));
                soma_vFrete  += ParseDoubleV(GetVal(x, "Item. vFrete", "vFrete"));
                soma_vOutro  += ParseDoubleV(GetVal(x, "Item. vOutro", "vOutro"));
                soma_vSeg    += ParseDoubleV(GetVal(x, "Item. vSeg", "vSeg"));
                soma_vDesc   += ParseDoubleV(GetVal(x, "Item. vDesc", "vDesc"));
            }

            // This tolerance is wider than the 0.10 used in MatchValor. An empty group sums to 0
            // and only matches a SPED value under 0.11.
            const double tol = 0.11;
            if (Math.Abs(soma_vProd - vlrSped) < tol) return true;
            if (Math.Abs((soma_vProd + soma_vIPI) - vlrSped) < tol) return true;
            if (Math.Abs((soma_vProd + soma_vICMSST) - vlrSped) < tol) return true;
            if (Math.Abs((soma_vProd + soma_vICMSST + soma_vIPI) - vlrSped) < tol) return true;
            if (Math.Abs((soma_vProd + soma_vFrete + soma_vSeg + soma_vOutro + soma_vIPI + soma_vICMSST - soma_vDesc) - vlrSped) < tol) return true;

            return false;
        }

        private static double SimilaridadeDesc(string s1, string s2)
        {
            // Null or empty on either side returns 0, including when both are empty.
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;
            s1 = s1.ToUpper().Trim();
            s2 = s2.ToUpper().Trim();
            // Identical text returns 1 before filtering, even when it holds only stopwords.
            if (s1 == s2) return 1.0;

            var stopwords = new HashSet<string> { "DE", "DA", "DO", "DAS", "DOS", "E", "A", "O", "AS", "OS", "EM", "NO", "NA", "PARA", "COM", "POR", "SEM", "OU", "X", "C", "S", "P", "N", "V", "MM", "UN", "PC", "CX", "KG", "LT", "MT", "CM", "MR" };
            char[] delims = { ' ', '.', '/', '-', '_', '(', ')', ',', ';' };

            // Tokens shorter than 2 characters, stopwords and all-digit tokens are dropped, but
            // "10MM" is kept. "PARAFUSO 10MM ACO" against "PARAFUSO ACO INOX" shares 2 of 4
            // distinct tokens, giving 0.5.
            var w1 = new HashSet<string>(s1.Split(delims, StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 2 && !stopwords.Contains(t) && !Regex.IsMatch(t, @"^\d+$")));
            var w2 = new HashSet<string>(s2.Split(delims, StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 2 && !stopwords.Contains(t) && !Regex.IsMatch(t, @"^\d+$")));

            if (w1.Count == 0 || w2.Count == 0) return 0;
            int interTotal = 0; foreach (var t in w1) if (w2.Contains(t)) interTotal++;
            int unionTotal = w1.Count + w2.Count - interTotal;
            return unionTotal == 0 ? 0 : (double)interTotal / unionTotal;
        }

        /// <summary>
        /// Parser robusto para valores numéricos que aceita qualquer formato (vírgula ou ponto).
        /// Resolve o bug de culture info que arredondava valores incorretamente (Ex: 421 virava 4.21).
        /// </summary>
        public static double ParseDoubleV(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;
            string v = valor.Trim();
            
            // Normalização manual para lidar com Ponto/Vírgula sem depender da cultura do servidor/usuário
            if (v.Contains(",") && v.Contains("."))
            {
                int idxVirgula = v.LastIndexOf(',');
                int idxPonto = v.LastIndexOf('.');
                // The separator that appears last is taken as the decimal one, so "1.590,00" and
                // "1,590.00" both give 1590.00.
                if (idxVirgula > idxPonto) // Formato PT-BR: R$ 1.590,00
                    v = v.Replace(".", "").Replace(",", ".");
                else // Formato ISO/XML: R$ 1,590.00
                    v = v.Replace(",", "");
            }
            else if (v.Contains(","))
            {
                v = v.Replace(",", "."); // Formato PT-BR: R$ 1590,00
            }
            
            // A dot-only value is parsed invariantly, so "1.590" also gives 1.59. Unparseable text
            // returns 0, the same as empty input.
            if (double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d)) 
                return d;
            return 0;
        }

        
        private static double TNum(string val) {
            if (string.IsNullOrWhiteSpace(val)) return 0;
            // Dots become commas before the pt-BR parse, so "12.5" gives 12.5.
            if (double.TryParse(val.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out double d)) return d;
            return 0;
        }

        public static string FormatarTipoNF(string tpNF)
        {
            // Unknown codes come back as given, untrimmed. Null becomes an empty string.
            return tpNF?.Trim() switch
            {
                "0" => "0 - Entrada",
                "1" => "1 - Saída",
                _ => tpNF ?? ""
            };
        }
        
        public static string FormatarFinalidadeNFe(string finNFe)
        {
            return finNFe?.Trim() switch
            {
                "1" => "1 - Normal",
                "2" => "2 - Complementar",
                "3" => "3 - Ajuste",
                "4" => "4 - Devolução",
                _ => finNFe ?? ""
            };
        }
        
        public static string FormatarTipoServicoCTe(string tpServ)
        {
            return tpServ?.Trim() switch
            {
                "0" => "0 - Normal",
                "1" => "1 - Subcontratação",
                "2" => "2 - Redespacho",
                "3" => "3 - Redesp. Intermediário",
                "4" => "4 - Multimodal",
                _ => tpServ ?? ""
            };
        }

        /// <summary>
        /// The leading apostrophe makes Excel keep the value as text, so leading zeros survive.
        /// </summary>
        private static string Txt(string val) => string.IsNullOrEmpty(val) ? "" : "'" + val;
    }
}
