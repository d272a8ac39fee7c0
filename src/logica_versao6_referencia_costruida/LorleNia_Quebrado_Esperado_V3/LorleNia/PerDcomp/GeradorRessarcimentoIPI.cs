/*
 * Exports sheets R11, R12, R13 and R21 of the active Excel workbook through ExportarAba into a
 * folder the user picks, then reports the result in a message box. It first checks for an open
 * workbook, then asks for the folder and stops quietly if none is chosen. The sum of ExportarAba's
 * results picks the success or warning message. Any exception is logged and shown as an error.
 */
using ExcelDna.Integration;
using System;
using System.Windows.Forms;
using LorleNia.Utils;
using LorleNia.FuncUteis;

namespace LorleNia.PerDcomp
{
    public partial class GeradorRessarcimentoIPI
    {
        /// <summary>
        /// Ponto de entrada principal: Botão "Exportar TXT"
        /// Exporta as abas R11, R12, R13 e R21 para arquivos TXT.
        /// </summary>
        public static void ExecutarExportacaoTXT()
        {
            try
            {
                // Excel is reached late-bound through dynamic, so member errors surface only at
                // run time and land in the catch below.
                dynamic xlApp = ExcelDnaUtil.Application;
                dynamic wb = xlApp.ActiveWorkbook;
                if (wb == null)
                {
                    System.Windows.Forms.MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string pasta = LorleNia.FuncUteis.Dialogos.SelecionarPasta("Selecione a pasta para salvar os arquivos TXT do PerDcomp");
                // A null or empty path, as when the dialog is cancelled, ends the export before
                // any sheet is touched.
                if (string.IsNullOrEmpty(pasta)) return;

                int qtdExportados = 0;

                // Exportar R11
                qtdExportados += ExportarAba(wb, "R11", pasta);
                
                // Exportar R12
                qtdExportados += ExportarAba(wb, "R12", pasta);
                
                // Exportar R13
                qtdExportados += ExportarAba(wb, "R13", pasta);
                
                // Exportar R21
                qtdExportados += ExportarAba(wb, "R21", pasta);

                // A total of zero, such as 0+0+0+0, shows the warning instead of the success
                // message.
                if (qtdExportados > 0)
                {
                    System.Windows.Forms.MessageBox.Show($"{qtdExportados} arquivos TXT foram gerados com sucesso em:\n{pasta}", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Nenhuma aba R11, R12, R13 ou R21 encontrada com dados para exportar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao exportar TXT PerDcomp");
                System.Windows.Forms.MessageBox.Show("Ocorreu um erro ao exportar TXT: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
