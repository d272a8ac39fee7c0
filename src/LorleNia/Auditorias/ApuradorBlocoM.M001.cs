/*
 * Maps each SPED identifier to a Reg_M001 record identifier by reading existing pairs from the
 * Reg_M001 sheet and creating records for identifiers not yet present. New identifiers come from
 * the maxIdRegistro counter passed by ref, so the caller sees it advanced. When nothing is new,
 * the existing sheet's fifth column is reset to "0" instead.
 */
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        private static Dictionary<string, string> ObterM001Dict(dynamic wbAtivo, HashSet<string> idsSped, ref int maxIdRegistro)
        {
            var dictM001 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            dynamic wsM001 = null;
            // Looking up a missing sheet throws, so the catch leaves wsM001 null to mark the sheet
            // as absent.
            try { wsM001 = wbAtivo.Sheets["Reg_M001"]; } catch { }

            if (wsM001 != null)
            {
                object[,] dadosM001 = (object[,])ObterDadosAba(wbAtivo, "Reg_M001");
                if (dadosM001 != null)
                {
                    int linhas = dadosM001.GetLength(0);
                    // Row 1 holds headers. Later rows with the same ID_SPED, compared
                    // case-insensitively, overwrite earlier ones.
                    for (int i = 2; i <= linhas; i++)
                    {
                        string idSped = dadosM001[i, 1]?.ToString()?.Trim() ?? "";
                        string idPai = dadosM001.GetLength(1) >= 2 ? (dadosM001[i, 2]?.ToString()?.Trim() ?? "") : "";
                        if (!string.IsNullOrEmpty(idSped) && !string.IsNullOrEmpty(idPai)) dictM001[idSped] = idPai;
                    }
                }
            }

            var novosRegistros = new List<object[]>();
            foreach (string idSped in idsSped)
            {
                if (!dictM001.ContainsKey(idSped))
                {
                    // Each new record advances the counter by 10, so from 40 two missing
                    // identifiers get 50 and 60.
                    maxIdRegistro += 10;
                    string novoId = maxIdRegistro.ToString();
                    dictM001[idSped] = novoId;
                    novosRegistros.Add(new object[] { idSped, novoId, "0", "M001", "0" });
                }
            }

            if (novosRegistros.Count > 0)
            {
                if (wsM001 == null) { wsM001 = wbAtivo.Sheets.Add(After: wbAtivo.Sheets[wbAtivo.Sheets.Count]); wsM001.Name = "Reg_M001"; }
                string[] headers = { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "IND_MOV" };
                GravarAba(wbAtivo, "Reg_M001", headers, novosRegistros);
            }
            else
            {
                if (wsM001 != null)
                {
                    // Column 5 is IND_MOV, row 1 is the header, and any error is swallowed.
                    try { int count = wsM001.UsedRange.Rows.Count; for (int linha = 2; linha <= count; linha++) wsM001.Cells[linha, 5].Value = "0"; } catch { }
                }
            }
            return dictM001;
        }
    }
}
