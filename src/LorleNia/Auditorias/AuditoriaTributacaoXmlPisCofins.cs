/*
 * Runs a PIS/COFINS audit in Excel over item data that was already imported from NF-e XMLs into
 * the active workbook. Executar finds an outputs sheet, which is required, and an inputs sheet,
 * which is optional. It asks whether ICMS, ICMS-ST retained and DIFAL should be deducted from the
 * base, and has the user pick a rules workbook. It then loads the "PIS_COFINS" rules through
 * AuditoriaTributacao.LerRegras, extracts the items from each sheet, applies the rules to each
 * list in memory and writes a result workbook. Excel screen updating and calculation are switched
 * off for this work and restored in a finally block, while any exception is logged and shown in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using Microsoft.Win32;
using System.Windows.Forms;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        public static void Executar()
        {
            try
            {
                // app is dynamic, so every member access is resolved at runtime through COM late
                // binding, and a failing call raises an exception that reaches the outer catch.
                dynamic app = ExcelDnaUtil.Application;
                dynamic activeWorkbook = app.ActiveWorkbook;
                // Stopping here happens before any Excel setting is changed, so nothing needs
                // restoring.
                if (activeWorkbook == null)
                {
                    MessageBox.Show("Abra a pasta de trabalho contendo os dados dos XMLs para prosseguir.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // ============================================================
                // 1. LOCALIZAR AS PLANILHAS DE SAÍDAS (1) E ENTRADAS (0)
                // ============================================================
                dynamic wsSaidas = null;
                dynamic wsEntradas = null;

                foreach (dynamic sheet in activeWorkbook.Worksheets)
                {
                    // The Contains checks use uppercase tokens without accents, so they only match
                    // if NormalizarNome returns names in that form.
                    string sheetName = NormalizarNome(sheet.Name);

                    // A primeira planilha encontrada de cada tipo é a utilizada
                    if (wsSaidas == null && (sheetName.Contains("NFE_SAIDAS") || sheetName.Contains("NFE_SAIDA") || sheetName.Contains("SAIDAS") || sheetName.Contains("SAIDA")))
                        wsSaidas = sheet;
                    // The two checks are independent, so a single sheet whose normalized name
                    // contains both SAIDA and ENTRADA can fill both roles.
                    if (wsEntradas == null && (sheetName.Contains("NFE_ENTRADAS") || sheetName.Contains("NFE_ENTRADA") || sheetName.Contains("ENTRADAS") || sheetName.Contains("ENTRADA")))
                        wsEntradas = sheet;
                }

                // Only the outputs sheet is mandatory, and a missing inputs sheet simply leaves
                // the inputs list empty.
                if (wsSaidas == null)
                {
                    MessageBox.Show("Não foi encontrada nenhuma planilha de saídas (ex: 'NFe_Saidas' ou 'Saídas') na pasta ativa.\n\nPor favor, importe os XMLs de Saídas primeiro.", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // ============================================================
                // 2. PERGUNTA DE DEDUÇÃO DO TEMA 69 (EXCLUIR ICMS, ST RET E DIFAL)
                // ============================================================
                DialogResult respTema69 = MessageBox.Show(
                    "Deseja excluir o valor do ICMS, ICMS-ST Retido e DIFAL da base de cálculo do PIS e da COFINS (Tema 69 / Exclusão de Tributos)?\n\n" +
                    "• SIM: A base auditada deduzirá ICMS próprio, ICMS-ST Ret e DIFAL.\n" +
                    "• NÃO: A base auditada considerará o valor integral do item.",
                    "Exclusão de Tributos da Base de Cálculo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question
                );

                // Yes gives true and No gives false. The flag drives both rule application calls,
                // the result workbook and the final summary text.
                bool excluirTributosBase = (respTema69 == DialogResult.Yes);

                // ============================================================
                // 3. SELECIONAR PLANILHA DE TRIBUTAÇÃO (MATRIZ DE STATUS PIS/COFINS)
                // ============================================================
                string arquivoTributacao = null;
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Selecione a Tabela de Tributação / Matriz De-Para (PIS/COFINS)";
                    ofd.Filter = "Planilhas Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|Todos os Arquivos (*.*)|*.*";

                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        arquivoTributacao = ofd.FileName;
                    }
                    else
                    {
                        // Cancelling returns before screen updating or calculation mode are
                        // touched, so no restore step is skipped.
                        return; // Cancelado pelo usuário
                    }
                }

                // ============================================================
                // 4. OTIMIZAÇÃO DE PERFORMANCE DO EXCEL
                // ============================================================
                bool screenUpdatingOriginal = true;
                // Each COM property access has its own try so that one failure does not stop the
                // others. If the read fails, the default true is what gets restored later.
                try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }
                try { app.ScreenUpdating = false; } catch { }

                object calcOriginal = null;
                // If this read fails, calcOriginal stays null and the finally block leaves the
                // calculation mode as it is.
                try { calcOriginal = app.Calculation; } catch { }
                try { app.Calculation = -4135; } catch { } // xlCalculationManual

                // The lists are created outside the inner try so that the success message can
                // report their counts after the finally block.
                List<ItemXmlFiscal> itensSaidas = new List<ItemXmlFiscal>();
                List<ItemXmlFiscal> itensEntradas = new List<ItemXmlFiscal>();

                try
                {
                    // 1. Carregar regras de tributação PIS/COFINS da planilha selecionada
                    var regrasTributacao = AuditoriaTributacao.LerRegras(app, arquivoTributacao, "PIS_COFINS");

                    // 2. Ler os dados brutos de Saídas
                    itensSaidas = ExtrairItensDaPlanilha(wsSaidas, true);

                    // 3. Ler os dados brutos de Entradas (opcional, processado se houver planilha no workbook)
                    if (wsEntradas != null)
                    {
                        itensEntradas = ExtrairItensDaPlanilha(wsEntradas, false);
                    }

                    // Returning here still runs the finally block, which restores Excel settings,
                    // but it skips the success message.
                    if (itensSaidas.Count == 0 && itensEntradas.Count == 0)
                    {
                        MessageBox.Show("Nenhum registro com dados fiscais válidos foi identificado nas planilhas.\nVerifique se os cabeçalhos das colunas correspondem ao padrão gerado pelo sistema.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // 4. Calcular e preencher colunas de auditoria na memória
                    AplicarRegrasPadrao73(itensSaidas, regrasTributacao, excluirTributosBase);
                    // Rules are applied to the inputs only when rows were extracted, which avoids
                    // work on an empty list.
                    if (itensEntradas.Count > 0)
                    {
                        AplicarRegrasPadrao73(itensEntradas, regrasTributacao, excluirTributosBase);
                    }

                    // 5. Gerar resultados respectivos
                    GerarWorkbookResultado(itensSaidas, itensEntradas, app, excluirTributosBase);
                }
                finally
                {
                    // Restaura recalculo e tela no final da operação
                    try
                    {
                        if (calcOriginal != null)
                        {
                            app.Calculation = calcOriginal;
                        }
                    }
                    catch { }
                    try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                }

                // This line is reached only when the inner block ends without an early return or
                // exception. N0 prints the counts with culture-specific thousand separators, for
                // example 12,345.
                MessageBox.Show($"Auditoria e De/Para de PIS/COFINS concluído com sucesso!\n\nItens Saídas processados: {itensSaidas.Count:N0}\nItens Entradas processados: {itensEntradas.Count:N0}\nDedução ICMS/ST/DIFAL: {(excluirTributosBase ? "SIM" : "NÃO")}", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from the inner block arrive here only after its finally block has
                // restored the Excel settings.
                Logger.LogError(ex, "Erro em AuditoriaTributacaoXmlPisCofins.Executar");
                MessageBox.Show("Ocorreu um erro durante a auditoria: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
