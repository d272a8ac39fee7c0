/*
 * Moves the Excel selection from a data row on a "Reg_" worksheet to its parent record, using
 * Excel-DNA's late-bound application object. The row's first and third columns give the record's
 * own ID and its parent ID. The sheet returned by ResolverAbaPai is searched first, then every
 * other "Reg_" sheet, and a message reports any failure.
 */
using ExcelDna.Integration;
using LorleNia.Utils;
using System;
using System.Windows.Forms;

namespace LorleNia.EditorSPED
{
    internal static partial class NavegadorSped
    {
        /// <summary>
        /// Each guard ends the method with a message, except a missing active sheet, which returns
        /// silently.
        /// </summary>
        public static void IrParaPai()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    Msg("Nenhuma pasta de trabalho aberta.", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                dynamic sheetObj = app.ActiveSheet;
                if (sheetObj == null)
                {
                    return;
                }
                string abaAtual = sheetObj.Name?.ToString() ?? "";
                if (!abaAtual.StartsWith("Reg_"))
                {
                    Msg("Importe o SPED e selecione uma linha em uma aba de registro (Reg_XXXX) primeiro.", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                dynamic activeCell = app.ActiveCell;
                if (activeCell == null)
                {
                    Msg("Selecione uma célula de dados na aba atual.", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                int linhaSel = activeCell.Row;
                // Row 1 holds the header, so only rows 2 and below carry data.
                if (linhaSel < 2)
                {
                    Msg("Selecione uma linha de dados (abaixo do cabeçalho).", MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                string idReg = ((sheetObj.Cells[linhaSel, 1].Value?.ToString() ?? "")).Trim();
                string idRegPai = ((sheetObj.Cells[linhaSel, 3].Value?.ToString() ?? "")).Trim();
                // A blank or "0" parent ID marks a top-level record; for example, a row with 0 in
                // column 3 stops here.
                if (string.IsNullOrEmpty(idRegPai) || idRegPai == "0")
                {
                    Msg("Este registro não possui registro pai.", MessageBoxIcon.Information, MessageBoxButtons.OK);
                    return;
                }
                string? abaPai = ResolverAbaPai(abaAtual);
                // When ResolverAbaPai returns null, the search goes straight to the scan of all
                // sheets.
                dynamic? sheetPai = (abaPai != null) ? FindSheet(workbook, abaPai) : null;
                if (sheetPai != null && SelecionarPorIdRegistro(sheetPai, idReg, idRegPai))
                {
                    return;
                }
                // The current sheet is skipped, and the first sheet where SelecionarPorIdRegistro
                // returns true ends the method; the resolved parent sheet may be searched again
                // here.
                foreach (dynamic sheet in workbook.Worksheets)
                {
                    string nome = sheet.Name;
                    if (nome.StartsWith("Reg_") && nome != abaAtual && SelecionarPorIdRegistro(sheet, idReg, idRegPai))
                    {
                        return;
                    }
                }
                MessageBox.Show($"Registro pai (ID_REGISTRO = {idRegPai}) não encontrado nas abas abertas.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Failures from the COM calls or helpers are logged and shown, not passed on to
                // Excel.
                Logger.LogError(ex, "Erro ao navegar para o registro pai.");
                MessageBox.Show("Erro ao navegar para o registro pai: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
