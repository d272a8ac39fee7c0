using System;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        public static void ExecutarApuracao()
        {
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarApuracaoLicenciado();
        }

        internal static void ExecutarApuracaoLicenciado()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic workbook = app.ActiveWorkbook;

            if (workbook == null)
            {
                MessageBox.Show("Nenhuma planilha ativa encontrada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool screenUpdating = app.ScreenUpdating;
            var originalCalculation = app.Calculation;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation = -4135; // xlCalculationManual

                Logger.LogInfo("Iniciando Apuração Completa do Bloco M (PIS e COFINS)...");
                ExecutarApuracaoEmMemoria(workbook, exibirMensagem: true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no ApuradorBlocoM.");
                MessageBox.Show("Ocorreu um erro ao recalcular o Bloco M: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                app.ScreenUpdating = screenUpdating;
                app.Calculation = originalCalculation;
            }
        }

        private static dynamic ObterOuCriarPlanilha(dynamic wb, string nome)
        {
            try 
            {
                dynamic ws = wb.Worksheets[nome];
                // Limpa a planilha para reescrever os dados fresquinhos
                ws.Cells.Clear(); 
                return ws;
            }
            catch
            {
                dynamic novaPlanilha = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                novaPlanilha.Name = nome;
                return novaPlanilha;
            }
        }

#if false // repeat of LorleNia/Auditorias/ApuradorBlocoM.cs ExecutarApuracaoEmMemoria (this one needs LorleNia.Db.DbManager, which no file has)
        private static void ExecutarApuracaoEmMemoria(object workbook, bool exibirMensagem = true)
        {
            dynamic wb = workbook;
            dynamic app = wb.Application;
            bool screenUpdating = app.ScreenUpdating;
            var originalCalculation = app.Calculation;

            using (var conn = LorleNia.Db.DbManager.GetConnection())
            {
                try
                {
                    app.ScreenUpdating = false;
                    app.Calculation = -4135; // xlCalculationManual

                    Logger.LogInfo("Iniciando Apuração Completa do Bloco M (PIS e COFINS)...");

                    string nomeAba = "Bloco M - Apuração (Zerada)";
                    dynamic wsZerados = ObterOuCriarPlanilha(wb, nomeAba);

                    // Formatação Base
                    wsZerados.Range("A1").Value = "Bloco M - Apuração DACON (Utilizando Saldos Zerados e Alíquotas dos Produtos)";
                    wsZerados.Range("A1").Font.Bold = true;

                    // Cabeçalho da Apuração
                    wsZerados.Cells[3, 1] = "CNPJ / CPF";
                    wsZerados.Cells[3, 2] = "Nr Doc. (NFe)";
                    wsZerados.Cells[3, 3] = "Vlr. Item (Venda)";
                    wsZerados.Cells[3, 4] = "CST Original";
                    wsZerados.Cells[3, 5] = "Aliquota (NCM)";
                    wsZerados.Cells[3, 6] = "PIS Devido";
                    wsZerados.Cells[3, 7] = "COFINS Devido";
                    wsZerados.Cells[3, 8] = "Status Apuração";

                    var cmd = conn.CreateCommand() as SqliteCommand;
                    cmd.CommandText = @"
                                        -- Etapa 1: Consolidar subquery de SAÍDAS com apuração
                                        WITH SaidasConsolidadas AS (
                                            SELECT 
                                                NF.cnpj_cpf,
                                                NF.numero as nfe,
                                                S.valor_total_item as vlr_item,
                                                S.cst_pis,
                                                S.aliquota_pis as aliq_pis,
                                                S.valor_pis as pis_dev,
                                                S.cst_cofins,
                                                S.aliquota_cofins as aliq_cofins,
                                                S.valor_cofins as cofins_dev
                                            FROM tb_nf_saidas_itens S
                                            JOIN tb_nf_saidas NF ON S.nf_id = NF.id
                                        ),

                                        -- Etapa 2: Consolidar subquery de ENTRADAS que recuperam PIS/COFINS (alíquota > 0)
                                        EntradasPisCofins AS (
                                            SELECT
                                                0 as vlr_item_14,
                                                0 as pis_dev_14,
                                                0 as cofins_dev_14
                                            WHERE 0
                                        )

                                        -- Etapa 3: Consolidar UNION ALL: SAÍDAS + ENTRADAS
                                        SELECT 
                                            SC.cnpj_cpf AS cnpj_cpf,
                                            SC.nfe AS nfe,
                                            SC.vlr_item AS vlr_item,
                                            SC.cst_pis AS cst_pis,
                                            SC.aliq_pis AS aliq_pis,
                                            SC.pis_dev AS pis_dev,
                                            SC.cst_cofins AS cst_cofins,
                                            SC.aliq_cofins AS aliq_cofins,
                                            SC.cofins_dev AS cofins_dev
                                        FROM SaidasConsolidadas SC
                                        WHERE (SC.pis_dev > 0 OR SC.cofins_dev > 0)
                                        
                                        UNION ALL
                                        
                                        SELECT 
                                            '' AS cnpj_cpf,
                                            '' AS nfe,
                                            EC.vlr_item_14 AS vlr_item,
                                            '' AS cst_pis,
                                            0.0 AS aliq_pis,
                                            EC.pis_dev_14 AS pis_dev,
                                            '' AS cst_cofins,
                                            0.0 AS aliq_cofins,
                                            EC.cofins_dev_14 AS cofins_dev
                                        FROM EntradasPisCofins EC
                                    ";

                    using (var reader = cmd.ExecuteReader())
                    {
                        int row = 4;

                        while (reader.Read())
                        {
                            // Campos compilados pela query
                            string cpfCnpj = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            string nfe     = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            double itemVal = reader.IsDBNull(2) ? 0.0 : reader.GetDouble(2);
                            
                            string orig_pis   = reader.IsDBNull(3) ? "" : reader.GetString(3);
                            double aliqPis    = reader.IsDBNull(4) ? 0.0 : reader.GetDouble(4);
                            double pisDevido  = reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5);

                            string orig_cof     = reader.IsDBNull(6) ? "" : reader.GetString(6);
                            double aliqCofins   = reader.IsDBNull(7) ? 0.0 : reader.GetDouble(7);
                            double cofinsDevido = reader.IsDBNull(8) ? 0.0 : reader.GetDouble(8);

                            wsZerados.Cells[row, 1] = cpfCnpj;
                            wsZerados.Cells[row, 2] = nfe;
                            wsZerados.Cells[row, 3] = itemVal;
                            wsZerados.Cells[row, 4] = $"{orig_pis} / {orig_cof}";
                            wsZerados.Cells[row, 5] = $"{aliqPis}%";
                            
                            wsZerados.Cells[row, 6] = pisDevido;
                            wsZerados.Cells[row, 7] = cofinsDevido;
                            wsZerados.Cells[row, 8] = "Calculado Devido Original";
                            row++;
                        }
                        
                        wsZerados.Columns.AutoFit();

                        if (exibirMensagem)
                        {
                            MessageBox.Show("Apuração do Bloco M recalculada efetivamente e lista gravada na aba: " + nomeAba, "Apuração Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                finally
                {
                    conn.Close();
                    app.ScreenUpdating = screenUpdating;
                    app.Calculation = originalCalculation;
                }
            }
        }
#endif
    }
}
