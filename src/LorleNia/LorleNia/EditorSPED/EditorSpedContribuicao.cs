/*
 * Asks for SPED TXT files, then for import options, and passes both with the fiscal flag to
 * ImportarParaExcel, reporting success or a logged error in a message box.
 */
using System;
using ExcelDna.Integration;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
        internal static void ExecutarImportacao(bool isFiscal = false)
        {
            try
            {
                string[] arquivos = Dialogos.SelecionarArquivos(isFiscal ? "Selecione o arquivo SPED Fiscal" : "Selecione o arquivo SPED Contribuição", "Arquivos TXT (*.txt)|*.txt");
                // Stops quietly, with no message, when the dialog returns null or no files.
                if (arquivos == null || arquivos.Length == 0) return;

                var opcoes = FormOpcoesSped.MostrarOpcoesImportacao(isFiscal ? "Opções de Importação - SPED Fiscal" : "Opções de Importação - SPED Contribuições");
                // A null options result also ends the run before anything is imported.
                if (opcoes == null) return;

                ImportarParaExcel(arquivos, opcoes, isFiscal);
                // Shown only when ImportarParaExcel returns without throwing.
                System.Windows.Forms.MessageBox.Show("SPED importado para edição com sucesso!", "LorleNia", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and then shown, so none reach the caller.
                Logger.LogError(ex, "Erro no Editor SPED - Importação");
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro ao importar o SPED: " + ex.Message, "Erro", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
