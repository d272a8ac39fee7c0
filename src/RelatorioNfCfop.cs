/*
 * Declares the data shapes for the NF-by-CFOP report: a per-CFOP rule with two flags, a row whose
 * fields are all text, and the path of the rules workbook.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNfCfop
    {
        #region 5. Relatório de NF por CFOP
#region ClasseNF

        /// <summary>
        /// Both flags are plain bools, so they read false until set.
        /// </summary>
        public class RegraCfop
        {
            public bool PermiteCredito { get; set; }
            public bool ExigeDifal { get; set; }
        }

        public class ItemAnalitico
        {
            /// <summary>
            /// Every field starts as an empty string, so a row left partly filled never holds null.
            /// </summary>
            public string IdSped { get; set; } = "";
            public string TipoOperacao { get; set; } = "";
            public string Data { get; set; } = "";
            public string Chave { get; set; } = "";
            public string NF { get; set; } = "";
            public string CFOP { get; set; } = "";
            public string CST { get; set; } = "";
            public string ValorContabil { get; set; } = "";
            public string BaseICMS { get; set; } = "";
            public string AliquotaICMS { get; set; } = "";
            public string ValorICMS { get; set; } = "";
            public string ValorICMSST { get; set; } = "";
            public string ValorIPI { get; set; } = "";
            public string OBS { get; set; } = "";
        }

#endregion
        #endregion

        /// <summary>
        /// Static and set once, under the user's roaming application data folder, ending in
        /// LorleNia\Config\Regras_CFOP.xlsx.
        /// </summary>
        static string configPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorleNia", "Config", "Regras_CFOP.xlsx");

    }
}
