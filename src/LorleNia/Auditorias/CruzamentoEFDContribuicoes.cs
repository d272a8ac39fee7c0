/*
 * Adds expected PIS and COFINS figures to each item row of the NFe_Entradas sheet in the active
 * Excel workbook. The public entry point checks the license and then runs the work, which reads
 * the sheet, asks the user for a rule matrix workbook and loads its rules. Each item is matched to
 * a rule by NCM, item code, partner document, UF and CFOP, and a base is computed from the item's
 * values. Six result columns are written to the right of the existing data and then styled. Any
 * exception is logged and reported with one generic message.
 */
using System;
using static LorleNia.Auditorias.AuditoriaTributacao;
using System.Windows.Forms;
using ExcelDna.Integration;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoEFDContribuicoes
    {
        public static void ExecutarApuracaoAjustada()
        {
            // When the license check fails the method returns silently, and nothing is read or
            // written.
            if (!Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarApuracaoAjustadaLicenciado();
        }

        /// <summary>
        /// Performs no license check of its own, so callers reaching it directly bypass that gate.
        /// </summary>
        internal static void ExecutarApuracaoAjustadaLicenciado()
        {

            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic workbook = app.ActiveWorkbook;
                if (workbook == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // 1. Ler dados integrais do XML
                object[,] dadosXml = ObterDadosAba(workbook, "NFe_Entradas");
                // Without the source sheet the run stops before any dialog or write.
                if (dadosXml == null) { MessageBox.Show("Aba 'ImpNFe' não encontrada. Importe os XMLs primeiro.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // 2. Ler Regras da Planilha de Tributação
                string caminhoRegras = "";
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Arquivos Excel (*.xlsx;*.xls)|*.xlsx;*.xls";
                    ofd.Title = "Selecione a Planilha da Matriz de Tributação (De/Para)";
                    // Cancelling the dialog ends the run with the workbook untouched.
                    if (ofd.ShowDialog() == DialogResult.OK) caminhoRegras = ofd.FileName; else return;
                }

                List<RegraTributaria> regras = AuditoriaTributacao.LerRegras(app, caminhoRegras, "PIS_COFINS");
                // With no rules, every item would get an empty CST and zero rates, so the run
                // stops here before writing.
                if (regras.Count == 0) { MessageBox.Show("Nenhuma regra válida na matriz.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // 3. Mapear Colunas do XML (Lendo os títulos da linha 1)
                Dictionary<string, int> colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The loops below index the sheet data from 1 up to its lengths, and row 1 is
                // taken as the header row.
                int totalColunasXml = dadosXml.GetLength(1);
                for (int c = 1; c <= totalColunasXml; c++)
                {
                    string headerName = dadosXml[1, c]?.ToString()?.Trim() ?? "";
                    // Lookup ignores case and trimmed spaces, and blank headers are skipped. A
                    // header that appears twice maps to its last column.
                    if (!string.IsNullOrEmpty(headerName)) colMap[headerName] = c;
                }

                // 4. Definir Novas Colunas
                string[] newHeaders = {
                    "CST PIS/COFINS Esperado",
                    "Aliquota PIS Esperado",
                    "Aliquota COFINS Esperado",
                    "Base PIS/COFINS Esperada",
                    "PIS Esperado",
                    "COFINS Esperado"
                };

                // Holds the same number of rows as the sheet data. Row 0 carries the six headers
                // and sheet row r goes to array row r - 1, so the block lines up with sheet rows 1
                // to lastRow when written.
                object[,] resultArray = new object[dadosXml.GetLength(0), newHeaders.Length];
                for (int h = 0; h < newHeaders.Length; h++) resultArray[0, h] = newHeaders[h];

                // 5. Processamento Linha a Linha
                for (int r = 2; r <= dadosXml.GetLength(0); r++)
                {
                    // Returns an empty string when a header is absent or mapped beyond the data
                    // width, so missing columns act as empty values rather than throwing.
                    string getCol(string name)
                    {
                        if (!colMap.ContainsKey(name) || colMap[name] > totalColunasXml) return "";
                        return dadosXml[r, colMap[name]]?.ToString() ?? "";
                    }

                    // Visão da Nota (Saída/Entrada)
                    string visaoNota = "ENTRADA"; // itens da aba NFe_Entradas

                    string cnpjEmit = getCol("Emit. CNPJ/CPF").Replace(".", "").Replace("-", "").Replace("/", "");
                    string ufDest = getCol("Dest. CNPJ/CPF").Replace(".", "").Replace("-", "").Replace("/", "");
                    // With visaoNota fixed to ENTRADA, the partner is always the emitter, using
                    // its document with punctuation removed and the emitter UF. The destination
                    // branches are not reached here.
                    string papelNotaParceiro = (visaoNota == "ENTRADA") ? cnpjEmit : ufDest;
                    string ufParceiro = (visaoNota == "ENTRADA") ? getCol("Emit. UF") : getCol("Dest. UF");

                    // Extrai Código, CFOP e NCM do Item
                    string codigoItem = getCol("Item. Código");
                    string ncm = getCol("Item. NCM").Replace(".", "");
                    string cfop = getCol("Item. CFOP");

                    // A null result means no rule matched. The fallbacks below then give an empty
                    // CST and rates of "0".
                    RegraTributaria regraEncontrada = EncontrarRegra(regras, ncm, codigoItem, papelNotaParceiro, visaoNota, ufParceiro, cfop);

                    string cstEsperado = regraEncontrada?.CST_PIS ?? "";
                    string aliqPIS = regraEncontrada?.Aliquota_PIS ?? "0";
                    string aliqCOF = regraEncontrada?.Aliquota_COFINS ?? "0";

                    // Fórmula da Base de Cálculo: (vProd + vFrete + vSeg - vDesc + vOutro) - (vICMS + vICMSSTRet + vICMSUFDest)
                    double vProd = ParseDouble(getCol("Item. vProd"));
                    double vFrete = ParseDouble(getCol("Item. vFrete"));
                    double vSeg = ParseDouble(getCol("Item. vSeg"));
                    double vDesc = ParseDouble(getCol("Item. vDesc"));
                    double vOutro = ParseDouble(getCol("Item. vOutro"));

                    double vICMS = ParseDouble(getCol("ICMS. vICMS"));
                    double vICMSSTRet = ParseDouble(getCol("ICMS. vICMSSTRet"));
                    double vICMSUFDest = ParseDouble(getCol("ICMS. vICMSUFDest"));

                    // Example: vProd 100, vFrete 10, vSeg 0, vDesc 5, vOutro 0, vICMS 18 and no ST
                    // or UFDest gives (100 + 10 + 0 - 5 + 0) - 18 = 87.
                    double vBC = (vProd + vFrete + vSeg - vDesc + vOutro) - (vICMS + vICMSSTRet + vICMSUFDest);
                    // A base below zero, for example when ICMS exceeds the gross value, is clamped
                    // to 0, so no negative tax is produced.
                    if (vBC < 0) vBC = 0;

                    double valPIS = ParseDouble(aliqPIS);
                    double valCOF = ParseDouble(aliqCOF);

                    // Rates are treated as percentages. A base of 87 at a PIS rate of 1.65 gives
                    // 87 × 1.65 / 100 = 1.4355.
                    double vlrPIS = vBC * valPIS / 100.0;
                    double vlrCOF = vBC * valCOF / 100.0;

                    int outRow = r - 1;
                    resultArray[outRow, 0] = cstEsperado;
                    resultArray[outRow, 1] = valPIS;
                    resultArray[outRow, 2] = valCOF;
                    resultArray[outRow, 3] = vBC;
                    resultArray[outRow, 4] = vlrPIS;
                    resultArray[outRow, 5] = vlrCOF;
                }

                // 6. Gravar na Planilha
                dynamic wsDados = workbook.Sheets["NFe_Entradas"];
                int lastRow = dadosXml.GetLength(0);
                // Results start in the first column after the last column of the sheet data, so
                // existing columns are not overwritten.
                int startColNum = totalColunasXml + 1;
                int totalColunasFinais = totalColunasXml + newHeaders.Length;

                dynamic resultRange = wsDados.Range[wsDados.Cells[1, startColNum], wsDados.Cells[lastRow, totalColunasFinais]];
                // Writing the whole array in one assignment fills the block in a single call
                // instead of one call per cell.
                resultRange.Value = resultArray;

                // Formatação Profissional
                int corEscura = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
                int corDestaque = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#00E599"));
                int corZebra = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#F8FAFC"));
                int corBorda = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#CBD5E1"));
                int corBranca = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                // Formatação de CST, Percentuais e Valores Financeiros
                dynamic cstRange = wsDados.Range[wsDados.Cells[2, startColNum], wsDados.Cells[lastRow, startColNum]];
                dynamic aliqRange = wsDados.Range[wsDados.Cells[2, startColNum + 1], wsDados.Cells[lastRow, startColNum + 2]];
                dynamic valuesRange = wsDados.Range[wsDados.Cells[2, startColNum + 3], wsDados.Cells[lastRow, totalColunasFinais]];
                // The CST column is formatted as text, so codes keep their exact characters. Rates
                // get two decimals and amounts an accounting-style format.
                cstRange.NumberFormat = "@";
                aliqRange.NumberFormat = "0.00";
                valuesRange.NumberFormat = "_-* #,##0.00_-;-* #,##0.00_-;_-* \"-\"??_-;_-@_-";

                // Cabeçalho dos Resultados
                dynamic newHeaders_Range = wsDados.Range[wsDados.Cells[1, startColNum], wsDados.Cells[1, totalColunasFinais]];
                newHeaders_Range.Interior.Color = corDestaque; // Verde Fintech / Destaque
                newHeaders_Range.Font.Color = corEscura; // Texto Escuro
                newHeaders_Range.Font.Bold = true;
                newHeaders_Range.Font.Name = "Segoe UI";
                newHeaders_Range.Font.Size = 10;
                newHeaders_Range.VerticalAlignment = -4108;

                // Estilo do Cabeçalho Original
                dynamic oldHeaderRange = wsDados.Range[wsDados.Cells[1, 1], wsDados.Cells[1, totalColunasXml]];
                oldHeaderRange.Interior.Color = corEscura;
                oldHeaderRange.Font.Color = corBranca;
                oldHeaderRange.Font.Bold = true;
                oldHeaderRange.Font.Name = "Segoe UI";
                oldHeaderRange.Font.Size = 10;
                oldHeaderRange.VerticalAlignment = -4108;

                wsDados.Rows[1].RowHeight = 26;

                // Corpo dos Resultados
                dynamic bodyRange = wsDados.Range[wsDados.Cells[1, startColNum], wsDados.Cells[lastRow, totalColunasFinais]];
                bodyRange.Font.Name = "Segoe UI";
                bodyRange.Font.Size = 9.5;
                bodyRange.Borders.Color = corBorda;

                // Linhas zebradas
                for (int row = 2; row <= lastRow; row++)
                {
                    wsDados.Rows[row].RowHeight = 20; // Altura de linha elegante

                    // Only odd sheet rows (3, 5, 7 and so on) are shaded, and only within the new
                    // result columns. Row 1 stays as the header.
                    if (row % 2 == 1) // Linhas ímpares com fundo cinza clean
                    {
                        dynamic zebraRange = wsDados.Range[wsDados.Cells[row, startColNum], wsDados.Cells[row, totalColunasFinais]];
                        zebraRange.Interior.Color = corZebra;
                    }
                }

                // Dividindo a Área (Freeze Panes) na linha 2
                try
                {
                    wsDados.Tab.Color = corEscura;
                    // Splitting at row 1 before freezing keeps the header row fixed while
                    // scrolling. Any failure in this block is ignored so the column sizing and
                    // success message still run.
                    wsDados.Application.ActiveWindow.SplitRow = 1;
                    wsDados.Application.ActiveWindow.FreezePanes = true;
                    wsDados.Application.ActiveWindow.DisplayGridLines = true;
                }
                catch { }

                // AutoFit runs first, so the loop below can clamp its widths afterwards.
                wsDados.Columns.AutoFit();

                // AutoFit com Largura Mínima de 12 e Máxima de 45
                for (int c = 1; c <= totalColunasFinais; c++)
                {
                    // Each column is kept between 12 and 45 wide. For example, an auto-fitted
                    // width of 8 becomes 12 and one of 60 becomes 45.
                    if (wsDados.Columns[c].ColumnWidth < 12)
                        wsDados.Columns[c].ColumnWidth = 12;
                    if (wsDados.Columns[c].ColumnWidth > 45)
                        wsDados.Columns[c].ColumnWidth = 45;
                }

                MessageBox.Show("Cruzamento XML (De/Para) concluído com sucesso!", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The exception details go only to the log, and the user sees a generic error
                // message.
                Utils.Logger.LogError(ex, "Erro no Cruzamento EFD Contribuições XML");
                MessageBox.Show("Ocorreu um erro. Verifique o log.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
