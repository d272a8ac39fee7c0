/*
 * Holds one bookkeeping file's ICMS and IPI balances as decimals, along with file and company
 * identification. It has no behaviour: numeric properties start at zero and text properties start
 * empty.
 */
namespace LorleNia.Relatorios
{
    public class SpedData
    {
        public decimal SaldoIcmsAnterior { get; set; }
        public decimal DebitoIcms { get; set; }
        public decimal CreditoIcms { get; set; }
        public decimal IcmsARecolher { get; set; }
        public decimal IcmsCredor { get; set; }
        public decimal IcmsStARecolher { get; set; }
        public decimal IpiCredorAnterior { get; set; }
        public decimal DebitoIpi { get; set; }
        public decimal CreditoIpi { get; set; }
        public decimal OutrosDebitosIpi { get; set; }
        public decimal OutrosCreditosIpi { get; set; }
        public decimal IpiARecolher { get; set; }
        public decimal IpiCredor { get; set; }

        public string Arquivo { get; set; } = string.Empty;
        /// <summary>
        /// Typed object but initialised to an empty string, so readers must check the runtime type
        /// before treating either date as a date.
        /// </summary>
        public object DataInicio { get; set; } = string.Empty;
        public object DataFim { get; set; } = string.Empty;
        public string CNPJ { get; set; } = string.Empty;
        public string NomeEmpresa { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
    }
}
