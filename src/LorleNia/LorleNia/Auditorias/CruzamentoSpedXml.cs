/*
 * Enumerates all fixed-size combinations of an index array and flags SPED items whose code or
 * description marks them as generic.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;


namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        // Combinações para casamento N-pra-N
        private static IEnumerable<int[]> Combinacoes(int[] indices, int r)
        {
            int n = indices.Length;
            int[] combo = new int[r];
            for (int i = 0; i < r; i++) combo[i] = i;

            while (true)
            {
                // A new array is built on each yield, so a caller can keep it while enumeration
                // continues; with r = 0 one empty array is yielded.
                yield return combo.Select(i => indices[i]).ToArray();
                int idx = r - 1;
                while (idx >= 0 && combo[idx] == idx + n - r) idx--;
                if (idx < 0) break;
                combo[idx]++;
                for (int j = idx + 1; j < r; j++) combo[j] = combo[j - 1] + 1;
            }
        }

        private static bool IsProdutoGenerico(string codSped, string descSped)
        {
            if (string.IsNullOrEmpty(codSped)) return false;
            codSped = codSped.Trim().ToUpper();
            
            // Codes made only of '9' or only of '0' count as generic from four characters up:
            // "9999" matches, "999" does not.
            if (codSped.All(c => c == '9') && codSped.Length >= 4) return true;
            if (codSped.All(c => c == '0') && codSped.Length >= 4) return true;
            if (codSped == "SEM CODIGO" || codSped == "DIVERSOS") return true;
            
            if (!string.IsNullOrEmpty(descSped))
            {
                // The description is matched by substring after upper-casing, so case does not
                // matter.
                string d = descSped.ToUpper();
                if (d.Contains("USO E CONSUMO") || d.Contains("MATERIAL DE CONSUMO") || d.Contains("DIVERSOS")) return true;
            }
            return false;
        }
    }
}
