using System.Drawing;

namespace LorleNia.Utils
{
    internal static partial class EstiloRelatorioDorririo
    {
        // 🎨 PALETA (Convertida para cor nativa do VBA)
        public static readonly int CorVerdeEscuro = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(11, 37, 31));        // #0B251F (Cabeçalho)
        public static readonly int CorVerdeAgil = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(0, 229, 153));         // #00E599 (Destaques/Valores)
        public static readonly int CorFundoSuave = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(230, 251, 243));      // #E6FBF3 (Cabeçalho de Colunas)
        public static readonly int CorCardBg = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(248, 250, 252));         // #F8FAFC (Linhas Zebradas)
        public static readonly int CorBorda = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(203, 213, 225));          // #CBD5E1 (Linhas divisórias)
        public static readonly int CorCinzaTexto = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(100, 116, 139));      // #64748B (Texto secundário)
        public static readonly int CorTotalBg = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(241, 245, 249));         // #F1F5F9 (Rodapé)
        public static readonly int CorBranco = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(255, 255, 255));          // #FFFFFF (Texto sobre o verde)

        /// <summary>
        /// Excel number-format codes. 1234.5 shows as 1,234.50 here and as 1,235 with
        /// FormatoInteiro, with separators following the workbook locale.
        /// </summary>
        public const string FormatoMoeda = "#,##0.00";
        public const string FormatoInteiro = "#,##0";
    }
}
