/*
 * Turns the rows of a worksheet whose name starts with "Faltam_D100" into new 0150, D100, D101 and
 * D105 rows, and appends them to the Reg_0150, Reg_D100, Reg_D101 and Reg_D105 sheets. It first
 * builds two lookup maps from the Reg_0140 and Reg_D010 sheets. It then walks the source rows
 * once, filling four row lists and giving every new row an ID from one shared counter. Next it
 * passes each list to EscreverNaAba, which finds or creates the target sheet and writes the rows
 * as text below its last used row. Any exception is logged and shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public class InjetorD100
    {
        /// <summary>
        /// Works on the active workbook and sheet, so the user must select the source sheet first.
        /// With no active workbook, or fewer than two used rows, it returns without writing
        /// anything.
        /// </summary>
        public static void ExecutarInjecaoD100()
        {
            try
            {
                dynamic xlApp = ExcelDnaUtil.Application;

                dynamic wb = xlApp.ActiveWorkbook;
                if (wb == null) return;

                dynamic wsAtivo = wb.ActiveSheet;
                // A sheet with another name is still processed if the user answers Yes.
                if (!((string)wsAtivo.Name).StartsWith("Faltam_D100") && MessageBox.Show("A aba atual não parece ser a Planilha Padrão D100 (deve começar com 'Faltam_D100'). Deseja continuar?", "Atenção", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    return;

                // The last used row is the range's first row plus its row count minus one. A used
                // range starting at row 3 with 10 rows ends at row 12.
                int lastRowD100 = wsAtivo.UsedRange.Rows.Count + wsAtivo.UsedRange.Row - 1;
                int lastColD100 = wsAtivo.UsedRange.Columns.Count + wsAtivo.UsedRange.Column - 1;

                if (lastRowD100 < 2) return;

                // The read is widened to at least 37 columns so that the 1-based indexes used
                // below, up to column 37, stay in bounds even when the sheet is narrower.
                object[,] dadosD100 = wsAtivo.Range[wsAtivo.Cells[1, 1], wsAtivo.Cells[lastRowD100, Math.Max(lastColD100, 37)]].Value;

                // 1. Extrair o Código do Registro Pai (0150) mapeando a aba Reg_0100
                Dictionary<string, string> mapaCodReg_0150 = new Dictionary<string, string>();
                Dictionary<string, string> mapaD010 = new Dictionary<string, string>();
                // The ID counter starts at the larger of 800000 and the workbook's highest
                // existing ID. Each new row adds 10 before taking its ID, so with a base of 800000
                // the first row gets 800010.
                int lastRow0100 = Math.Max(800000, InjetorContribuicoes.ObterMaxIdRegistro(wb)); // Base dos IDs sequenciais gerados

                foreach (dynamic ws in wb.Worksheets)
                {
                    // Both sheets are read the same way: column 1 is the key and column 2 is the
                    // value, and rows missing either are skipped. A key seen twice keeps its first
                    // value. A sheet that fails to read is skipped silently, keeping whatever
                    // entries it had already added.
                    if ((string)ws.Name == "Reg_0140" || (string)ws.Name == "Reg_D010")
                    {
                        var mapa = (string)ws.Name == "Reg_0140" ? mapaCodReg_0150 : mapaD010;
                        try
                        {
                            int ultimaLinha0100 = ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1;
                            object[,] dados0100 = ws.Range[ws.Cells[1, 1], ws.Cells[ultimaLinha0100, 3]].Value;
                            for (int r = 2; r <= ultimaLinha0100; r++)
                            {
                                string idPai = dados0100[r, 1]?.ToString();
                                string codNat = dados0100[r, 2]?.ToString();
                                if (!string.IsNullOrEmpty(idPai) && !string.IsNullOrEmpty(codNat) && !mapa.ContainsKey(idPai))
                                {
                                    mapa[idPai] = codNat;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Listas para as saídas
                List<string[]> reg0150 = new List<string[]>();
                List<string[]> regD100 = new List<string[]>();
                List<string[]> regD101 = new List<string[]>();
                List<string[]> regD105 = new List<string[]>();

                HashSet<string> cod0150Criadas = new HashSet<string>();
                string registroPaiAnterior = "";
                string idRegistroD100Atual = "";

                for (int r = 2; r <= lastRowD100; r++)
                {
                    // A blank parent ID falls back to "1", and that value is used for the lookups
                    // and as the first field of every row built from this source row.
                    string idPai = dadosD100[r, 1]?.ToString() ?? ""; // ID_Pai original
                    if (string.IsNullOrEmpty(idPai)) 
                    {
                        idPai = "1"; 
                    }
                    // Parent IDs missing from a map get "0" in that field, not an error.
                    string codParticipanteInjetar = mapaCodReg_0150.ContainsKey(idPai) ? mapaCodReg_0150[idPai] : "0";
                    string codD010 = mapaD010.ContainsKey(idPai) ? mapaD010[idPai] : "0";

                    string regPaiAtual = dadosD100[r, 11]?.ToString() ?? ""; // REG
                    string codNatAtual = dadosD100[r, 4]?.ToString() ?? ""; // COD_NAT

                    // A row with both REG (column 11) and COD_NAT (column 4) blank is skipped
                    // entirely, including any D101 and D105 values it holds.
                    if (!string.IsNullOrEmpty(regPaiAtual) || !string.IsNullOrEmpty(codNatAtual))
                    {
                        // The key joins COD_NAT and REG with an underscore, for example "P01_123".
                        // Because it always contains "_", it never equals the initial empty
                        // string, so the first row to get here always opens a D100. That also
                        // ensures idRegistroD100Atual is set before any D101 or D105 refers to it.
                        string regPaiMatrizAtual = codNatAtual + "_" + regPaiAtual;

                        // Lógica do 0150
                        if (!string.IsNullOrEmpty(codNatAtual) && !cod0150Criadas.Contains(codNatAtual))
                        {
                            cod0150Criadas.Add(codNatAtual);
                            lastRow0100 += 10;
                            string[] l0150 = new string[]
                            {
                                idPai,
                                lastRow0100.ToString(),
                                codParticipanteInjetar,
                                "0150", // REG_FILHO
                                codNatAtual, // COD_PART
                                dadosD100[r, 5]?.ToString() ?? "", // NOME
                                "", // LIXO1
                                dadosD100[r, 6]?.ToString() ?? "", // CNPJ
                                "", // LIXO2
                                "", // LIXO3
                                "", // LIXO4
                                "", // LIXO5
                                "", // LIXO6
                                "", // LIXO7
                                "",
                                ""
                            };
                            reg0150.Add(l0150);
                        }

                        // Lógica do D100
                        if (regPaiMatrizAtual != registroPaiAnterior)
                        {
                            registroPaiAnterior = regPaiMatrizAtual;
                            lastRow0100 += 10;
                            idRegistroD100Atual = lastRow0100.ToString();

                            string[] lD100 = new string[]
                            {
                                idPai,
                                idRegistroD100Atual,
                                codD010,
                                "D100", // REG_FILHO
                                dadosD100[r, 2]?.ToString() ?? "",
                                dadosD100[r, 3]?.ToString() ?? "",
                                codNatAtual, // COD_NAT
                                dadosD100[r, 7]?.ToString() ?? "",
                                dadosD100[r, 8]?.ToString() ?? "",
                                dadosD100[r, 9]?.ToString() ?? "",
                                dadosD100[r, 10]?.ToString() ?? "",
                                regPaiAtual, // REG
                                dadosD100[r, 12]?.ToString() ?? "",
                                dadosD100[r, 13]?.ToString() ?? "",
                                dadosD100[r, 14]?.ToString() ?? "",
                                dadosD100[r, 15]?.ToString() ?? "",
                                dadosD100[r, 16]?.ToString() ?? "",
                                dadosD100[r, 17]?.ToString() ?? "",
                                dadosD100[r, 18]?.ToString() ?? "",
                                dadosD100[r, 19]?.ToString() ?? "",
                                dadosD100[r, 20]?.ToString() ?? "",
                                dadosD100[r, 21]?.ToString() ?? "",
                                dadosD100[r, 22]?.ToString() ?? "",
                                dadosD100[r, 23]?.ToString() ?? ""
                            };
                            regD100.Add(lD100);
                        }

                        // Extensões D101 e D105
                        string valorD101 = dadosD100[r, 24]?.ToString() ?? ""; // Coluna W (23) VALOR_D101
                        string valorD105 = dadosD100[r, 31]?.ToString() ?? ""; // Coluna AD (30) VALOR_D105

                        if (!string.IsNullOrEmpty(valorD101))
                        {
                            // Within one row the counter advances in a fixed order: 0150, D100,
                            // D101, D105. From a base of 800000, a row that creates all four gets
                            // 800010, 800020, 800030 and 800040.
                            lastRow0100 += 10;
                            string[] lD101 = new string[]
                            {
                                idPai,
                                lastRow0100.ToString(),
                                idRegistroD100Atual, // ID_Pai para o D101
                                "D101",
                                dadosD100[r, 25]?.ToString() ?? "", // IND_NAT_PIS_COFINS
                                dadosD100[r, 26]?.ToString() ?? "", // VL_ITEM_PIS
                                valorD101, // D_101
                                dadosD100[r, 27]?.ToString() ?? "", // Regra D101
                                dadosD100[r, 28]?.ToString() ?? "", // Dados 1
                                dadosD100[r, 29]?.ToString() ?? "", // Dados 2
                                dadosD100[r, 30]?.ToString() ?? ""  // Dados 3
                            };
                            regD101.Add(lD101);
                        }

                        if (!string.IsNullOrEmpty(valorD105))
                        {
                            lastRow0100 += 10;
                            string[] lD105 = new string[]
                            {
                                idPai,
                                lastRow0100.ToString(),
                                idRegistroD100Atual, // ID_Pai para o D105
                                "D105",
                                dadosD100[r, 32]?.ToString() ?? "", // IND_NAT_PIS_COFINS
                                dadosD100[r, 33]?.ToString() ?? "", // VL_ITEM_COFINS
                                valorD105, // D_105
                                dadosD100[r, 34]?.ToString() ?? "", // Regra D105
                                dadosD100[r, 35]?.ToString() ?? "", // Dados 1
                                dadosD100[r, 36]?.ToString() ?? "", // Dados 2
                                dadosD100[r, 37]?.ToString() ?? ""  // Dados 3
                            };
                            regD105.Add(lD105);
                        }
                    }
                }

                // 2. Gerar as abas de saída
                EscreverNaAba("Reg_0150", reg0150, wb);
                EscreverNaAba("Reg_D100", regD100, wb);
                EscreverNaAba("Reg_D101", regD101, wb);
                EscreverNaAba("Reg_D105", regD105, wb);

                MessageBox.Show("Registros D100 injetados com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The log entry keeps the full exception, while the user sees only its message.
                // Sheets written before the failure keep their new rows.
                Logger.LogError(ex, "Erro na Injeção do D100.");
                MessageBox.Show("Ocorreu um erro ao injetar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends the rows below the last used row of the named sheet, creating the sheet at the
        /// end of the workbook if no sheet has that name.
        /// </summary>
        private static void EscreverNaAba(string abaName, List<string[]> linhas, dynamic workbook)
        {
            // An empty list leaves the workbook unchanged and creates no sheet.
            if (linhas.Count == 0) return;

            dynamic wsAlvo = null;
            foreach (dynamic ws in workbook.Worksheets)
            {
                if (ws.Name == abaName) { wsAlvo = ws; break; }
            }

            if (wsAlvo == null)
            {
                // On a new sheet, row 1 gets the four shared ID and REG headers,
                // EscreverCabecalhoLayout is called with the sheet name, and columns A to AD of
                // that row are made bold.
                wsAlvo = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                wsAlvo.Name = abaName;
                wsAlvo.Cells[1, 1].Value = "ID_SPED";
                wsAlvo.Cells[1, 2].Value = "ID_Registro";
                wsAlvo.Cells[1, 3].Value = "ID_Pai";
                wsAlvo.Cells[1, 4].Value = "REG";
                EscreverCabecalhoLayout(wsAlvo, abaName);
                wsAlvo.Range[wsAlvo.Cells[1, 1], wsAlvo.Cells[1, 30]].Font.Bold = true;
            }

            int lastRow = wsAlvo.UsedRange.Rows.Count + wsAlvo.UsedRange.Row - 1;
            // The minimum of 1 keeps row 1 for headers, so data always starts at row 2 or lower.
            if (lastRow < 1) lastRow = 1;

            // The width comes from the first row. Every row in a list comes from the same array
            // layout, for example 24 fields for D100 and 11 for D101 and D105.
            int colCount = linhas[0].Length;
            // Copies the jagged rows into a 2-D block so they can be written in a single range
            // assignment instead of cell by cell.
            object[,] headerMatrix = new object[linhas.Count, colCount];
            for (int i = 0; i < linhas.Count; i++)
            {
                for (int j = 0; j < colCount; j++)
                {
                    headerMatrix[i, j] = linhas[i][j];
                }
            }

            int startRow = lastRow + 1;
            int endRow = lastRow + linhas.Count;

            dynamic startCell = wsAlvo.Cells[startRow, 1];
            dynamic endCell = wsAlvo.Cells[endRow, colCount];

            dynamic targetRange = wsAlvo.Range[startCell, endCell];
            // The text format is applied before the values, so strings such as "0150" keep their
            // leading zero and numeric-looking IDs are not turned into numbers.
            targetRange.NumberFormat = "@"; // Força as novas linhas também a serem textos limpos
            targetRange.Value = headerMatrix;
            
            wsAlvo.Columns.AutoFit();
        }
    }
}
