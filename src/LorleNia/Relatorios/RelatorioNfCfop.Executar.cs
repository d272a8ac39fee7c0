/*
 * Builds the NF x CFOP report from the workbook active in Excel. It loads the CFOP rules, passes
 * them with one shared list to ProcessarC190 and then ProcessarD190, and hands the filled list to
 * GerarRelatorioExcel along with the workbook.
 */
namespace LorleNia.Relatorios
{
    using System;
    using System.Collections.Generic;
    using ExcelDna.Integration;
    using Microsoft.VisualBasic;
    using System.Windows.Forms;
    using LorleNia.Utils;

    /// <summary>
    /// Classe responsável por gerar o relatório NF x CFOP.
    /// </summary>
    public partial class RelatorioNfCfop
    {
        internal static void Executar()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                // With no workbook open, the method warns the user and returns before any rules
                // are loaded.
                if (wb == null)
                {
                    MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Logger.LogInfo("Iniciando geração de relatório NF x CFOP.");

                // Carrega a parametrização de tributação
                var regrasCfop = CarregarRegrasCfop();

                // Both processing calls append to this single list, so the report receives C190
                // and D190 items together.
                var dadosAnaliticos = new List<ItemAnalitico>();

                ProcessarC190(wb, regrasCfop, dadosAnaliticos);

                ProcessarD190(wb, regrasCfop, dadosAnaliticos);

                // Geração do relatório consolidado
                GerarRelatorioExcel(dadosAnaliticos, wb);

                MessageBox.Show("Relatório NF x CFOP gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure is logged here and shown as a message box, so the exception never
                // reaches Excel.
                Logger.LogError(ex, "Erro ao gerar relatório NF x CFOP.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
