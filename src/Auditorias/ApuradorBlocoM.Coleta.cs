/*
 * Reads worksheet grids returned by ObterDadosAba and groups rows by the trimmed value in column
 * A, with keys compared case-insensitively. ColetarValoresAba sums one chosen column per key.
 * ColetarAjustes keeps each positive adjustment row as its own AjusteBlocoM. Both return an empty
 * dictionary when no data comes back.
 */
namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        /// <summary>
        /// Coleta valores de uma aba agrupados por ID SPED (coluna A).
        /// </summary>
        private static Dictionary<string, double> ColetarValoresAba(
            dynamic wbAtivo, string sheetName, int colIndex)
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, sheetName);
                if (dados == null) return result;

                int linhas = dados.GetLength(0);
                int colunas = dados.GetLength(1);

                // Starting at 2 skips the header row, and running to linhas inclusive fits a
                // 1-based grid.
                for (int i = 2; i <= linhas; i++)
                {
                    string idSped = colunas >= 1 ? dados[i, 1]?.ToString()?.Trim() ?? "" : "";
                    // When colIndex is beyond the last column, the row still adds its key with 0.
                    // For example, "M200" with 10 and "m200" with 5 end up as one entry, keyed by
                    // the first casing seen, holding 15.
                    double valor = colunas >= colIndex
                        ? ParseDoubleSafe(dados[i, colIndex]?.ToString())
                        : 0;
                    if (!string.IsNullOrEmpty(idSped))
                    {
                        if (!result.ContainsKey(idSped))
                            result[idSped] = 0;
                        result[idSped] += valor;
                    }
                }
            }
            catch { }
            // The empty catch means any failure returns the sums built before it rather than
            // throwing.
            return result;
        }

        /// <summary>
        /// Coleta ajustes com valor positivo indexados por ID SPED (coluna A).
        /// </summary>
        private static Dictionary<string, List<AjusteBlocoM>> ColetarAjustes(
            dynamic wbAtivo, string sheetName)
        {
            var result = new Dictionary<string, List<AjusteBlocoM>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, sheetName);
                if (dados == null) return result;

                int linhas = dados.GetLength(0);
                int colunas = dados.GetLength(1);
                for (int i = 2; i <= linhas; i++)
                {
                    string idSped = colunas >= 1 ? dados[i, 1]?.ToString()?.Trim() ?? "" : "";
                    // A null cell or a sheet narrower than five columns defaults the indicator to
                    // "1". An empty-text cell stays "".
                    string indAjuste = colunas >= 5 ? dados[i, 5]?.ToString()?.Trim() ?? "1" : "1";
                    double valAjuste = colunas >= 6 ? ParseDoubleSafe(dados[i, 6]?.ToString()) : 0;

                    // Rows whose column F value is zero or negative are dropped.
                    if (!string.IsNullOrEmpty(idSped) && valAjuste > 0)
                    {
                        if (!result.ContainsKey(idSped))
                            result[idSped] = new List<AjusteBlocoM>();
                        result[idSped].Add(new AjusteBlocoM
                        {
                            IdSped = idSped,
                            IndicadorAjuste = indAjuste,
                            Valor = valAjuste
                        });
                    }
                }
            }
            catch { }
            // As above, an exception leaves only the adjustments gathered before it.
            return result;
        }
    }
}
