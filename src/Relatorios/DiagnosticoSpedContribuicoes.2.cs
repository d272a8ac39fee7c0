using ExcelDna.Integration;
using LorleNia.Services;

namespace LorleNia.Relatorios
{
    public static partial class DiagnosticoSpedContribuicoes
    {
        private static string ObterLetraColuna(int colNumber)
        {
            string columnName = "";
            while (colNumber > 0)
            {
                int modulo = (colNumber - 1) % 26;
                char letra = (char)('A' + modulo);
                columnName = letra + columnName;
                colNumber = (colNumber - 1) / 26;
            }
            return columnName;
        }
    }
}
