using System;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class ApuracaoIpi
    {
        private class InfoSped
        {
            public string IdSped { get; set; } = "";
            public string IdReg0000 { get; set; } = "";
            public string DtIni { get; set; } = "";
            public string DtFin { get; set; } = "";
            public string IdPaiE500 { get; set; } = "";
        }

        private class C190Resumo
        {
            public string Cfop { get; set; } = "";
            public double VlOpr { get; set; }
            public double VlBcIpi { get; set; }
            public double VlIpi { get; set; }
        }

        // Troca ponto por vírgula antes de converter o valor para double
        private static double ConverterParaDouble(object val)
        {
            if (val == null) return 0;
            if (double.TryParse(val.ToString().Replace(".", ","), out double res)) return res;
            return 0;
        }

        // Formatação padrão para o padrão brasileiro do Excel (vírgula)
        private static string FormatNum(double val)
        {
            return val.ToString("F2").Replace(".", ",");
        }
    }
}
