/*
 * Adds a new worksheet to the active workbook, or to a new workbook if none is open, and turns it
 * into a blank, styled template for one of four record types. The tipo argument picks the header
 * columns and the sheet-name prefix. The method then writes the header row, formats it, sets every
 * header column to text, freezes the first row and bounds the column widths. It reports the result
 * in a message box, and any exception is logged and shown in a message box instead of reaching the
 * caller.
 */
using System;
using System.Drawing;
using ExcelDna.Integration;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public class GeradorPlanilhaPadrao
    {
        public static void ExecutarGeracao(string tipo)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook ?? app.Workbooks.Add();
                // A new sheet is added on every call, before the tipo is checked, so a call that
                // later fails still leaves this sheet in the workbook.
                dynamic ws = wb.Worksheets.Add();

                // If tipo is not one of the four handled values, cabecalho stays null and nomeAba
                // stays empty; the steps below that use them throw, and control moves to the catch
                // block.
                string[] cabecalho = null;
                string nomeAba = "";

                if (tipo == "C100")
                {
                    // The HHmmss suffix keeps the names of runs made at different seconds apart; a
                    // run at 14:05:09 names the sheet "Faltam_no_Contrib_140509".
                    nomeAba = "Faltam_no_Contrib_" + DateTime.Now.ToString("HHmmss");
                    cabecalho = new string[] {
                        "ID_SPED", "REG_NOTA", "CHV_NFE", "IND_OPER", "IND_EMIT", "COD_PART", "COD_MOD", "COD_SIT", "SER", "NUM_DOC", 
                        "DT_DOC", "DT_ENT", "VL_DOC", "IND_PGTO", "VL_DESC_NF", "VL_ABAT_NT", "VL_MERC", "VL_OUT_DA", "VL_BC_ICMS_NF", "VL_ICMS_NF", 
                        "VL_BC_ICMS_ST_NF", "VL_ICMS_ST_NF", "VL_IPI_NF", "VL_PIS_NF", "VL_COFINS_NF", "VL_PIS_ST_NF", "VL_COFINS_ST_NF",
                        "NOME", "COD_PAIS", "CNPJ", "CPF", "IE", "COD_MUN", "SUFRAMA", "END", "NUM", "COMPL", "BAIRRO",
                        "COD_ITEM", "DESCR_ITEM", "COD_BARRA", "COD_ANT_ITEM", "UNID_INV", "TIPO_ITEM", "COD_NCM", "EX_IPI", "COD_GEN", "COD_LST", "ALIQ_ICMS_PROD",
                        "REG_ITEM", "NUM_ITEM", "DESCR_COMPL", "QTD", "UNID", "VL_ITEM", "VL_DESC_ITEM", "IND_MOV",
                        "CST_ICMS", "CFOP", "COD_NAT", "VL_BC_ICMS", "ALIQ_ICMS", "VL_ICMS", "VL_BC_ICMS_ST", "ALIQ_ST", "VL_ICMS_ST",
                        "IND_APUR", "CST_IPI", "COD_ENQ", "VL_BC_IPI", "ALIQ_IPI", "VL_IPI",
                        "CST_PIS", "VL_BC_PIS", "ALIQ_PIS", "QUANT_BC_PIS", "ALIQ_PIS_QUANT", "VL_PIS",
                        "CST_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "QUANT_BC_COFINS", "ALIQ_COFINS_QUANT", "VL_COFINS",
                        "COD_CTA", "DESCR_UNID"
                    };
                }
                else if (tipo == "A100")
                {
                    nomeAba = "Faltam_A100_" + DateTime.Now.ToString("HHmmss");
                    cabecalho = new string[] {
                        "ID_SPED", "IND_OPER", "NUM_DOC", "DT_DOC", "CNPJ_PRESTADOR", "NOME_PRESTADOR", "VL_DOC",
                        "CST_PIS", "VL_BC_PIS", "ALIQ_PIS", "VL_PIS", "CST_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "VL_COFINS", "NAT_BC_CRED", "COD_CTA"
                    };
                }
                else if (tipo == "D100")
                {
                    nomeAba = "Faltam_D100_" + DateTime.Now.ToString("HHmmss");
                    cabecalho = new string[] {
                        "ID_SPED", "IND_OPER", "IND_EMIT", "COD_PART", "NOME_PART", "CNPJ_PART", "COD_MOD", "COD_SIT", "SER", "SUB", "NUM_DOC",
                        "CHV_CTE", "DT_DOC", "DT_A_P", "TIPO_CT_E", "CHV_CTE_REF", "VL_DOC", "VL_DESC", "IND_FRT", "VL_SERV", "VL_BC_ICMS", "VL_ICMS", "VL_NT",
                        "CST_PIS", "IND_NAT_FRT", "VL_ITEM", "NAT_BC_CRED", "VL_BC_PIS", "ALIQ_PIS", "VL_PIS",
                        "CST_COFINS", "IND_NAT_FRT_COFINS", "VL_ITEM_COFINS", "NAT_BC_CRED_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "VL_COFINS"
                    };
                }
                else if (tipo == "F100")
                {
                    nomeAba = "Faltam_F100_" + DateTime.Now.ToString("HHmmss");
                    cabecalho = new string[] {
                        "ID_SPED", "IND_OPER", "COD_PART", "NOME_PART", "CNPJ_PART", "COD_ITEM", "DESCR_ITEM", "DT_OPER", "VL_OPER",
                        "CST_PIS", "VL_BC_PIS", "ALIQ_PIS", "VL_PIS", "CST_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "VL_COFINS",
                        "NAT_BC_CRED", "IND_ORIG_CRED", "COD_CTA", "COD_CCUS", "DESC_DOC_OPER"
                    };
                }

                ws.Name = nomeAba;

                int qtd = cabecalho.Length;
                // The header goes into a 1×qtd two-dimensional array so that a single Value
                // assignment can write the whole row in one call to Excel.
                object[,] matrizCabecalho = new object[1, qtd];
                for (int i = 0; i < qtd; i++)
                {
                    matrizCabecalho[0, i] = cabecalho[i];
                }

                // Cores do cabeçalho
                int corHeaderFundo = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#0B251F"));
                // ToOle turns each colour into the OLE colour integer that Excel's Color
                // properties accept.
                int corHeaderBorda = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#CBD5E1")); 
                int corHeaderFonte = System.Drawing.ColorTranslator.ToOle(Color.White);

                ws.Rows[1].RowHeight = 26;

                // Covers row 1 from column 1 to column qtd, one cell for each header name.
                dynamic rangeCabecalho = ws.Range[ws.Cells[1, 1], ws.Cells[1, qtd]];
                
                rangeCabecalho.Value = matrizCabecalho;
                rangeCabecalho.Font.Bold = true;
                rangeCabecalho.Font.Name = "Segoe UI";
                rangeCabecalho.Font.Size = 10;
                rangeCabecalho.Font.Color = corHeaderFonte;
                rangeCabecalho.Interior.Color = corHeaderFundo;
                rangeCabecalho.VerticalAlignment = -4108; // xlCenter
                rangeCabecalho.Borders.Color = corHeaderBorda;

                // Formatar como Texto
                dynamic rangeCNPJCPF = ws.Range[ws.Cells[1, 1], ws.Cells[1, qtd]].EntireColumn;
                // EntireColumn widens the header range to whole columns, so data typed in later is
                // stored as text too. This keeps leading zeros in values such as CNPJ, CPF or
                // codes.
                rangeCNPJCPF.NumberFormat = "@"; // Texto

                // Cor da aba e congelar a primeira linha
                try {
                    // These settings act on the Excel window and sheet tab, so a failure here is
                    // swallowed and the template is still finished. ActiveWindow shows the new
                    // sheet, because Worksheets.Add activates the sheet it creates.
                    ws.Tab.Color = corHeaderFundo;
                    // SplitRow must be set to 1 before FreezePanes so that only the header row
                    // stays locked.
                    ws.Application.ActiveWindow.SplitRow = 1; ws.Application.ActiveWindow.FreezePanes = true;
                    ws.Application.ActiveWindow.DisplayGridLines = true;
                } catch { }

                // AutoFit sizes columns to their content, which at this point is only the header
                // text.
                ws.Columns.AutoFit();
                
                // The width of each header column is clamped to 12–45: a width of 8 from AutoFit
                // becomes 12, and a width of 60 becomes 45.
                for (int c = 1; c <= qtd; c++) {
                    if (ws.Columns[c].ColumnWidth < 12) ws.Columns[c].ColumnWidth = 12; 
                    if (ws.Columns[c].ColumnWidth > 45) ws.Columns[c].ColumnWidth = 45;
                }

                MessageBox.Show($"Planilha Padrão {tipo} gerada com sucesso! Você pode preencher os dados.", "Sucesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The exception is logged first, so the full details are kept even though the user
                // sees only ex.Message.
                Utils.Logger.LogError(ex, "Erro ao gerar planilha padrão.");
                MessageBox.Show($"Ocorreu um erro ao gerar a planilha: {ex.Message}", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
