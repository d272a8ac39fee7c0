/*
 * Finds the largest numeric record id across a fixed list of sheets, and sets a new parent id in
 * column 3 of every row of one sheet whose first cell matches a given id. Both read sheet data
 * through ObterDadosAba and start at row 2.
 */
using System.Text.Json;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        private static int ObterMaxIdRegistro(object wbAtivo)
        {
            // Floor value: it is returned when no sheet holds a larger parseable id.
            int maxId = 500000;
            string[] abas = { "Reg_0000", "Reg_C100", "Reg_C170", "Reg_M100", "Reg_M200", "Reg_M500", "Reg_M600" };
            foreach (var aba in abas)
            {
                try
                {
                    // A sheet that throws here or later is skipped by the empty catch.
                    object[,] dados = ObterDadosAba((dynamic)wbAtivo, aba);
                    if (dados != null)
                    {
                        for (int i = 2; i <= dados.GetLength(0); i++)
                        {
                            // Column 2 holds the id; empty or non-numeric cells fail TryParse and
                            // are ignored.
                            string s = dados.GetLength(1) >= 2 && dados[i, 2] != null ? dados[i, 2].ToString() : "";
                            if (int.TryParse(s, out int val) && val > maxId) maxId = val;
                        }
                    }
                }
                catch { }
            }
            return maxId;
        }

        private static void AtualizarIdPaiAjustes(dynamic wbAtivo, string sheetName, string idSped, string novoIdPai)
        {
            object[,] dados = ObterDadosAba(wbAtivo, sheetName);
            if (dados == null) return;
            dynamic ws = wbAtivo.Sheets[sheetName];
            // Every matching row is updated, not only the first; a null first cell compares as
            // empty.
            for (int i = 2; i <= dados.GetLength(0); i++)
                if ((dados[i, 1]?.ToString()?.Trim() ?? "") == idSped) ws.Cells[i, 3].Value = novoIdPai;
        }
    }
}
