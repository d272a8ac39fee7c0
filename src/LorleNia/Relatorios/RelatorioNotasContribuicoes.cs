/*
 * Builds a per-item tax report from the tabs of the active Excel workbook. Lookup dictionaries are
 * loaded from the workbook first and passed read-only to a fixed series of Processar methods.
 * Those methods all append NotaItem records to one shared list. The user can then choose a De/Para
 * rule workbook. Original PIS/COFINS values are snapshotted, the rules are optionally applied, and
 * each item gets an audit status before the Excel report is generated. Screen updating and
 * calculation mode are suspended for the run and restored in the finally block.
 */
using System;
using LorleNia.Auditorias;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
using LorleNia.Utils;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Runs as a whole with UI prompts. Any exception is logged and shown as a message box, not
        /// rethrown.
        /// </summary>
        internal static void Executar()
        {
            dynamic app = ExcelDnaUtil.Application;
            // These defaults matter if the run stops before the real values are read: finally then
            // sets ScreenUpdating to true, and a null calculation means the calculation mode is
            // left alone.
            bool originalScreenUpdating = true;
            object originalCalculation = null;

            try
            {
                dynamic wb = app.ActiveWorkbook;

                // Returning here skips all setting changes, but finally still runs and writes
                // ScreenUpdating = true.
                if (wb == null)
                {
                    MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The current settings must be captured before they are overwritten, so finally
                // can put them back.
                originalScreenUpdating = app.ScreenUpdating;
                originalCalculation = app.Calculation;
                app.ScreenUpdating = false;
                app.Calculation = -4135; // xlCalculationManual

                Logger.LogInfo("Iniciando geração de relatório de notas a partir das abas da planilha.");

                // Every lookup is loaded before any Processar call, because the processors only
                // read these dictionaries.
                Dictionary<string, Participante> dicParticipantes = CarregarParticipantes(wb);
                Dictionary<string, Produto> dicProdutos = CarregarProdutos(wb);
                Dictionary<string, string> itens010 = Carregar010(wb);
                Dictionary<string, string> itens0000 = Carregar0000(wb);
                Dictionary<string, string> itens0500 = Carregar0500(wb);

                var notas = new List<NotaItem>();

                // Each processor appends to notas, so items end up in this call order. Later steps
                // see everything added by earlier ones.
                ProcessarA100(wb, dicParticipantes, dicProdutos, itens010, itens0500, notas);
                ProcessarC100(wb, dicParticipantes, dicProdutos, itens010, itens0500, notas);
                ProcessarD100(wb, dicParticipantes, itens010, itens0500, notas);
                ProcessarF100(wb, dicParticipantes, dicProdutos, itens010, itens0500, notas);
                ProcessarF120(wb, itens010, itens0500, itens0000, notas);
                ProcessarF130(wb, itens010, itens0500, itens0000, notas);
                ProcessarF150(wb, itens010, itens0500, itens0000, notas);
                ProcessarF550(wb, itens010, itens0500, itens0000, notas);
                ProcessarVarejoEAjustes(wb, dicParticipantes, dicProdutos, notas);
                ProcessarC500(wb, dicParticipantes, notas);

                List<object[]> auditoriaTrib = null;
                List<AuditoriaTributacao.RegraTributaria> regras = null;
                // If the user answers Yes but cancels the file dialog, regras stays null. The XML
                // steps still receive usarDePara = true, but the rule application further down is
                // skipped.
                bool usarDePara = MessageBox.Show("Deseja aplicar uma base De/Para (Matriz Tributária) para auditar e corrigir as alíquotas e CSTs?\n\nOBS: Caso escolha 'Não', as Saídas do XML utilizarão a base original importada (sem recálculo de deduções).", "Auditoria De/Para", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

                if (usarDePara)
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.Filter = "Arquivos Excel (*.xlsx;*.xls)|*.xlsx;*.xls";
                        ofd.Title = "Selecione a Planilha da Matriz de Tributação (De/Para)";
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            string caminhoPlanilha = ofd.FileName;
                            regras = AuditoriaTributacao.LerRegras(app, caminhoPlanilha, "PIS_COFINS");
                        }
                    }
                }

                ProcessarXmlSaidas(wb, notas, usarDePara);
                ProcessarXmlEntradas(wb, notas, usarDePara);
                ProcessarBaseEntradasC170(notas, usarDePara);

                var omissoesFiscais = new List<OmissaoC100Fiscal>();
                // ProcessarSpedFiscal fills omissoesFiscais. The list goes unchanged to the
                // report.
                ProcessarSpedFiscal(notas, itens0000, omissoesFiscais);

                ProcessarAjustesGerais(wb, itens010, itens0500, itens0000, notas);

                // Only empty _Orig fields are filled, so values set earlier by a processor are
                // kept. This must run before AplicarRegrasDePara so the _Orig fields keep the
                // values from before the rules.
                foreach (var nota in notas)
                {
                    if (string.IsNullOrEmpty(nota.CST_PIS_Orig)) nota.CST_PIS_Orig = nota.CST_PIS;
                    if (string.IsNullOrEmpty(nota.Base_PIS_Orig)) nota.Base_PIS_Orig = nota.Base_PIS;
                    if (string.IsNullOrEmpty(nota.Aliquota_PIS_Orig)) nota.Aliquota_PIS_Orig = nota.Aliquota_PIS;
                    if (string.IsNullOrEmpty(nota.Valor_PIS_Orig)) nota.Valor_PIS_Orig = nota.Valor_PIS;
                    if (string.IsNullOrEmpty(nota.CST_COFINS_Orig)) nota.CST_COFINS_Orig = nota.CST_COFINS;
                    if (string.IsNullOrEmpty(nota.Base_COFINS_Orig)) nota.Base_COFINS_Orig = nota.Base_COFINS;
                    if (string.IsNullOrEmpty(nota.Aliquota_COFINS_Orig)) nota.Aliquota_COFINS_Orig = nota.Aliquota_COFINS;
                    if (string.IsNullOrEmpty(nota.Valor_COFINS_Orig)) nota.Valor_COFINS_Orig = nota.Valor_COFINS;
                }

                // auditoriaTrib stays null when no rules were loaded, and that null is passed to
                // the report.
                if (usarDePara && regras != null)
                {
                    auditoriaTrib = AplicarRegrasDePara(notas, regras);
                }

                // A missing origin is defaulted first, so Contains never sees null. An origin
                // containing "Omissão" takes priority over a divergence check. For example, an
                // item flagged as an omission but also changed by De/Para is still marked as an
                // omission.
                foreach (var n in notas)
                {
                    if (string.IsNullOrEmpty(n.OrigemDado)) n.OrigemDado = "SPED Contribuições";
                    if (n.OrigemDado.Contains("Omissão"))
                    {
                        n.StatusAuditoria = "OMISSÃO SPED FISCAL";
                    }
                    else if (ItemTeveDivergencia(n))
                    {
                        n.StatusAuditoria = "AJUSTADO (DE-PARA)";
                    }
                    else
                    {
                        n.StatusAuditoria = "SEM ALTERAÇÃO";
                    }
                }

                GerarRelatorioExcel(notas, auditoriaTrib, omissoesFiscais);

                MessageBox.Show("Relatório gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar relatório detalhado das planilhas.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Errors while restoring the settings are swallowed, so they cannot replace the
                // outcome already reported to the user.
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                    if (originalCalculation != null)
                    {
                        app.Calculation = originalCalculation;
                    }
                }
                catch { }
            }
        }
    }
}
