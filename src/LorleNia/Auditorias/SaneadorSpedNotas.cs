/*
 * Applies correction rules and omitted entries from a user-chosen audit or template workbook to
 * the sheets of the active workbook, after a license check. Corrections go to the child sheets
 * first. Parent sheets are then rolled up and Block M is recalculated, so each step sees the
 * results of the one before it. Excel screen updating and calculation mode are switched off during
 * the work and restored in finally on every exit. A message box reports the outcome or a generic
 * error.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        public static void ExecutarSaneamento()
        {
            // Ends silently when the license check fails, so the licensed work never starts.
            if (!Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarSaneamentoLicenciado();
        }

        internal static void ExecutarSaneamentoLicenciado()
        {
            dynamic excelApp = ExcelDnaUtil.Application;
            // Despite its name, this holds the active workbook, and every helper below receives
            // it.
            dynamic wsMaster = excelApp.ActiveWorkbook;

            if (wsMaster == null)
            {
                System.Windows.Forms.MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string caminhoGabarito = "";

            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Arquivos Excel (*.xlsx;*.xls;*.xlsm)|*.xlsx;*.xls;*.xlsm";
                dlg.Title = "Selecione a Planilha da Auditoria 7.3 (De/Para) ou Planilha Padrão";

                // Cancelling here returns before any Excel setting is changed, so nothing needs
                // restoring.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                caminhoGabarito = dlg.FileName;
            }

            // The original settings are captured so that finally can put them back.
            bool screenUpdatingOriginal = excelApp.ScreenUpdating;
            var calcOriginal = excelApp.Calculation;

            try
            {
                excelApp.ScreenUpdating = false;
                // Calculation mode is changed only for the duration of the run and restored in
                // finally.
                excelApp.Calculation = -4135;

                Logger.LogInfo("Iniciando Saneamento e Injeção via Planilha de Auditoria / Gabarito");

                bool houveFalta = false;
                // The out flag reports whether the template has Faltam_* omission sheets,
                // independently of how many rules were read.
                List<RegraNota> regras = LerGabarito(excelApp, caminhoGabarito, out houveFalta);

                // Stops only when there are neither rules nor omissions, so an omissions-only
                // template still proceeds to injection and roll-up.
                if (regras.Count == 0 && !houveFalta)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhum registro com divergência (C170, C175, A170, D100, F550) ou aba de omissões (Faltam_*) encontrado na planilha selecionada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (regras.Count > 0)
                {
                    // Blocos Filhos: Torna as regras governativas e altera os totalizadores puros
                    ProcessarAbaFilha(wsMaster, "Reg_C170", "Reg_C100", regras, "C170");
                    // Each call pairs a child sheet with its parent sheet and the register code
                    // used to select matching rules.
                    ProcessarAbaFilha(wsMaster, "Reg_C175", "Reg_C100", regras, "C175");
                    ProcessarAbaFilha(wsMaster, "Reg_A170", "Reg_A100", regras, "A170");

                    // D100: D101 e D105
                    ProcessarAbaFilha(wsMaster, "Reg_D101", "Reg_D100", regras, "D100");
                    // D101 and D105 both use the D100 rule key and roll into Reg_D100.
                    ProcessarAbaFilha(wsMaster, "Reg_D105", "Reg_D100", regras, "D100");

                    // F550
                    ProcessarF550Saneamento(wsMaster, regras);
                }

                // Lida com omissões
                bool omissoesInjetadas = false;
                if (houveFalta)
                {
                    // The returned flag only decides whether the summary mentions injected
                    // omissions.
                    omissoesInjetadas = InjetorContribuicoes.ExecutarInjecaoDeArquivo(wsMaster, caminhoGabarito, silencioso: true);
                }

                // Totalizador Macro: Atualiza o Master com todas as alterações
                FazerRollUpMaster(wsMaster, "Reg_C100", new[] { "Reg_C170", "Reg_C175" }, 29, 30, new Dictionary<string, (int cnpj, int vDoc)> {
                    { "Reg_C170", (33, 39) },
                    { "Reg_C175", (13, 19) }
                });

                // Like the C100 roll-up above, this runs even without rules, so rows injected from
                // Faltam_* sheets also reach the parent totals.
                FazerRollUpMaster(wsMaster, "Reg_A100", new[] { "Reg_A170" }, 19, 21, new Dictionary<string, (int cnpj, int vDoc)> {
                    { "Reg_A170", (15, 19) }
                });

                // Amarrar (Assemble) e Apurar matemática para fechar Bloco M aproveitando o Pai
                FazerRollUpBlocosM(wsMaster);
                // Runs after all roll-ups so Block M is computed from the updated sheets.
                ApuradorBlocoM.ExecutarApuracaoEmMemoria(wsMaster, exibirMensagem: false);

                string msgOmissao = omissoesInjetadas ? "\n• Notas/lançamentos omitidos (aba Faltam_*) injetados automaticamente." : "";

                System.Windows.Forms.MessageBox.Show(
                    $"Saneamento concluído com sucesso!\n\n" +
                    $"• Regras de correção aplicadas: {regras.Count:N0}{msgOmissao}\n" +
                    $"• Roll-Up de C100/A100 e recálculo completo do Bloco M executados.",
                    "Saneador SPED", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Changes already written to sheets before the exception are kept, and there is no
                // rollback.
                Logger.LogError(ex, "Erro no SaneadorSpedNotas.");
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro no Saneamento. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Also runs after the early return when nothing is found, since that return is
                // inside the try.
                excelApp.ScreenUpdating = screenUpdatingOriginal;
                excelApp.Calculation = calcOriginal;
            }
        }
    }
}
