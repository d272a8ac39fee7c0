/*
 * Takes the row selected on Reg_C100 or on one of its child sheets, and opens the target sheet
 * filtered to the rows that share that row's link value. Checks run first: the open workbook, the
 * name of the active sheet, the selected row and the link value. Each failed check shows a warning
 * and stops. The target sheet is then activated, any AutoFilter it already has is removed, and new
 * filters are set on column 1 and column 3. Any exception is logged and shown to the user.
 */
using System;
using ExcelDna.Integration;

namespace LorleNia.EditorSPED
{
    /// <summary>
    /// Navegação pai→filho entre registros SPED:
    ///   Reg_C100 → Reg_C170 ou Reg_C190 ou Reg_C175 ou Reg_C195
    ///
    /// O vínculo vem da coluna 2 da linha atual (Reg_C100) ou da coluna 3 (abas-filhas).
    /// </summary>
    internal static partial class NavegadorSped
    {
        public static void IrParaFilhos(string abaDestino)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wbPai = app.ActiveWorkbook;
                if (wbPai == null)
                {
                    Msg("Nenhuma pasta de trabalho aberta.", System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                dynamic wsPai = app.ActiveSheet;
                if (wsPai == null) return;
                // If the sheet has no name, this gives an empty string, which matches no allowed
                // sheet and leads to the warning below.
                string nomePai = wsPai.Name?.ToString() ?? "";
                // Aceita navegar a partir de Reg_C100 ou de qualquer aba-filha C170/C190/C175/C195
                bool paiEhC100 = nomePai.Equals("Reg_C100", StringComparison.OrdinalIgnoreCase);
                bool paiEhFilho = nomePai.Equals("Reg_C170", StringComparison.OrdinalIgnoreCase) ||
                                  nomePai.Equals("Reg_C190", StringComparison.OrdinalIgnoreCase) ||
                                  nomePai.Equals("Reg_C175", StringComparison.OrdinalIgnoreCase) ||
                                  nomePai.Equals("Reg_C195", StringComparison.OrdinalIgnoreCase);
                if (!paiEhC100 && !paiEhFilho)
                {
                    Msg("Importe o SPED e selecione uma linha na aba 'Reg_C100' (ou 'Reg_C170'/'Reg_C190') primeiro.",
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                dynamic sel = app.ActiveCell;
                if (sel == null) { Msg("Selecione uma célula de dados na aba atual.", System.Windows.Forms.MessageBoxIcon.Warning); return; }
                int linha = (int)sel.Row;
                // Row 1 is the header, so only rows from 2 down count as data.
                if (linha < 2) { Msg("Selecione uma linha de dados (abaixo do cabeçalho).", System.Windows.Forms.MessageBoxIcon.Warning); return; }

                // If column 1 of the selected row has a value, the child rows must match it as
                // well as the link. If it is empty, that filter is skipped.
                string filtroCol1 = (string)(wsPai.Cells[linha, 1].Value?.ToString()?.Trim() ?? "");
                // Reg_C100 keeps the link in column 2 and the child sheets keep it in column 3.
                // Column 3 is also the field filtered on the target sheet, so moving between child
                // sheets reuses the same value.
                string vinculo = paiEhC100
                    ? (string)(wsPai.Cells[linha, 2].Value?.ToString()?.Trim() ?? "")
                    : (string)(wsPai.Cells[linha, 3].Value?.ToString()?.Trim() ?? "");
                // A value of "0" counts as no link, just like an empty cell.
                if (string.IsNullOrEmpty(vinculo) || vinculo == "0")
                {
                    Msg("A linha selecionada não possui vínculo de documento válido.", System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                dynamic wsFilho = FindSheet(wbPai, abaDestino);
                if (wsFilho == null)
                {
                    Msg($"A aba '{abaDestino}' não existe nesta pasta de trabalho.",
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                wsFilho.Activate();
                // The old filter is turned off first so its criteria are not combined with the new
                // ones.
                if (wsFilho.AutoFilterMode) wsFilho.AutoFilterMode = false;

                dynamic usedRange = wsFilho.UsedRange;
                // This finds the last used row. For example, a UsedRange that starts at row 3 with
                // 10 rows ends at row 3+10-1=12.
                int ultLinhaFilho = (int)(usedRange.Row + usedRange.Rows.Count - 1);
                int ultColFilho = (int)(usedRange.Column + usedRange.Columns.Count - 1);
                if (ultLinhaFilho < 2)
                {
                    Msg($"A aba '{abaDestino}' não possui registros.",
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // The range always starts at A1, so row 1 acts as the filter header even if
                // UsedRange starts lower.
                dynamic rngAF = wsFilho.Range[wsFilho.Cells[1, 1], wsFilho.Cells[ultLinhaFilho, ultColFilho]];

                if (!string.IsNullOrEmpty(filtroCol1))
                    rngAF.AutoFilter(Field: 1, Criteria1: "=" + filtroCol1);

                // The "=" prefix asks AutoFilter for cells equal to the value.
                rngAF.AutoFilter(Field: 3, Criteria1: "=" + vinculo);

                // The filters are already in place, so an error while scrolling or selecting is
                // ignored instead of being reported.
                try
                {
                    app.ActiveWindow.ScrollRow = 1;
                    wsFilho.Cells[1, 1].Select();
                }
                catch { }
            }
            catch (Exception ex)
            {
                LorleNia.Utils.Logger.LogError(ex, $"Erro ao navegar para {abaDestino}.");
                Msg("Erro ao navegar para registros filhos: " + ex.Message, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
