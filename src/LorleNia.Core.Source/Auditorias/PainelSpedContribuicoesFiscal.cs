/*
 * Builds a new Excel workbook from the given items through the Excel-DNA host application. Items
 * are split by their EntradaSaida text into an entries sheet and an exits sheet, and the full list
 * feeds GerarAbaApuracao. Leftover default sheets are then removed and the first sheet activated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using System.Windows.Forms;
using LorleNia.Utils;
using System.Linq.Expressions;

using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// Items whose EntradaSaida is neither exactly "Entrada" nor "Saída" (case and accent
        /// sensitive) land on neither sheet but still reach GerarAbaApuracao.
        /// </summary>
        private static void GerarRelatorioExcel(List<NotaItem> dados)
        {
            try
            {
                dynamic xlApp = ExcelDnaUtil.Application;
                // Late-bound COM calls, so a bad member name fails only at runtime and is caught
                // below.
                dynamic wb = xlApp.Workbooks.Add();

                // Entradas
                var entradas = dados.Where(d => d.EntradaSaida == "Entrada").ToList();

                // Saídas
                var saidas = dados.Where(d => d.EntradaSaida == "Saída").ToList();

                PreencherAba(wb, entradas, "Entradas");
                PreencherAba(wb, saidas, "Saídas");

                // Apuração
                GerarAbaApuracao(wb, dados, "Entradas");

                // Remover planilhas padrão
                try { wb.Sheets["Planilha1"].Delete(); } catch { }
                // Each delete has its own try, so a missing sheet name does not skip the remaining
                // deletes.
                try { wb.Sheets["Plan1"].Delete(); } catch { }
                try { wb.Sheets["Sheet1"].Delete(); } catch { }

                // Selecionar primeira aba
                try { wb.Sheets[1].Activate(); } catch { }

                MessageBox.Show("Painel de Auditoria gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Failures are logged first, then shown to the user with the exception message.
                Logger.LogError(ex, "Erro ao gerar relatorio no Excel");
                MessageBox.Show("Erro ao gerar relatorio no Excel: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
