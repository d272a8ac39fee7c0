/*
 * Cross-checks SPED Contribuições records against NFe XML items in the active workbook, writes a
 * comparison report, and tells the user how it went. Excel's screen updating and calculation mode
 * are changed for the run and put back in the finally block.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Win32;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class CruzamentoContribuicoesXml
    {
        internal static void Executar()
        {
            dynamic app = ExcelDnaUtil.Application;
            // These defaults are what the finally block restores when the run stops before the
            // real settings are read.
            bool screenUpdating = true;
            dynamic calcState = null;

            try
            {
                dynamic wb = app.ActiveWorkbook;
                if (wb == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                screenUpdating = app.ScreenUpdating;
                calcState = app.Calculation;

                app.ScreenUpdating = false;
                // Changes the calculation mode for the run; the value saved just above is restored
                // afterwards.
                app.Calculation = -4135;

                Logger.LogInfo("Iniciando Cruzamento SPED Contribuições x XML.");

                var spedRecords = MapearSped(wb);
                var xmlItens = MapearXml(wb);

                // Only an empty XML result stops the run; an empty SPED mapping still goes on to
                // the comparison. This return still runs finally.
                if (xmlItens.Count == 0)
                {
                    MessageBox.Show("Nenhum item de XML encontrado nas abas 'NFe_Entradas' ou 'NFe_Saidas'.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var resultadosComparativos = RealizarCruzamento(spedRecords, xmlItens);
                
                GerarRelatorioExcel(resultadosComparativos, wb);

                MessageBox.Show("Auditoria SPED Contribuições x XML concluída com sucesso!", "Cruzamento Concluído", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The error is logged and shown instead of rethrown.
                Logger.LogError(ex, "Erro no CruzamentoContribuicoesXml.");
                MessageBox.Show("Erro ao auditar SPED Contribuições x XML: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                app.ScreenUpdating = screenUpdating;
                // Left alone when the run stopped before the calculation mode was read.
                if (calcState != null) app.Calculation = calcState;
            }
        }
    }
}
