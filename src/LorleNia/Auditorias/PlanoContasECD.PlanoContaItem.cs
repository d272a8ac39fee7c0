/*
 * Declares a mutable text-only item type next to an empty section of the static partial class
 * PlanoContasECD.
 */
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Auditorias
{
    public static partial class PlanoContasECD
    {
    }

    /// <summary>
    /// Each property is a string that starts empty instead of null, and even Nivel and
    /// DataInclusaoAlteracao are held as unparsed text.
    /// </summary>
    internal class PlanoContaItem
    {
        public string Codigo { get; set; } = "";
        public string ContaSuperior { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string CodigoNatureza { get; set; } = "";
        public string DescricaoNatureza { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string ContaReferencial { get; set; } = "";
        public string DataInclusaoAlteracao { get; set; } = "";
    }
}
