/*
 * Holds the settings, intermediate records and result rows for a reimbursement calculation, plus
 * the text parsers those records rely on. RessarcimentoConfig decides which SPED notes the
 * extractor keeps. SpedExtracaoResultado collects those notes together with the C170 items and the
 * 0200/0220 catalogue. NfeItemPortal keeps one item of a note as raw text and exposes computed
 * numeric views. Output rows that link exit items to entry items are gathered in
 * ResultadoRessarcimentoIN22. ParseHelpers turns Brazilian or invariant number text, several date
 * layouts and CST codes into values, returning zero, null or an empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorleNia.RessarcimentoIN22
{
    /// <summary>
    /// Filter settings read by SpedFiscalExtratorST. Every set is built with a case-insensitive
    /// comparer.
    /// </summary>
    public class RessarcimentoConfig
    {
        // Período de saída
        public DateTime? DataSaidaInicio { get; set; }
        /// <summary>
        /// Either bound may be null, and with both null every exit date qualifies. Bounds are
        /// compared by date only and include their end days.
        /// </summary>
        public DateTime? DataSaidaFim { get; set; }

        // CSTs e CFOPs de ENTRADA
        public HashSet<string> CstsEntradaSt { get; set; } = new(StringComparer.OrdinalIgnoreCase) { "10", "60", "70" };
        /// <summary>
        /// CstsEntradaSt is matched against the two-digit CST from ExtrairCst2Digitos, so an item
        /// CST of 060 matches 60. An empty CfopsEntrada accepts any entry CFOP, whereas an empty
        /// CfopsSaida accepts no exit at all.
        /// </summary>
        public HashSet<string> CfopsEntrada { get; set; } = new(StringComparer.OrdinalIgnoreCase) { "1403", "2403", "1910", "2910" };

        // CFOPs de SAÍDA elegíveis
        public HashSet<string> CfopsSaida { get; set; } = new(StringComparer.OrdinalIgnoreCase) { "5927", "6108", "6102", "6910" };

        // CFOPs cuja quebra do ICMS normal não deve ser jogada para o item.
        public HashSet<string> CfopsSemIcmsProprio { get; set; } = new(StringComparer.OrdinalIgnoreCase) { "5927" };

        // Token Portal NF-e Nacional
        public string TokenPortalDf { get; set; } = "<TOKEN_PORTAL_DF>";

        // Desempenho e Cache
        public int MaxTentativas { get; set; } = 2;
        public int PausaMs { get; set; } = 1500;
        public bool UsarCacheSqlite { get; set; } = true;
        public double LimiarSimilaridadeDescricao { get; set; } = 0.79;
    }

    /// <summary>
    /// One note per access key. The same instance is stored in the result dictionaries, and its CST
    /// and CFOP sets grow as qualifying C170 and C190 lines for it are read.
    /// </summary>
    public class SpedNotaRelevante
    {
        public string ChaveNfe { get; set; } = "";
        public string IndOper { get; set; } = ""; // 0 = Entrada, 1 = Saída
        public DateTime? DataDoc { get; set; }
        public string NumDoc { get; set; } = "";
        public string Serie { get; set; } = "";
        public string CodSit { get; set; } = "";
        /// <summary>
        /// File name without its directory.
        /// </summary>
        public string ArquivoOrigem { get; set; } = "";
        /// <summary>
        /// Holds CSTs exactly as written in SPED, not reduced to two digits, and uses the default
        /// case-sensitive comparer, unlike the config sets.
        /// </summary>
        public HashSet<string> CstsEncontrados { get; set; } = new();
        public HashSet<string> CfopsEncontrados { get; set; } = new();
    }

    /// <summary>
    /// One C170 line, with description and EAN copied from the 0200 catalogue and the factor taken
    /// from 0220.
    /// </summary>
    public class SpedItemInfo
    {
        public string ChaveNfe { get; set; } = "";
        public int NumItem { get; set; }
        public string CodItem { get; set; } = "";
        public string DescrItem { get; set; } = "";
        public string Ean { get; set; } = "";
        public string Unidade { get; set; } = "";
        /// <summary>
        /// Quantity in the commercial unit as read. It is not multiplied by FatorConversao here.
        /// </summary>
        public decimal Quantidade { get; set; }
        /// <summary>
        /// Stays 1 when no 0220 factor exists for this item code and unit.
        /// </summary>
        public decimal FatorConversao { get; set; } = 1m;
        public string CstIcms { get; set; } = "";
        public string Cfop { get; set; } = "";
    }

    public class SpedExtracaoResultado
    {
        public string CnpjEmpresa { get; set; } = "";
        public string NomeEmpresa { get; set; } = "";
        /// <summary>
        /// Keyed by the 44-digit access key. A key seen again in another C100 merges its CSTs and
        /// CFOPs into the note stored first, which keeps its other fields.
        /// </summary>
        public Dictionary<string, SpedNotaRelevante> EntradasSt { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SpedNotaRelevante> SaidasElegiveis { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tuple key uses default string equality, so the access key part is case-sensitive
        /// here. A later C170 with the same key and item number replaces the earlier entry.
        /// </summary>
        public Dictionary<(string Chave, int NumItem), SpedItemInfo> MapaItensC170 { get; set; } = new();

        // Registros 0200 / 0220 (catálogo e fatores de conversão)
        // Chave = CodItem. Valor = (DescrItem, CodBarra, UnidInv)
        public Dictionary<string, (string Desc, string Ean, string UnidInv)> Cadastro0200 { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        // Chave = (CodItem, UnidConv). Valor = FatorConv
        public Dictionary<(string CodItem, string Unid), decimal> Fatores0220 { get; set; } = new();
    }

    /// <summary>
    /// One item of one note kept as text, combining the note header, emitter and recipient, note
    /// totals and that item's ICMS, IPI, PIS, COFINS, IBS/CBS and IS fields. Header and total
    /// fields repeat on every item of the same note.
    /// </summary>
    public class NfeItemPortal
    {
        public string ChaveNfe { get; set; } = "";
        public string Numero { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Emissao { get; set; } = "";
        public string SaidaEntrada { get; set; } = "";
        public string SituacaoNf { get; set; } = "";
        public string NatOp { get; set; } = "";
        public string TipoNf { get; set; } = "";
        public string Finalidade { get; set; } = "";

        public string EmitCnpj { get; set; } = "";
        public string EmitIe { get; set; } = "";
        public string EmitUf { get; set; } = "";
        public string EmitMun { get; set; } = "";
        public string DestCnpj { get; set; } = "";
        public string DestIe { get; set; } = "";
        public string DestIndIeDest { get; set; } = "";
        public string DestUf { get; set; } = "";
        public string DestMun { get; set; } = "";

        public string NotaVNf { get; set; } = "";
        public string NotaVBc { get; set; } = "";
        public string NotaVIcms { get; set; } = "";
        public string NotaVBcSt { get; set; } = "";
        public string NotaVSt { get; set; } = "";
        public string NotaVProdTot { get; set; } = "";
        public string NotaVIpiTot { get; set; } = "";
        public string NotaVPisTot { get; set; } = "";
        public string NotaVCofinsTot { get; set; } = "";

        /// <summary>
        /// The only non-text field. Every other value is parsed on demand by the computed
        /// properties below.
        /// </summary>
        public int ItemSequencial { get; set; }
        public string ItemCodigo { get; set; } = "";
        public string ItemEan { get; set; } = "";
        public string ItemDescricao { get; set; } = "";
        public string ItemNcm { get; set; } = "";
        public string ItemCest { get; set; } = "";
        public string ItemCfop { get; set; } = "";
        public string ItemUnidade { get; set; } = "";
        public string ItemQCom { get; set; } = "";
        public string ItemVProd { get; set; } = "";
        public string ItemVFrete { get; set; } = "";
        public string ItemVSeg { get; set; } = "";
        public string ItemVDesc { get; set; } = "";
        public string ItemVOutro { get; set; } = "";

        public string IcmsOrigem { get; set; } = "";
        public string IcmsCst { get; set; } = "";
        public string IcmsVBc { get; set; } = "";
        public string IcmsPIcms { get; set; } = "";
        public string IcmsVIcms { get; set; } = "";
        public string IcmsVBcSt { get; set; } = "";
        public string IcmsPMvaSt { get; set; } = "";
        public string IcmsVIcmsSt { get; set; } = "";
        public string IcmsVDeson { get; set; } = "";
        public string IcmsVStRet { get; set; } = "";
        public string IcmsVUfDest { get; set; } = "";

        public string IpiCEnq { get; set; } = "";
        public string IpiCst { get; set; } = "";
        public string IpiVBc { get; set; } = "";
        public string IpiPIpi { get; set; } = "";
        public string IpiVIpi { get; set; } = "";
        public string IpiQUnid { get; set; } = "";
        public string IpiVUnid { get; set; } = "";
        public string IpiVIpiDevol { get; set; } = "";

        public string PisCst { get; set; } = "";
        public string PisVBc { get; set; } = "";
        public string PisPPis { get; set; } = "";
        public string PisVPis { get; set; } = "";
        public string CofinsCst { get; set; } = "";
        public string CofinsVBc { get; set; } = "";
        public string CofinsPCofins { get; set; } = "";
        public string CofinsVCofins { get; set; } = "";

        public string IbsCbsCst { get; set; } = "";
        public string IbsCbsVBcCbs { get; set; } = "";
        public string IbsCbsPCbs { get; set; } = "";
        public string IbsCbsVCbs { get; set; } = "";
        public string IbsCbsVBcIbs { get; set; } = "";
        public string IbsCbsPIbs { get; set; } = "";
        public string IbsCbsVIbs { get; set; } = "";

        public string IsVBcIs { get; set; } = "";
        public string IsPIs { get; set; } = "";
        public string IsVIs { get; set; } = "";

        // Helpers numéricos
        public DateTime? DataEmissaoParsed => ParseHelpers.ParseDataFlexivel(Emissao);
        /// <summary>
        /// Each access parses again. Empty or unparsable text yields 0, so a zero here can't be
        /// told apart from a missing value.
        /// </summary>
        public decimal QComDecimal => ParseHelpers.ParseDecimalFlexivel(ItemQCom);
        public decimal VIcmsDecimal => ParseHelpers.ParseDecimalFlexivel(IcmsVIcms);
        public decimal VIcmsStDecimal => ParseHelpers.ParseDecimalFlexivel(IcmsVIcmsSt);
        public decimal VIcmsStRetDecimal => ParseHelpers.ParseDecimalFlexivel(IcmsVStRet);

        /// <summary>
        /// Two-digit CST, e.g. IcmsCst "060" gives "60". The CNPJ keeps digits only, with dots,
        /// slash and dash removed.
        /// </summary>
        public string Cst2Digitos => ParseHelpers.ExtrairCst2Digitos(IcmsCst);
        public string EmitCnpjLimpo => ParseHelpers.SomenteDigitos(EmitCnpj);
    }

    /// <summary>
    /// One output row pairing an exit item (key and item number) with an entry item (key and item
    /// number). CriterioVinculo stores the matching criterion as text.
    /// </summary>
    public class LinhaRessarcimentoIN22
    {
        public DateTime? DataSaida { get; set; }
        public string ChaveSaida { get; set; } = "";
        public string DescricaoMercadoria { get; set; } = "";
        public string Unidade { get; set; } = "";
        public decimal QtdeSaida { get; set; }
        public string NumNfeSaida { get; set; } = "";
        public int NumItemSaida { get; set; }
        public string ChaveEntrada { get; set; } = "";
        public string CnpjFornecedor { get; set; } = "";
        public string NumNfeEntrada { get; set; } = "";
        public int NumItemEntrada { get; set; }
        public decimal QtdeRecebida { get; set; }
        public string CfopSaida { get; set; } = "";
        public string CstEntrada { get; set; } = "";
        public decimal IcmsEntrada { get; set; }
        public decimal IcmsUnitario { get; set; }
        public decimal IcmsStEntrada { get; set; }
        public decimal IcmsStUnitario { get; set; }
        public decimal IcmsNormalRecuperar { get; set; }
        public decimal IcmsStRessarcir { get; set; }
        public bool BloquearIcmsProprio { get; set; }
        public string CriterioVinculo { get; set; } = "";
    }

    /// <summary>
    /// An exit item listed with a pending quantity and a free-text Motivo instead of an entry
    /// match.
    /// </summary>
    public class SaidaSemEntrada
    {
        public string ChaveSaida { get; set; } = "";
        public string NumNfeSaida { get; set; } = "";
        public int NumItemSaida { get; set; }
        public DateTime? DataSaida { get; set; }
        public string CodigoProduto { get; set; } = "";
        public string Ean { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Cfop { get; set; } = "";
        public string Cst { get; set; } = "";
        public decimal QtdePendente { get; set; }
        public string Unidade { get; set; } = "";
        public string Motivo { get; set; } = "";
    }

    /// <summary>
    /// One entry item's received quantity alongside consumed and remaining amounts. It carries the
    /// supplier code from the XML, a mapped internal code and the SPED item code.
    /// </summary>
    public class ControleEstoqueEntrada
    {
        public string ChaveEntrada { get; set; } = "";
        public string CnpjFornecedor { get; set; } = "";
        public string NumNfe { get; set; } = "";
        public DateTime? DataEmissao { get; set; }
        public int NumItem { get; set; }
        public string CodFornecedorXml { get; set; } = "";
        public string CodInternoDePara { get; set; } = "";
        public string CodItemSped { get; set; } = "";
        public string Ean { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Cst { get; set; } = "";
        public decimal QtdeRecebida { get; set; }
        public decimal ConsumidoAnterior { get; set; }
        public decimal ConsumidoAtual { get; set; }
        public decimal SaldoRestante { get; set; }
        public string Unidade { get; set; } = "";
        public decimal IcmsEntrada { get; set; }
        public decimal IcmsStEntrada { get; set; }
    }

    /// <summary>
    /// Every collection starts empty, so results can be enumerated without null checks.
    /// ErrosConsulta uses the default case-sensitive key comparer.
    /// </summary>
    public class ResultadoRessarcimentoIN22
    {
        public List<LinhaRessarcimentoIN22> LinhasAnexo { get; set; } = new();
        public List<SaidaSemEntrada> SaidasSemEntrada { get; set; } = new();
        public List<ControleEstoqueEntrada> ControleEstoque { get; set; } = new();
        public List<NfeItemPortal> ItensPortalConsultados { get; set; } = new();
        public Dictionary<string, string> ErrosConsulta { get; set; } = new();
    }

    /// <summary>
    /// Culture-aware parsing shared by the models and the SPED extractor. Each method returns a
    /// neutral value on bad input instead of throwing.
    /// </summary>
    internal static class ParseHelpers
    {
        /// <summary>
        /// pt-BR reads a comma as the decimal separator and a dot as the thousands separator, and
        /// Inv reads them the other way round.
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string SomenteDigitos(string? s)
        {
            // Null or whitespace gives an empty string. Otherwise only the characters 0 to 9
            // survive.
            if (string.IsNullOrWhiteSpace(s)) return "";
            return Regex.Replace(s, "[^0-9]", "");
        }

        /// <summary>
        /// Reduces a CST to at most two digits. It takes a leading 2–3 digit number if present,
        /// otherwise all digits in the text. Three digits drop the first one ("060" gives "60"),
        /// and four or more keep the first two ("1234" gives "12"). A single digit comes back
        /// unchanged ("5" gives "5"). "0 60" fails the leading pattern, so its digits "060" give
        /// "60".
        /// </summary>
        public static string ExtrairCst2Digitos(string? cstRaw)
        {
            if (string.IsNullOrWhiteSpace(cstRaw)) return "";
            var s = cstRaw.Trim();
            // \b requires the digits to end at a non-word character or at the end of the text.
            // "123abc" therefore fails here and falls back to its digits, "123" gives "23".
            var m = Regex.Match(s, @"^(\d{2,3})\b");
            string d = m.Success ? m.Groups[1].Value : SomenteDigitos(s);
            if (d.Length == 3) return d.Substring(1, 2);
            if (d.Length >= 2) return d.Substring(0, 2);
            return d;
        }

        public static decimal ParseDecimalFlexivel(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // Strips the currency sign, percent sign and non-breaking spaces first, so "R$
            // 1.234,56" and "12,5%" both parse.
            s = s.Trim().Replace("R$", "").Replace("%", "").Replace("\u00A0", "").Trim();
            if (string.IsNullOrEmpty(s)) return 0m;

            // With both separators present, whichever comes last is taken as the decimal one.
            // "1.234,56" goes to pt-BR and gives 1234.56, while "1,234.56" goes to invariant and
            // also gives 1234.56.
            if (s.Contains(',') && s.Contains('.'))
            {
                int lastComma = s.LastIndexOf(',');
                int lastDot = s.LastIndexOf('.');
                if (lastComma > lastDot)
                {
                    if (decimal.TryParse(s, NumberStyles.Any, PtBr, out var dMoney))
                        return dMoney;
                }
                else if (decimal.TryParse(s, NumberStyles.Any, Inv, out var dDot))
                    return dDot;
            }
            else if (s.Contains(','))
            {
                // A comma alone is read as the pt-BR decimal separator: "12,5" gives 12.5, and
                // "1,234" gives 1.234, not 1234.
                if (decimal.TryParse(s, NumberStyles.Any, PtBr, out var d)) return d;
            }
            else
            {
                // Without a comma the invariant culture treats a dot as decimal: "1.234" gives
                // 1.234, not 1234.
                if (decimal.TryParse(s, NumberStyles.Any, Inv, out var d2)) return d2;
            }
            // Any failed parse, such as text with letters, ends here as 0.
            return 0m;
        }

        public static DateTime? ParseDataFlexivel(string? s)
        {
            // Tries fixed layouts in order and returns null when none of them and the fallback
            // succeed.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var x = s.Trim();

            // Eight bare digits are read as day, month, year with no separators, the SPED date
            // form.
            if (x.Length == 8 && x.All(char.IsDigit) && DateTime.TryParseExact(x, "ddMMyyyy", Inv, DateTimeStyles.None, out var d1))
                return d1;

            // ISO date, possibly followed by a time or offset. Only the first ten characters are
            // parsed, so any time part is dropped. The length check guards the index reads.
            if (x.Length >= 10 && x[4] == '-' && x[7] == '-' && DateTime.TryParseExact(x[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d2))
                return d2;

            // Finds a day/month/year date anywhere in the text, even inside a longer phrase.
            var m = Regex.Match(x, @"(\d{2}/\d{2}/\d{4})");
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var d3))
                return d3;

            // Last resort uses pt-BR rules, with day before month, and strips any time part.
            if (DateTime.TryParse(x, PtBr, DateTimeStyles.None, out var d4)) return d4.Date;
            return null;
        }
    }
}
