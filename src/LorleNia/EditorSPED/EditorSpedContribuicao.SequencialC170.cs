/*
 * Checks that the C170 item rows under each parent C100 are numbered 1, 2, 3… in their NUM_ITEM
 * field, and lists the notes that are not. When any note is out of sequence, it asks the user
 * whether to renumber. On Yes it rewrites the numbers in memory, passes the corrected groups to
 * AtualizarAbaExcelC170 and lets the export continue. On No it returns false to stop the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.EditorSPED;

public partial class EditorSpedContribuicao
{
    /// <summary>
    /// Returns true when the export may go on: either nothing is out of sequence, or the user chose
    /// to renumber. Returns false only when the user declines.
    /// </summary>
    private static bool ValidarEAjustarSequencialC170(List<SpedRow> todosRegistros, dynamic workbook)
    {
        // C170 rows without IdPai cannot be tied to a note, so they are neither checked nor
        // renumbered. With no linked rows there is nothing to do.
        var c170s = todosRegistros.Where(x => x.Reg == "C170" && !string.IsNullOrEmpty(x.IdPai)).ToList();
        if (c170s.Count == 0) return true;

        // Duplicate C100 IDs keep their first row; this map only feeds the message text.
        var c100Map = todosRegistros.Where(x => x.Reg == "C100" && !string.IsNullOrEmpty(x.IdRegistro))
                                    .GroupBy(x => x.IdRegistro)
                                    .ToDictionary(g => g.Key, g => g.First());

        // Items are ordered by IdRegistro parsed as an integer, and unparseable IDs count as 0.
        // OrderBy is stable, so ties keep their list order, and that order defines the expected
        // NUM_ITEM.
        var c170Grouped = c170s.GroupBy(x => x.IdPai)
                               .ToDictionary(g => g.Key, g => g.OrderBy(x => { return int.TryParse(x.IdRegistro, out var v) ? v : 0; }).ToList());

        var notasForaDeSequencia = new List<string>();
        foreach (var kvp in c170Grouped)
        {
            string c100Key = kvp.Key;
            var filhos = kvp.Value;

            bool fora = false;
            for (int i = 0; i < filhos.Count; i++)
            {
                int expectedNum = i + 1;
                int actualNum;
                // Campos[1] is read as NUM_ITEM. For example, items numbered 1, 3 fail at the
                // second position, where 2 is expected. A blank or non-numeric value also fails.
                if (!int.TryParse(filhos[i].Campos.Length > 1 ? filhos[i].Campos[1]?.Trim() : "", out actualNum) || actualNum != expectedNum)
                {
                    fora = true;
                    break;
                }
            }

            if (fora)
            {
                // Formatar descrição da nota para o log/alerta amigável
                string desc = "C100 (ID_REGISTRO: " + c100Key + ")";
                // Falls back to the ID-based text unless the C100 has at least 9 fields, so
                // Campos[7] and Campos[8] exist.
                if (c100Map.TryGetValue(c100Key, out var c100Row) && c100Row.Campos.Length > 8)
                {
                    string num = c100Row.Campos.Length > 7 ? c100Row.Campos[7] : "";
                    string chave = c100Row.Campos.Length > 8 ? c100Row.Campos[8] : "";
                    desc = $"NF-e: {num} (Chave: {chave})";
                }
                notasForaDeSequencia.Add(desc);
            }
        }

        if (notasForaDeSequencia.Count > 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Foram detectadas notas fiscais (C100) com NUM_ITEM do C170 fora de sequência ou com falhas:");
            sb.AppendLine();
            // Shows at most 10 notes. With 13, it lists 10 and adds "... e mais 3 nota(s).".
            int limit = Math.Min(notasForaDeSequencia.Count, 10);
            for (int i = 0; i < limit; i++)
            {
                sb.AppendLine($"- {notasForaDeSequencia[i]}");
            }
            if (notasForaDeSequencia.Count > 10)
            {
                sb.AppendLine($"... e mais {notasForaDeSequencia.Count - 10} nota(s).");
            }
            sb.AppendLine();
            sb.AppendLine("Deseja que o LorleNia renumere automaticamente os itens em ordem sequencial (1, 2, 3...) para o arquivo exportado?");
            sb.AppendLine();
            sb.AppendLine("[Sim] - Renumerar automaticamente e continuar exportação");
            sb.AppendLine("[Não] - Cancelar a exportação para ajuste manual na planilha");

            var result = MessageBox.Show(sb.ToString(), "Sequência NUM_ITEM - C170", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                // Renumerar em memória os filhos C170 de cada nota
                foreach (var kvp in c170Grouped)
                {
                    var filhos = kvp.Value;
                    // Renumbers every group, not just the flagged ones; groups already in order
                    // get the same values back. Rows with one field or fewer are skipped.
                    for (int i = 0; i < filhos.Count; i++)
                    {
                        int newNum = i + 1;
                        if (filhos[i].Campos.Length > 1)
                        {
                            filhos[i].Campos[1] = newNum.ToString();
                        }
                    }
                }

                // Chamar o método de atualização da planilha Excel (ele usará o map atualizado)
                try
                {
                    AtualizarAbaExcelC170(workbook, c170Grouped);
                }
                catch (Exception ex)
                {
                    // A spreadsheet failure is only logged, and the export still proceeds using
                    // the renumbered rows in memory.
                    Logger.LogError(ex, "Aviso ao atualizar planilha Excel após renumeração do C170");
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        return true;
    }
}
