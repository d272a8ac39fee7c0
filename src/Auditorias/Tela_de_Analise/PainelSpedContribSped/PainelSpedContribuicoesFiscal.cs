/*
 * Turns PIS/COFINS adjustment sheets from the open workbook and item lines from SPED Fiscal text
 * files into NotaItem rows appended to a shared list. ProcessarAjustesGerais reads each adjustment
 * sheet through ObterDadosAba and signs each value by its adjustment indicator. For the M215 and
 * M615 sheets it also computes tax from a rate table built from M210 or M610. ProcessarSpedFiscal
 * first collects the access keys already in the list, then streams each chosen file, caching
 * participant and product names so later C100 and C170 lines can be resolved, and adds only
 * documents whose key is not yet present. Both methods only append to the list they receive, so
 * the caller decides the order in which sources accumulate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// Appends one NotaItem per qualifying row of the four adjustment sheets; dict010 supplies
        /// the CNPJ_Matriz text and dict0500 the account description.
        /// </summary>
        private static void ProcessarAjustesGerais(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, List<NotaItem> itens)
        {
            Action<string, bool, bool> processAdj = (sheetName, isPIS, isCredit) =>
            {
                // When ObterDadosAba returns null the sheet is skipped and nothing is added for
                // it.
                object[,] inD = ObterDadosAba(workbook, sheetName);
                if (inD == null) return;
                
                // PIS sheets take rates from Reg_M210 and COFINS sheets from Reg_M610; if that
                // sheet is missing, the map stays empty and every outgoing row gets rate "0".
                object[,] regM = ObterDadosAba(workbook, isPIS ? "Reg_M210" : "Reg_M610");
                Dictionary<string, string> aliqMap = new Dictionary<string, string>();
                if (regM != null)
                {
                    // Indexing is 1-based, and row 1 is treated as a header, so data starts at row
                    // 2.
                    for (int r = 2; r <= regM.GetLength(0); r++)
                    {
                        string cod = regM.GetLength(1) >= 1 ? regM[r, 1]?.ToString()?.Trim() ?? "" : "";
                        string cst = regM.GetLength(1) >= 2 ? regM[r, 2]?.ToString()?.Trim() ?? "" : "";
                        int mColD = -1;
                        // The loop does not break, so the last of the first five cells starting
                        // with "M" becomes the anchor; for example, an anchor in column 3 puts the
                        // rate in column 10.
                        for(int cIdx=1; cIdx<=Math.Min(5, regM.GetLength(1)); cIdx++)
                            if (regM[r, cIdx]?.ToString().StartsWith("M") == true) mColD = cIdx;
                        if (mColD != -1)
                        {
                            string alq = regM.GetLength(1) >= mColD + 7 ? regM[r, mColD + 7]?.ToString() ?? "" : "";
                            string key = cod + "|" + cst;
                            // Rows with a blank CST are ignored, and a later row with the same
                            // code|CST key overwrites the earlier rate.
                            if (!string.IsNullOrEmpty(cst)) aliqMap[key] = alq;
                        }
                    }
                }

                int rows = inD.GetLength(0);
                int cols = inD.GetLength(1);
                // Each data row is placed relative to its own "M" anchor, so rows with different
                // numbers of leading columns still line up.
                for (int r = 2; r <= rows; r++)
                {
                    string cod010 = cols >= 1 ? inD[r, 1]?.ToString()?.Trim() ?? "" : "";
                    string nrLan = cols >= 2 ? inD[r, 2]?.ToString()?.Trim() ?? "" : "";
                    string cod0500 = cols >= 3 ? inD[r, 3]?.ToString()?.Trim() ?? "" : "";

                    int mColD = -1;
                    for(int cIdx=1; cIdx<=Math.Min(5, cols); cIdx++)
                        if (inD[r, cIdx]?.ToString().StartsWith("M") == true) mColD = cIdx;

                    if (mColD != -1)
                    {
                        // Offsets are measured from the anchor: indicator at anchor+1, value at
                        // +2, credit/adjustment code at +5, account at +7. For example, anchor 4
                        // reads columns 5, 6, 9 and 11.
                        int rIdx = mColD - 1;
                        string reg = cols >= 2 + rIdx ? inD[r, 2 + rIdx]?.ToString() ?? "" : "";
                        string valorStr = cols >= 3 + rIdx ? inD[r, 3 + rIdx]?.ToString() ?? "" : "";
                        string codigoCredLanc = cols >= 6 + rIdx ? inD[r, 6 + rIdx]?.ToString() ?? "" : "";
                        string contaContabil = "";
                        // Only the M215/M615 sheets carry an account column; for the others
                        // contaContabil stays empty.
                        if (sheetName.Contains("215") || sheetName.Contains("615"))
                        {
                            contaContabil = cols >= 8 + rIdx ? inD[r, 8 + rIdx]?.ToString() ?? "" : "";
                        }
                        
                        bool isSaida = sheetName.Contains("215") || sheetName.Contains("615");
                        string es = isSaida ? "Saída" : "Entrada";
                        
                        // Only indicator "0" or "1" is kept; any other value drops the row even
                        // though an anchor was found.
                        if (reg != "0" && reg != "1") continue;
                        
                        // An unparsable value becomes 0.0. Indicator "0" forces a negative sign
                        // and "1" a positive one, so "-200" with indicator "1" becomes 200.
                        var val = ParseToDouble(valorStr);
                        double valor = (val is double dv) ? dv : 0.0;
                        if (reg == "0") valor = -Math.Abs(valor);
                        else valor = Math.Abs(valor);

                        // F2 formatting uses the current culture, so the decimal separator follows
                        // the machine's settings.
                        string valorFmt = valor.ToString("F2");
                        
                        // The lookup uses cod0500 as the key into dict010; a missing key leaves
                        // CNPJ_Matriz empty.
                        string namePart = dict010.ContainsKey(cod0500) ? dict010[cod0500] : "";
                        
                        string descConta = dict0500.ContainsKey(contaContabil) ? dict0500[contaContabil] : "";
                        // Without an account, or without a description for it, the
                        // credit/adjustment code is shown as the description instead.
                        if (string.IsNullOrEmpty(descConta) || string.IsNullOrEmpty(contaContabil))
                        {
                            descConta = codigoCredLanc;
                        }

                        var item = new NotaItem()
                        {
                            Tipo = sheetName.Replace("Reg_", ""),
                            ID = nrLan,
                            EntradaSaida = es,
                            CNPJ_Matriz = namePart,
                            ContaContabil = contaContabil,
                            DescricaoConta = descConta,
                            DescricaoProduto = codigoCredLanc
                        };

                        if (isSaida)
                        {
                            // The key combines columns 1 and 3 of the row and is matched against
                            // the code|CST keys of the rate map; when nothing matches, the rate
                            // "0" yields a computed tax of 0.00.
                            string key = cod010 + "|" + cod0500; 
                            string aliq = aliqMap.ContainsKey(key) ? aliqMap[key] : "0";
                            double baseC = valor;
                            var aliqVal = ParseToDouble(aliq);
                            double aliqD = (aliqVal is double dvAliq) ? dvAliq : 0.0; 
                            // The rate is a percentage. For example, base 1000 with rate "1.65"
                            // gives 1000 × 1.65 / 100 = 16.50.
                            double valCalc = (baseC * aliqD) / 100.0;

                            if (isPIS)
                            {
                                item.Base_PIS = baseC.ToString("F2");
                                item.Aliquota_PIS = aliq;
                                item.Valor_PIS = valCalc.ToString("F2");
                            }
                            else
                            {
                                item.Base_COFINS = baseC.ToString("F2");
                                item.Aliquota_COFINS = aliq;
                                item.Valor_COFINS = valCalc.ToString("F2");
                            }
                        }
                        else
                        {
                            // Rows from the incoming sheets carry the signed value both in Valor
                            // and in the tax-specific field, with no base or rate.
                            item.Valor = valorFmt;
                            if (isPIS)
                                item.Valor_PIS = valorFmt;
                            else
                                item.Valor_COFINS = valorFmt;
                        }
                        itens.Add(item);
                    }
                }
            };

            // The sheets are processed in this order, so rows from M110, then M510, M215 and M615
            // are appended one after another.
            processAdj("Reg_M110", true, true);
            processAdj("Reg_M510", false, true);
            processAdj("Reg_M215", true, false);
            processAdj("Reg_M615", false, false);
        }

        private static void ProcessarSpedFiscal(List<NotaItem> itens)
        {
            try
            {
                // The key set is built once, before any file is read; documents added during this
                // run are not added to it.
                HashSet<string> chavesContribuicoes = new HashSet<string>(
                    itens.Where(x => !string.IsNullOrEmpty(x.ChaveAcesso)).Select(x => x.ChaveAcesso)
                );

                using (var ofd = new OpenFileDialog())
                {
                    ofd.Multiselect = true;
                    ofd.Filter = "Arquivos TXT (*.txt)|*.txt";
                    ofd.Title = "Selecione o(s) arquivo(s) SPED Fiscal (.txt)";
                    // Cancelling the dialog returns without reading any file or changing the list.
                    if (ofd.ShowDialog() != DialogResult.OK) return;

                    foreach (string file in ofd.FileNames)
                    {
                        // The files are decoded as ISO-8859-1, so accented names and descriptions
                        // are read as Latin-1 text.
                        using (var reader = new StreamReader(file, Encoding.GetEncoding("ISO-8859-1")))
                        {
                            // The participant and product caches are rebuilt for each file and
                            // filled as lines are read, so a 0150 or 0200 line only helps the
                            // C100/C170 lines that come after it.
                            Dictionary<string, string> fornecedores = new Dictionary<string, string>();
                            string line;

                            Dictionary<string, (string desc, string ncm)> produtos = new Dictionary<string, (string desc, string ncm)>();
                            
                            string curIndOper = "";
                            string curCodPart = "";
                            string curNumDoc = "";
                            string curDataDoc = "";
                            string curValorDoc = "";
                            string curChave = "";
                            bool curHasItems = false;

                            // The lambda captures the current-document variables and emits a
                            // header-only C100 row when the document has a key, the key is not
                            // already in the list, and no C170 row was added for it.
                            Action flushC100 = () => {
                                if (!string.IsNullOrEmpty(curChave) && !chavesContribuicoes.Contains(curChave) && !curHasItems) {
                                    string fName = fornecedores.ContainsKey(curCodPart) ? fornecedores[curCodPart] : curCodPart;
                                    // Only register the C100 if there are no C170 items for it.
                                    itens.Add(new NotaItem() {
                                        Tipo = "C100", EntradaSaida = (curIndOper == "0" ? "Entrada" : "Saída"),
                                        Data = curDataDoc, NF = curNumDoc, ChaveAcesso = curChave,
                                        Nome = fName, Valor = curValorDoc, OrigemDado = "SPED Fiscal (Omissão)"
                                    });
                                }
                            };

                            while ((line = reader.ReadLine()) != null)
                            {
                                // Lines begin with a pipe, so d[0] is empty and d[1] holds the
                                // register code.
                                string[] d = line.Split('|');
                                if (d.Length < 3) continue;

                                string reg = d[1];
                                if (reg == "0150")
                                {
                                    // Maps participant code to name; a repeated code overwrites
                                    // the earlier name.
                                    if (d.Length > 3) fornecedores[d[2]] = d[3];
                                }
                                else if (reg == "0200")
                                {
                                    if (d.Length > 3) {
                                        string cod = d[2];
                                        string descr = d[3];
                                        string ncm = d.Length > 8 ? d[8] : "";
                                        produtos[cod] = (descr, ncm);
                                    }
                                }
                                else if (reg == "C100")
                                {
                                    // The previous document is flushed before its fields are
                                    // overwritten by the new header.
                                    flushC100();
                                    // The header fields are taken from these positions: key from
                                    // d[9], operation indicator from d[2], participant from d[4],
                                    // number from d[8], date from d[10] and total from d[12].
                                    curChave = d.Length > 9 ? d[9] : "";
                                    curIndOper = d.Length > 2 ? d[2] : "";
                                    curCodPart = d.Length > 4 ? d[4] : "";
                                    curNumDoc = d.Length > 8 ? d[8] : "";
                                    curDataDoc = d.Length > 10 ? d[10] : "";
                                    curValorDoc = d.Length > 12 ? d[12] : ""; 
                                    curHasItems = false;
                                }
                                else if (reg == "C170") 
                                {
                                    // A C170 that appears before any C100, or whose document key
                                    // is empty or already known, is ignored.
                                    if (!string.IsNullOrEmpty(curChave) && !chavesContribuicoes.Contains(curChave))
                                    {
                                        curHasItems = true;
                                        // When the participant has no cached 0150 name, its code
                                        // is used as the name.
                                        string fName = fornecedores.ContainsKey(curCodPart) ? fornecedores[curCodPart] : curCodPart;
                                        
                                        string codProd = d.Length > 3 ? d[3] : "";
                                        string descProd = "";
                                        string ncmProd = "";
                                        if (produtos.ContainsKey(codProd)) {
                                            descProd = produtos[codProd].desc;
                                            ncmProd = produtos[codProd].ncm;
                                        }
                                        
                                        // All values are stored as the raw text from the file;
                                        // nothing is parsed or reformatted.
                                        itens.Add(new NotaItem() {
                                            Tipo = "C170", EntradaSaida = (curIndOper == "0" ? "Entrada" : "Saída"),
                                            Data = curDataDoc, NF = curNumDoc, ChaveAcesso = curChave,
                                            Nome = fName, CodigoProduto = codProd, DescricaoProduto = descProd, NCM = ncmProd,
                                            CFOP = d.Length > 11 ? d[11] : "",
                                            Valor = d.Length > 7 ? d[7] : "",
                                            ValorICMS = d.Length > 15 ? d[15] : "",
                                            ValorICMS_ST = d.Length > 18 ? d[18] : "",
                                            ValorIPI = d.Length > 24 ? d[24] : "",
                                            CST_PIS = d.Length > 25 ? d[25] : "",
                                            Base_PIS = d.Length > 26 ? d[26] : "",
                                            Aliquota_PIS = d.Length > 27 ? d[27] : "",
                                            Valor_PIS = d.Length > 30 ? d[30] : "",
                                            CST_COFINS = d.Length > 31 ? d[31] : "",
                                            Base_COFINS = d.Length > 32 ? d[32] : "",
                                            Aliquota_COFINS = d.Length > 33 ? d[33] : "",
                                            Valor_COFINS = d.Length > 36 ? d[36] : "",
                                            ContaContabil = d.Length > 37 ? d[37] : "",
                                            OrigemDado = "SPED Fiscal (Omissão)"
                                        });
                                    }
                                }
                            }
                            // Flushes the last document of the file, which no following C100 would
                            // trigger.
                            flushC100();
                        }
                    }
                }
            } catch (Exception ex)
            {
                // The error is only logged; rows appended before the failure remain in the list.
                Utils.Logger.LogError(ex, "Erro ao processar SPED Fiscal txt");
            }
        }
    }
}
