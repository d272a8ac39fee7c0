/*
 * Reads table cells by column name and parses text to double; the table and its column map share
 * one struct, and the row index is held in another.
 */
using System.Collections.Generic;
using System.Globalization;

namespace LorleNia.Auditorias
{
    public static partial class AuditoriaTributacaoXml
    {
        static double ParseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            // Tries the invariant culture first, then the current culture, so "1,5" fails here but
            // gives 1.5 under a comma-decimal culture.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;

            if (double.TryParse(value, out d))
                return d;

            return 0;
        }

        static string ObterValor(string name, ref ContextoDados dados, ref ContextoLinha linha)
        {
            if (!dados.colMap.ContainsKey(name) || dados.colMap[name] > dados.dadosXml.GetLength(1))
                return "";

            // A null cell yields an empty string.
            return (dados.dadosXml[linha.r, dados.colMap[name]]?.ToString()) ?? "";
        }

        struct ContextoDados
        {
            public Dictionary<string, int> colMap;
            public object[,] dadosXml;
        }

        struct ContextoLinha
        {
            public int r;
        }
    }
}
