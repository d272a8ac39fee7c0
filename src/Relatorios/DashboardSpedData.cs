/*
 * Carries the totals and keyed breakdowns of one SPED Fiscal to the ICMS dashboard as plain
 * settable properties. Strings start empty and every dictionary starts as a new empty map, so a
 * fresh instance holds no nulls.
 */
namespace LorleNia.Relatorios
{
    /// <summary>Totais de um SPED Fiscal (por ID_SPED) que o Dashboard ICMS exibe.</summary>
    public class DashboardSpedData
    {
        public string NomeEmpresa { get; set; } = "";
        public string Cnpj { get; set; } = "";
        public string PeriodoInicial { get; set; } = "";
        public string PeriodoFinal { get; set; } = "";
        public int VolumeNotas { get; set; }
        public double FaturamentoTotal { get; set; }
        public double ComprasTotal { get; set; }
        /// <summary>
        /// Nothing here computes or checks values: SaldoLiquido is not derived from
        /// ImpostoARecolher or SaldoCredor, so whoever fills the object must keep them consistent.
        /// </summary>
        public double ImpostoARecolher { get; set; }
        public double SaldoCredor { get; set; }
        public double SaldoLiquido { get; set; }
        public Dictionary<string, double> ComprasPorFornecedor { get; set; } = new();
        public Dictionary<string, double> VendasPorCliente { get; set; } = new();
        public Dictionary<string, double> ComprasPorProduto { get; set; } = new();
        public Dictionary<string, double> ComprasPorUf { get; set; } = new();
        public Dictionary<string, double> VendasPorUf { get; set; } = new();
        public Dictionary<string, double> OperacoesCst { get; set; } = new();
        public Dictionary<string, double> OperacoesCfopSaida { get; set; } = new();
        public Dictionary<string, double> OperacoesCfopEntrada { get; set; } = new();
    }
}
