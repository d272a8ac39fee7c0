/*
 * Two plain data holders: one for a dated entry with an amount and text, and one for a pair of PIS
 * and Cofins base amounts, both carrying MesAno and CodCta strings.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using System;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    internal class LancamentoECD
    {
        public DateTime Data { get; set; }
        /// <summary>
        /// String properties start as empty strings, so a freshly created instance never holds null
        /// in them.
        /// </summary>
        public string CodCta { get; set; } = "";
        public string Descricao { get; set; } = "";
        public double Valor { get; set; }
        public string MesAno { get; set; } = "";
        public string Historico { get; set; } = "";
    }

    internal class ValoresEFD
    {
        public string MesAno { get; set; } = "";
        public string CodCta { get; set; } = "";
        public double BasePis { get; set; }
        public double BaseCofins { get; set; }
    }
}
