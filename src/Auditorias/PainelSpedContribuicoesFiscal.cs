/*
 * Builds a report from the sheets of the active Excel workbook. Lookup dictionaries load first and
 * are handed to each record processor along with one shared list, which then goes to
 * ProcessarSpedFiscal and finally to GerarRelatorioExcel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias

{
    public partial class PainelSpedContribuicoesFiscal
    {
        public static void ExecutarPainel()
        {
            try
            {
                dynamic excelApp = ExcelDnaUtil.Application;
                dynamic activeWorkbook = excelApp.ActiveWorkbook;
                // With no open workbook the method warns and returns before logging or loading
                // anything.
                if (activeWorkbook == null)
                {
                    MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Logger.LogInfo("Iniciando geração de relatório de notas a partir das abas da planilha.");

                // Carregar tabelas auxiliares: 0150 e 0200
                Dictionary<string, Participante> participantes = CarregarParticipantes(activeWorkbook);
                Dictionary<string, Produto> produtos = CarregarProdutos(activeWorkbook);
                Dictionary<string, string> mod = Carregar010(activeWorkbook);
                Dictionary<string, string> cstIcms = Carregar0500(activeWorkbook);

                // Every processor call below receives this same list, one after another in the
                // order written.
                List<NotaItem> notas = new List<NotaItem>();

                ProcessarA100(activeWorkbook, participantes, produtos, mod, cstIcms, notas);
                ProcessarC100(activeWorkbook, participantes, produtos, mod, cstIcms, notas);
                // D100 gets no product dictionary; F120 and the general adjustments get neither
                // participants nor products.
                ProcessarD100(activeWorkbook, participantes, mod, cstIcms, notas);
                ProcessarF100(activeWorkbook, participantes, produtos, mod, cstIcms, notas);
                ProcessarF120(activeWorkbook, mod, cstIcms, notas);
                ProcessarAjustesGerais(activeWorkbook, mod, cstIcms, notas);

                ProcessarSpedFiscal(notas);

                GerarRelatorioExcel(notas);

                MessageBox.Show("Relatório gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // This catch covers loading, processing and report generation alike, so any
                // failure ends the run without the success message.
                Logger.LogError(ex, "Erro ao gerar relatório detalhado das planilhas.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
