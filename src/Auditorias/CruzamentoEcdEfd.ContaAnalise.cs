/*
 * Declares an empty part of a static partial class and a mutable holder pairing three numeric
 * amounts with two text fields.
 */
namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEcdEfd
    {
    }

    internal class ContaAnalise
    {
        public double DebitoEcdFiltrado { get; set; }
        public double BasePisEfd { get; set; }
        public double BaseCofinsEfd { get; set; }
        /// <summary>
        /// Both strings start empty rather than null, so reading them before they are set gives
        /// text, not null.
        /// </summary>
        public string CodCta { get; set; } = "";
        public string Descricao { get; set; } = "";
    }
}
