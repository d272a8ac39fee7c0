/*
 * Two data holders with identical fields. Each has identifiers and a parent link as text, ICMS
 * CST, CFOP and rate as text, and operation, base, tax, ST, base-reduction and IPI amounts as
 * decimals. String fields start empty rather than null, and decimal fields start at zero.
 */
namespace LorleNia.ReprocessamentoSPED_Fiscal
{
    public class ModeloC170
    {
        public string IdSped { get; set; } = string.Empty;
        public string IdPai { get; set; } = string.Empty;
        public string CstIcms { get; set; } = string.Empty;
        public string Cfop { get; set; } = string.Empty;
        public string AliqIcms { get; set; } = string.Empty;
        public decimal VlOpr { get; set; }
        public decimal VlBcIcms { get; set; }
        public decimal VlIcms { get; set; }
        public decimal VlBcIcmsSt { get; set; }
        public decimal VlIcmsSt { get; set; }
        public decimal VlRedBc { get; set; }
        public decimal VlIpi { get; set; }
    }

    /// <summary>
    /// Field names and types match ModeloC170 one for one, so values can be copied between the two
    /// by name.
    /// </summary>
    public class ModeloC190
    {
        public string IdSped { get; set; } = string.Empty;
        public string IdPai { get; set; } = string.Empty;
        public string CstIcms { get; set; } = string.Empty;
        public string Cfop { get; set; } = string.Empty;
        public string AliqIcms { get; set; } = string.Empty;
        public decimal VlOpr { get; set; }
        public decimal VlBcIcms { get; set; }
        public decimal VlIcms { get; set; }
        public decimal VlBcIcmsSt { get; set; }
        public decimal VlIcmsSt { get; set; }
        public decimal VlRedBc { get; set; }
        public decimal VlIpi { get; set; }
    }
}
