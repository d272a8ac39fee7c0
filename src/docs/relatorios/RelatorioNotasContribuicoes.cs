using System;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        // MÉTODO AUXILIAR ---------------------------------
        private static string ObterLetraColuna(int colIndex)
        {
            string letra = "";
            while (colIndex > 0)
            {
                int resto = (colIndex - 1) % 26;
                letra = Convert.ToChar(65 + resto) + letra;
                colIndex = (colIndex - resto) / 26;
            }
            return letra;
        }
    }
}
