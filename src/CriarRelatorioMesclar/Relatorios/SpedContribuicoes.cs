/*
 * Declares the colour constants and nested data types of the partial report class
 * rSpedContribuicoes, which model a PIS/COFINS contributions file. SpedContribuicoesData is the
 * root object. It holds header text, the file's raw lines, and one list or object per record type.
 * Each nested type is shared by a PIS and a COFINS record pair, so one shape serves both taxes and
 * the root keeps them apart in separate properties.
 */
namespace LorleNia.Relatorios;

public partial class rSpedContribuicoes
{
    // Cores do relatório (paleta EstiloRelatorioDorririo)
    private static readonly int corVerdeEscuro = Utils.EstiloRelatorioDorririo.CorVerdeEscuro;
    private static readonly int corVerdeAgil = Utils.EstiloRelatorioDorririo.CorVerdeAgil;
    private static readonly int corFundoSuave = Utils.EstiloRelatorioDorririo.CorFundoSuave;
    /// <summary>
    /// Named corZebra but bound to the palette's CorCardBg, so changing the card background colour
    /// also changes this one.
    /// </summary>
    private static readonly int corZebra = Utils.EstiloRelatorioDorririo.CorCardBg;
    private static readonly int corBorda = Utils.EstiloRelatorioDorririo.CorBorda;
    private static readonly int corTotalBg = Utils.EstiloRelatorioDorririo.CorTotalBg;
    private static readonly int corBranco = Utils.EstiloRelatorioDorririo.CorBranco;

    /// <summary>
    /// Numeric fields default to zero and text fields to an empty string, so a partly filled
    /// instance never returns null for these.
    /// </summary>
    private class SpedContribuicoesData
    {
        public string Arquivo { get; set; } = "";
        public string Tipo { get; set; } = "";
        /// <summary>
        /// Period dates are kept as strings, with no parsing or format check here.
        /// </summary>
        public string DataInicio { get; set; } = "";
        public string DataFim { get; set; } = "";
        public string NomeEmpresa { get; set; } = "";
        public string CNPJ { get; set; } = "";
        public string RegimeTributario { get; set; } = "";
        public double SaldoCredorAntPis { get; set; }
        public double SaldoCredorAntCofins { get; set; }
        public double ValorCredPisM100 { get; set; }
        public double ValorCredCofinsM500 { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so iterating it before any assignment gives
        /// zero lines.
        /// </summary>
        public string[] Linhas { get; set; } = new string[0];
        /// <summary>
        /// Both tax summaries start as fresh instances and are only null if a caller assigns null.
        /// </summary>
        public M200_M600 ApuracaoPis { get; set; } = new M200_M600();
        public M200_M600 ApuracaoCofins { get; set; } = new M200_M600();
        /// <summary>
        /// The record lists are get-only and created with the object. Callers add items to them
        /// instead of replacing them.
        /// </summary>
        public List<M105_M505> CreditosPisM105 { get; } = new List<M105_M505>();
        public List<M105_M505> CreditosCofinsM505 { get; } = new List<M105_M505>();
        public List<M110_M510> AjustesCreditoPisM110 { get; } = new List<M110_M510>();
        public List<M110_M510> AjustesCreditoCofinsM510 { get; } = new List<M110_M510>();
        public List<M210_M610> AnaliticoPis { get; } = new List<M210_M610>();
        public List<M210_M610> AnaliticoCofins { get; } = new List<M210_M610>();
    }

    private class M105_M505
    {
        public string NatBcCred { get; set; } = "";
        public string Cst { get; set; } = "";
        public double VlBcTot { get; set; }
        public double VlBcCump { get; set; }
        public double VlBcNaoCum { get; set; }
        public double VlBc { get; set; }
        public string DescCred { get; set; } = "";
        public double Aliquota { get; set; }
        public double Imposto { get; set; }
    }

    /// <summary>
    /// Public, unlike the other nested types, so code outside this class can name it.
    /// </summary>
    public class M200_M600
    {
        public double TotalNaoCumulativo { get; set; }
        public double CreditoDescontado { get; set; }
        public double CreditoDescAnt { get; set; }
        public double RetidoFonteNC { get; set; }
        public double OutrasDeducoesNC { get; set; }
        public double NaoCumulativoRecolher { get; set; }
        public double TotalCumulativo { get; set; }
        public double RetidoFonteCum { get; set; }
        public double OutrasDeducoesCum { get; set; }
        public double CumulativoRecolher { get; set; }
        public double TotalRecolher { get; set; }
    }

    private class M210_M610
    {
        public string CodContribuicao { get; set; } = "";
        public double ReceitaBruta { get; set; }
        public double BaseCalculo { get; set; }
        public double Aliquota { get; set; }
        public double ValorApurado { get; set; }
        public double AjusteAcrescimo { get; set; }
        public double AjusteReducao { get; set; }
        public double ContribuicaoPeriodo { get; set; }
    }
}
