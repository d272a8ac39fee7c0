/*
 * Recomputes the note totals on the Reg_C100 sheet of the active Excel workbook from the item rows
 * on Reg_C190. Reg_C190 rows are summed per key made of column 1 and column 3, and each Reg_C100
 * row whose column 1 and column 2 form the same key gets those sums. Both sheets are read in one
 * bulk call into 1-based arrays, and the C100 array is written back in one call.
 */
using ExcelDna.Integration;
using System;
using System.Windows.Forms;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        public static void SincronizarC100PeloC190()
        {
            // Excel's last-cell type, so SpecialCells gives the bottom-right corner of the used
            // area.
            const int xlCellTypeLastCell = 11;
            try
            {
                dynamic? app = ExcelDnaUtil.Application;

                dynamic? wb = app.ActiveWorkbook;
                if (wb == null) return;
                var wsC100 = FindSheet(wb, "Reg_C100");
                var wsC190 = FindSheet(wb, "Reg_C190");
                if (wsC100 == null || wsC190 == null)
                {
                    MessageBox.Show("As abas 'Reg_C100' e 'Reg_C190' são necessárias para sincronizar.",
                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                int lastRow190 = wsC190.Cells.SpecialCells(xlCellTypeLastCell).Row;
                int lastCol190 = wsC190.Cells.SpecialCells(xlCellTypeLastCell).Column;
                // At least two rows and 14 columns make Value return a 2D array rather than a
                // scalar, and keep the reads of columns 8 to 14 in bounds.
                if (lastRow190 < 2 || lastCol190 < 14) { return; }
                object[,] dC190 = (object[,])wsC190.Range[
                    wsC190.Cells[1, 1], wsC190.Cells[lastRow190, lastCol190]].Value;
                var agg = new System.Collections.Generic.Dictionary<string, (decimal opr, decimal bcIcms, decimal icms, decimal bcSt, decimal icmsSt, decimal ipi)>();
                for (int i = 2; i <= lastRow190; i++)
                {
                    string idSped = dC190[i, 1]?.ToString()?.Trim() ?? "";
                    string idPai = dC190[i, 3]?.ToString()?.Trim() ?? "";
                    // Rows without a parent id are skipped, but an empty column 1 still forms a
                    // key such as "|5".
                    if (string.IsNullOrEmpty(idPai)) { continue; }
                    string chave = idSped + "|" + idPai;
                    // On a miss, the tuple keeps its default of all zeros, so the first row starts
                    // from zero. For example, two rows keyed "1|5" with column 8 at 100 and 50 end
                    // with opr 150.
                    agg.TryGetValue(chave, out var ant);
                    agg[chave] = (
                        ant.opr + ParseDec(dC190[i, 8]),
                        ant.bcIcms + ParseDec(dC190[i, 9]),
                        ant.icms + ParseDec(dC190[i, 10]),
                        ant.bcSt + ParseDec(dC190[i, 11]),
                        ant.icmsSt + ParseDec(dC190[i, 12]),
                        ant.ipi + ParseDec(dC190[i, 14]));
                }

                int lastRow100 = wsC100.Cells.SpecialCells(xlCellTypeLastCell).Row;
                int lastCol100 = wsC100.Cells.SpecialCells(xlCellTypeLastCell).Column;
                // Column 28 is the last one written below, so narrower sheets are left untouched.
                if (lastRow100 < 2 || lastCol100 < 28) { return; }
                object[,] dNota = (object[,])wsC100.Range[
                    wsC100.Cells[1, 1], wsC100.Cells[lastRow100, lastCol100]].Value;
                int atualizados = 0;
                for (int i = 2; i <= lastRow100; i++)
                {
                    string idSped = dNota[i, 1]?.ToString()?.Trim() ?? "";
                    string idRegistro = dNota[i, 2]?.ToString()?.Trim() ?? "";
                    // C100 rows with no matching C190 total keep their values and are not counted.
                    if (!agg.TryGetValue(idSped + "|" + idRegistro, out var t)) { continue; }
                    dNota[i, 15] = Fmt(t.opr);
                    dNota[i, 24] = Fmt(t.bcIcms);
                    dNota[i, 25] = Fmt(t.icms);
                    dNota[i, 26] = Fmt(t.bcSt);
                    dNota[i, 27] = Fmt(t.icmsSt);
                    dNota[i, 28] = Fmt(t.ipi);
                    atualizados++;
                }
                bool screenUpdating = (bool)app.ScreenUpdating;
                // Screen updating is turned off only during the bulk write. The finally block
                // restores the previous setting even if the write throws.
                app.ScreenUpdating = false;
                try
                {
                    wsC100.Range[
                        wsC100.Cells[1, 1], wsC100.Cells[lastRow100, lastCol100]].Value = dNota;
                }
                finally
                {
                    app.ScreenUpdating = screenUpdating;
                }

                MessageBox.Show(
                    $"Sincronização concluída! {atualizados} nota(s) no Reg_C100 atualizada(s) pelos totais do Reg_C190.",
                    "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is logged and also shown to the user.
                Utils.Logger.LogError(ex, "Erro ao sincronizar C100 pelo C190.");
                MessageBox.Show("Erro ao sincronizar C100 pelo C190: " + ex.Message,
                    "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
