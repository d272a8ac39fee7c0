/*
 * Holds one diagnostic record as plain settable properties, with no logic of its own: identifying
 * text, text fields for the bookkeeping setup, counts and totals grouped by register code, and two
 * free-text conclusion fields. Every string property starts as an empty string rather than null,
 * and every number starts at zero, so a new instance can be read before it is filled.
 */
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public class DiagnosticoItem
    {
        public string Arquivo { get; set; } = "";
        public string Periodo { get; set; } = "";
        public string CNPJ { get; set; } = "";
        public string RazaoSocial { get; set; } = "";
        
        public string TipoEscrituracao { get; set; } = "";
        public string RegimeIncidencia { get; set; } = "";
        public string CriterioPresumido { get; set; } = "";
        public string EscrituracaoMercadorias { get; set; } = "";
        public string EstruturaGeral { get; set; } = "";

        /// <summary>
        /// C100 keeps both a count and a summed value for entries and for exits separately.
        /// </summary>
        public int QtdC100Entradas { get; set; }
        public double ValorC100Entradas { get; set; }
        public int QtdC100Saidas { get; set; }
        public double ValorC100Saidas { get; set; }
        
        public int QtdC180Consolidadas { get; set; }
        public int QtdC170ItensTotal { get; set; }
        public int QtdC170ItensCredito { get; set; }
        
        public int QtdA100Entradas { get; set; }
        public int QtdA100Saidas { get; set; }
        public int QtdD100Entradas { get; set; }
        public int QtdD100Saidas { get; set; }
        public int QtdF100 { get; set; }
        
        public int QtdF120_F130_Ativo { get; set; }
        public int QtdF500_F550_Presumido { get; set; }
        
        public int QtdF600_Retencoes { get; set; }
        public double ValorF600_Retido { get; set; }
        
        /// <summary>
        /// Credit, debit and payable totals are stored separately for PIS and COFINS, and none is
        /// derived from the others here.
        /// </summary>
        public double TotalCreditoPIS_M100 { get; set; }
        public double TotalCreditoCOFINS_M500 { get; set; }
        public double TotalDebitoPIS_M200 { get; set; }
        public double TotalDebitoCOFINS_M600 { get; set; }
        public double TotalRecolherPIS_M200 { get; set; }
        public double TotalRecolherCOFINS_M600 { get; set; }
        
        /// <summary>
        /// Free-text conclusions, empty until something assigns them.
        /// </summary>
        public string ParecerViabilidade { get; set; } = "";
        public string DetalheRecomendacao { get; set; } = "";
    }
}
