/*
 * Runs the Bloco 1 credit apuração on the active Excel workbook. The public entry checks the
 * license first, then the licensed path turns off screen updating and sets manual calculation. It
 * hands the work to ExecutarApuracaoBloco1EmMemoria and restores both settings afterwards.
 */
using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBloco1
    {
        public static void ExecutarApuracaoBloco1()
        {
            // A failed license check returns silently, with no message from this method.
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarApuracaoBloco1Licenciado();
        }

        internal static void ExecutarApuracaoBloco1Licenciado()
        {
            dynamic excelApp = ExcelDnaUtil.Application;
            dynamic wb = excelApp.ActiveWorkbook;

            if (wb == null)
            {
                System.Windows.Forms.MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Saved before any change, so finally can restore the user's settings even when the
            // apuração throws.
            bool originalScreenUpdating = excelApp.ScreenUpdating;
            dynamic originalCalculation = excelApp.Calculation;

            try
            {
                excelApp.ScreenUpdating = false;
                // Manual mode stops recalculation on every cell write.
                excelApp.Calculation = -4135; // xlCalculationManual

                Logger.LogInfo("Iniciando Apuração e Controle de Créditos do Bloco 1 (1100 e 1500)...");

                ExecutarApuracaoBloco1EmMemoria(wb, exibirMensagem: true);

            }
            catch (Exception ex)
            {
                // Errors are logged and shown, not rethrown.
                Logger.LogError(ex, "Erro no ApuradorBloco1.");
                MessageBox.Show("Ocorreu um erro ao apurar o Bloco 1: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                excelApp.ScreenUpdating = originalScreenUpdating;
                excelApp.Calculation = originalCalculation;
            }
        }
    }
}
