/*
 * Builds NotaItem entries from workbook sheets named after SPED registers (F130, F150, F550, M110,
 * M510, M215, M615) and from NFe XML import sheets, appending them to a shared list, and
 * recomputes PIS/COFINS bases for C170 items. Every sheet comes from ObterDadosAba as a grid
 * indexed from 1 whose first row is a header, and a sheet it returns null for is skipped without
 * error. The F and M readers look up the CNPJ in dict010, the period date in dict0000 (formatted
 * by FormatDataSped) and the account description in dict0500, falling back to "" when a key is
 * absent. ProcessarXml only pairs XML rows with items already in the list when it is called, and
 * ProcessarBaseEntradasC170 only rewrites C170 items already present, so both depend on the SPED
 * readers having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Adds one entrada item per data row of Reg_F130: Valor comes from column 10, the
        /// PIS/COFINS fields from columns 14 to 21, the account from 22 and the description from
        /// 24; columns 4 to 9, 11 to 13 and 23 are not read.
        /// </summary>
        private static void ProcessarF130(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, Dictionary<string, string> dict0000, List<NotaItem> itens)
        {
            var f130Data = ObterDadosAba(workbook, "Reg_F130");
            if (f130Data == null)
                return;

            int tF130Rows = f130Data.GetLength(0);
            int tF130Cols = f130Data.GetLength(1);

            // Starts at 2 to skip the header row, and the bound is inclusive because the grid is
            // indexed from 1, as the column reads starting at 1 show.
            for (int i = 2; i <= tF130Rows; i++)
            {
                // Columns 1 to 3 hold the record id, the row id and the parent id; an empty cell
                // becomes "".
                string f130_ID_SPED = f130Data[i, 1]?.ToString() ?? "";
                string f130_ID = f130Data[i, 2]?.ToString() ?? "";
                string f130_ID_PAI = f130Data[i, 3]?.ToString() ?? "";
                // Each later column is read only if the sheet is at least that wide, so a narrower
                // sheet yields "" for those fields instead of an index error.
                string f130_VL_BC_CONT = tF130Cols >= 10 ? (f130Data[i, 10]?.ToString() ?? "") : "";
                string f130_CST_PIS = tF130Cols >= 14 ? (f130Data[i, 14]?.ToString() ?? "") : "";
                string f130_VL_BC_PIS = tF130Cols >= 15 ? (f130Data[i, 15]?.ToString() ?? "") : "";
                string f130_ALIQ_PIS = tF130Cols >= 16 ? (f130Data[i, 16]?.ToString() ?? "") : "";
                string f130_VL_PIS = tF130Cols >= 17 ? (f130Data[i, 17]?.ToString() ?? "") : "";
                string f130_CST_COFINS = tF130Cols >= 18 ? (f130Data[i, 18]?.ToString() ?? "") : "";
                string f130_VL_BC_COFINS = tF130Cols >= 19 ? (f130Data[i, 19]?.ToString() ?? "") : "";
                string f130_ALIQ_COFINS = tF130Cols >= 20 ? (f130Data[i, 20]?.ToString() ?? "") : "";
                string f130_VL_COFINS = tF130Cols >= 21 ? (f130Data[i, 21]?.ToString() ?? "") : "";
                string f130_COD_CTA = tF130Cols >= 22 ? (f130Data[i, 22]?.ToString() ?? "") : "";
                string f130_DESCR_PROD = tF130Cols >= 24 ? (f130Data[i, 24]?.ToString() ?? "") : "";

                // The parent id keys dict010 for the CNPJ, while the date below is looked up in
                // dict0000 by the record's own first-column id.
                string cat_f130_CNPJ_Matriz = dict010.ContainsKey(f130_ID_PAI) ? dict010[f130_ID_PAI] : "";
                
                // Add F130
                itens.Add(new NotaItem
                {
                    Tipo = "F130",
                    ID_SPED = f130_ID_SPED,
                    ID = f130_ID,
                    EntradaSaida = "Entrada",
                    Data = dict0000.ContainsKey(f130_ID_SPED)? FormatDataSped(dict0000[f130_ID_SPED]) :"",
                    CNPJ_Matriz = cat_f130_CNPJ_Matriz,
                    Valor = f130_VL_BC_CONT,
                    CST_PIS = f130_CST_PIS,
                    Base_PIS = f130_VL_BC_PIS,
                    Aliquota_PIS = f130_ALIQ_PIS,
                    Valor_PIS = f130_VL_PIS,
                    CST_COFINS = f130_CST_COFINS,
                    Base_COFINS = f130_VL_BC_COFINS,
                    Aliquota_COFINS = f130_ALIQ_COFINS,
                    Valor_COFINS = f130_VL_COFINS,
                    ContaContabil = f130_COD_CTA,
                    DescricaoConta = dict0500.ContainsKey(f130_COD_CTA) ? dict0500[f130_COD_CTA] : "",
                    DescricaoProduto = f130_DESCR_PROD
                });
            }
        }

        /// <summary>
        /// Follows the same flow as ProcessarF130 with the Reg_F150 layout: Valor comes from column
        /// 8, and the item is marked as entrada.
        /// </summary>
        private static void ProcessarF150(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, Dictionary<string, string> dict0000, List<NotaItem> itens)
        {
            var f150Data = ObterDadosAba(workbook, "Reg_F150");
            if (f150Data == null)
                return;

            int tF150Rows = f150Data.GetLength(0);
            int tF150Cols = f150Data.GetLength(1);

            for (int i = 2; i <= tF150Rows; i++)
            {
                string f150_ID_SPED = f150Data[i, 1]?.ToString() ?? "";
                string f150_ID = f150Data[i, 2]?.ToString() ?? "";
                string f150_ID_PAI = f150Data[i, 3]?.ToString() ?? "";
                string f150_VL_BC_EST = tF150Cols >= 8 ? (f150Data[i, 8]?.ToString() ?? "") : "";
                
                string f150_CST_PIS = tF150Cols >= 10 ? (f150Data[i, 10]?.ToString() ?? "") : "";
                // Column 9 feeds both this PIS base and the COFINS base read further down, so both
                // bases always hold the same text.
                string f150_VL_BC_PIS = tF150Cols >= 9 ? (f150Data[i, 9]?.ToString() ?? "") : "";
                
                string f150_ALIQ_PIS = tF150Cols >= 11 ? (f150Data[i, 11]?.ToString() ?? "") : "";
                string f150_VL_PIS = tF150Cols >= 12 ? (f150Data[i, 12]?.ToString() ?? "") : "";
                string f150_CST_COFINS = tF150Cols >= 13 ? (f150Data[i, 13]?.ToString() ?? "") : "";
                string f150_VL_BC_COFINS = tF150Cols >= 9 ? (f150Data[i, 9]?.ToString() ?? "") : "";
                
                string f150_ALIQ_COFINS = tF150Cols >= 14 ? (f150Data[i, 14]?.ToString() ?? "") : "";
                string f150_VL_COFINS = tF150Cols >= 15 ? (f150Data[i, 15]?.ToString() ?? "") : "";
                
                // The account code comes from column 17 and the product description from column
                // 16, so their width guards differ by one.
                string f150_COD_CTA = tF150Cols >= 17 ? (f150Data[i, 17]?.ToString() ?? "") : "";
                string f150_DESCR_PROD = tF150Cols >= 16 ? (f150Data[i, 16]?.ToString() ?? "") : "";

                string cat_f150_CNPJ_Matriz = dict010.ContainsKey(f150_ID_PAI) ? dict010[f150_ID_PAI] : "";

                // Add F150
                itens.Add(new NotaItem
                {
                    Tipo = "F150",
                    ID_SPED = f150_ID_SPED,
                    ID = f150_ID,
                    EntradaSaida = "Entrada",
                    Data = dict0000.ContainsKey(f150_ID_SPED)? FormatDataSped(dict0000[f150_ID_SPED]) :"",
                    CNPJ_Matriz = cat_f150_CNPJ_Matriz,
                    Valor = f150_VL_BC_EST,
                    CST_PIS = f150_CST_PIS,
                    Base_PIS = f150_VL_BC_PIS,
                    Aliquota_PIS = f150_ALIQ_PIS,
                    Valor_PIS = f150_VL_PIS,
                    CST_COFINS = f150_CST_COFINS,
                    Base_COFINS = f150_VL_BC_COFINS,
                    Aliquota_COFINS = f150_ALIQ_COFINS,
                    Valor_COFINS = f150_VL_COFINS,
                    ContaContabil = f150_COD_CTA,
                    DescricaoConta = dict0500.ContainsKey(f150_COD_CTA) ? dict0500[f150_COD_CTA] : "",
                    DescricaoProduto = f150_DESCR_PROD
                });
            }
        }

        /// <summary>
        /// Reads Reg_F550 the same way but marks items as saída and also carries the CFOP from
        /// column 17; columns 4, 7, 12 and 16 are not read.
        /// </summary>
        private static void ProcessarF550(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, Dictionary<string, string> dict0000, List<NotaItem> itens)
        {
            var f550Data = ObterDadosAba(workbook, "Reg_F550");
            if (f550Data == null)
                return;

            int tF550Rows = f550Data.GetLength(0);
            int tF550Cols = f550Data.GetLength(1);

            for (int i = 2; i <= tF550Rows; i++)
            {
                string f550_ID_SPED = f550Data[i, 1]?.ToString() ?? "";
                string f550_ID = f550Data[i, 2]?.ToString() ?? "";
                string f550_ID_PAI = f550Data[i, 3]?.ToString() ?? "";
                
                string f550_VL_BASE = tF550Cols >= 5 ? (f550Data[i, 5]?.ToString() ?? "") : "";
                string f550_CST_PIS = tF550Cols >= 6 ? (f550Data[i, 6]?.ToString() ?? "") : "";
                string f550_VL_BC_PIS = tF550Cols >= 8 ? (f550Data[i, 8]?.ToString() ?? "") : "";
                string f550_ALIQ_PIS = tF550Cols >= 9 ? (f550Data[i, 9]?.ToString() ?? "") : "";
                string f550_VL_PIS = tF550Cols >= 10 ? (f550Data[i, 10]?.ToString() ?? "") : "";
                string f550_CST_COFINS = tF550Cols >= 11 ? (f550Data[i, 11]?.ToString() ?? "") : "";
                string f550_VL_BC_COFINS = tF550Cols >= 13 ? (f550Data[i, 13]?.ToString() ?? "") : "";
                string f550_ALIQ_COFINS = tF550Cols >= 14 ? (f550Data[i, 14]?.ToString() ?? "") : "";
                string f550_VL_COFINS = tF550Cols >= 15 ? (f550Data[i, 15]?.ToString() ?? "") : "";
                string f550_COD_CTA = tF550Cols >= 18 ? (f550Data[i, 18]?.ToString() ?? "") : "";
                string f550_DESCR_PROD = tF550Cols >= 19 ? (f550Data[i, 19]?.ToString() ?? "") : "";
                
                string f550_CFOP = tF550Cols >= 17 ? (f550Data[i, 17]?.ToString() ?? "") : "";

                string cat_f550_CNPJ_Matriz = dict010.ContainsKey(f550_ID_PAI) ? dict010[f550_ID_PAI] : "";

                // Add F550
                itens.Add(new NotaItem
                {
                    Tipo = "F550",
                    ID_SPED = f550_ID_SPED,
                    ID = f550_ID,
                    EntradaSaida = "Saída",
                    Data = dict0000.ContainsKey(f550_ID_SPED)? FormatDataSped(dict0000[f550_ID_SPED]) :"",
                    CNPJ_Matriz = cat_f550_CNPJ_Matriz,
                    Valor = f550_VL_BASE,
                    CFOP = f550_CFOP,
                    CST_PIS = f550_CST_PIS,
                    Base_PIS = f550_VL_BC_PIS,
                    Aliquota_PIS = f550_ALIQ_PIS,
                    Valor_PIS = f550_VL_PIS,
                    CST_COFINS = f550_CST_COFINS,
                    Base_COFINS = f550_VL_BC_COFINS,
                    Aliquota_COFINS = f550_ALIQ_COFINS,
                    Valor_COFINS = f550_VL_COFINS,
                    ContaContabil = f550_COD_CTA,
                    DescricaoConta = dict0500.ContainsKey(f550_COD_CTA) ? dict0500[f550_COD_CTA] : "",
                    DescricaoProduto = f550_DESCR_PROD
                });
            }
        }

        /// <summary>
        /// Turns adjustment rows of the M110 and M510 sheets (entrada) and the M215 and M615 sheets
        /// (saída) into items through one lambda that captures the workbook, the three dictionaries
        /// and the output list.
        /// </summary>
        private static void ProcessarAjustesGerais(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, Dictionary<string, string> dict0000, List<NotaItem> itens)
        {
            // The second argument chooses both the rate sheet (M210 or M610) and whether the PIS
            // or the COFINS fields of each item are filled.
            Action<string, bool, bool> processRegEspecial = (sheetName, isPIS, isCredit) => {
                var data = ObterDadosAba(workbook, sheetName);
                if (data == null) return;

                // The rate map is rebuilt on each call; if its sheet is absent, the map stays
                // empty and every saída adjustment gets rate "0".
                var mapData = ObterDadosAba(workbook, isPIS ? "Reg_M210" : "Reg_M610");
                var mapDescricoes = new Dictionary<string, string>();
                if (mapData != null)
                {
                    for (int i = 2; i <= mapData.GetLength(0); i++)
                    {
                        string reg = (mapData.GetLength(1) >= 1) ? mapData[i, 1]?.ToString()?.Trim() ?? "" : "";
                        string cod = (mapData.GetLength(1) >= 2) ? mapData[i, 2]?.ToString()?.Trim() ?? "" : "";
                        int offset = -1;
                        // The offset is the last of the first five columns (fewer if the sheet is
                        // narrower) whose text starts with "M"; the loop does not stop at a match,
                        // so later matches overwrite earlier ones.
                        for (int j = 1; j <= Math.Min(5, mapData.GetLength(1)); j++) {
                            if ((mapData[i, j]?.ToString().StartsWith("M") ?? false)) { offset = j; }
                        }

                        if (offset != -1) {
                            // The map value is taken seven columns right of that "M" column; with
                            // "M" in column 1 it is column 8. Rows with an empty code are not
                            // stored, and a repeated key keeps the last row's value.
                            string desc = mapData.GetLength(1) >= offset + 7 ? (mapData[i, offset + 7]?.ToString() ?? "") : "";
                            // The key joins columns 1 and 2 of the rate sheet, while the lookup
                            // further down joins columns 1 and 3 of the adjustment sheet.
                            string key = reg + "|" + cod;
                            if (!string.IsNullOrEmpty(cod)) mapDescricoes[key] = desc;
                        }
                    }
                }

                int tRows = data.GetLength(0);
                int tCols = data.GetLength(1);

                for (int i = 2; i <= tRows; i++)
                {
                    string m_reg = (tCols >= 1) ? data[i, 1]?.ToString()?.Trim() ?? "" : "";
                    string m_id = (tCols >= 2) ? data[i, 2]?.ToString()?.Trim() ?? "" : "";
                    string m_cod = (tCols >= 3) ? data[i, 3]?.ToString()?.Trim() ?? "" : "";

                    // The same "M" scan locates the fields of the adjustment row; rows with no "M"
                    // in the first five columns produce nothing.
                    int colOffset = -1;
                    for (int j = 1; j <= Math.Min(5, tCols); j++) {
                        if ((data[i, j]?.ToString().StartsWith("M") ?? false)) { colOffset = j; }
                    }

                    if (colOffset != -1)
                    {
                        // Fields are read relative to the "M" column: with "M" in column 1 (offset
                        // 0) the indicator is column 2, the amount column 3, the CST text column 6
                        // and the account column 8; with "M" in column 3 they shift to 4, 5, 8 and
                        // 10.
                        int offset = colOffset - 1;
                        string cat_ind_aj = tCols >= 2 + offset ? (data[i, 2 + offset]?.ToString() ?? "") : "";
                        string vl_aj = tCols >= 3 + offset ? (data[i, 3 + offset]?.ToString() ?? "") : "";
                        string cst_aj = tCols >= 6 + offset ? (data[i, 6 + offset]?.ToString() ?? "") : "";
                        string cta_aj = "";
                        // Only M215/M615 read an account; for M110/M510 cta_aj stays "", so the
                        // fallback below always sets their account description to cst_aj.
                        if (sheetName.Contains("215") || sheetName.Contains("615"))
                        {
                            cta_aj = tCols >= 8 + offset ? (data[i, 8 + offset]?.ToString() ?? "") : "";
                        }

                        // M215/M615 são sempre SAÍDA.
                        // M110/M510 são sempre ENTRADA.
                        bool isSaida = sheetName.Contains("215") || sheetName.Contains("615");
                        string eSdesc = isSaida ? "Saída" : "Entrada";

                        // Only indicators "0" and "1" produce an item; any other value, including
                        // an empty cell, drops the row.
                        if (cat_ind_aj == "0" || cat_ind_aj == "1")
                        {
                            // The sign comes from the indicator, not from the sheet: with "0" both
                            // 150 and -150 become -150, and with "1" both become 150. An amount
                            // that ParseToDouble does not turn into a double counts as 0.
                            double vlBase = ParseToDouble(vl_aj) is double d ? d : 0;
                            if (cat_ind_aj == "0") vlBase = -Math.Abs(vlBase);
                            else vlBase = Math.Abs(vlBase);

                            string vlAjFmt = vlBase.ToString("F2");
                            // The CNPJ is looked up by the row's second column, not by a parent id
                            // as in the F readers.
                            string cnpj = dict010.ContainsKey(m_id) ? dict010[m_id] : "";
                            string contaDesc = dict0500.ContainsKey(cta_aj) ? dict0500[cta_aj] : "";
                            
                            // Se a descrição não for encontrada (ex: conta vazia ou não cadastrada), usa a mesma informação da descrição do produto
                            if (string.IsNullOrEmpty(contaDesc) || string.IsNullOrEmpty(cta_aj))
                                contaDesc = cst_aj;
                                
                            // Tipo drops the "Reg_" prefix, e.g. "M215", and the date key is the
                            // trimmed first column, the same value as ID_SPED.
                            var item = new NotaItem
                            {
                                Tipo = sheetName.Replace("Reg_", ""),
                                ID_SPED = m_reg,
                                ID = m_id,
                                EntradaSaida = eSdesc,
                                CNPJ_Matriz = cnpj,
                                ContaContabil = cta_aj,
                                DescricaoConta = contaDesc,
                                DescricaoProduto = cst_aj,
                                Data = dict0000.ContainsKey(data[i,1]?.ToString()?.Trim() ?? "") ? FormatDataSped(dict0000[data[i,1]?.ToString()?.Trim() ?? ""]) : ""
                            };

                            // For saída, the signed amount becomes the base, the rate comes from
                            // the map under register|code, and the value is base × rate / 100: 200
                            // at "1.65" gives 3.30. Valor is left unset here.
                            if (isSaida)
                            {
                                string aliqAj = mapDescricoes.ContainsKey(m_reg + "|" + m_cod) ? mapDescricoes[m_reg + "|" + m_cod] : "0";
                                double baseOriginal = vlBase;
                                double aliqAjVal = ParseToDouble(aliqAj) is double a ? a : 0;
                                double valorAjCalculo = (baseOriginal * (double)aliqAjVal) / 100;

                                if (isPIS) {
                                    item.Base_PIS = baseOriginal.ToString("F2");
                                    item.Aliquota_PIS = aliqAj;
                                    item.Valor_PIS = valorAjCalculo.ToString("F2");
                                }
                                else {
                                    item.Base_COFINS = baseOriginal.ToString("F2");
                                    item.Aliquota_COFINS = aliqAj;
                                    item.Valor_COFINS = valorAjCalculo.ToString("F2");
                                }
                            }
                            else
                            {
                                // For entrada, the signed amount goes to Valor and to either
                                // Valor_PIS or Valor_COFINS, while base and rate stay unset.
                                item.Valor = vlAjFmt;
                                if (isPIS) item.Valor_PIS = vlAjFmt;
                                else item.Valor_COFINS = vlAjFmt;
                            }
                            
                            itens.Add(item);
                        }
                    }
                }
            };

            // Call order fixes the append order: M110 and M510 entries come before M215 and M615
            // entries.
            processRegEspecial("Reg_M110", true, true);
            processRegEspecial("Reg_M510", false, true);
            processRegEspecial("Reg_M215", true, false);
            processRegEspecial("Reg_M615", false, false);
        }

        /// <summary>
        /// Both wrappers differ only in the sheet read and the direction stamped on items created
        /// from unmatched notes.
        /// </summary>
        private static void ProcessarXmlSaidas(dynamic wb, List<NotaItem> itens, bool usarDePara) => ProcessarXml(wb, "NFe_Saidas", "Saída", itens, usarDePara);

        private static void ProcessarXmlEntradas(dynamic wb, List<NotaItem> itens, bool usarDePara) => ProcessarXml(wb, "NFe_Entradas", "Entrada", itens, usarDePara);

        // Cruza os itens das abas do importador de XML com os itens do SPED (por chave e ordem do item):
        // enriquece os que existem e acrescenta como "XML" os das notas ausentes no SPED
        private static void ProcessarXml(dynamic wb, string aba, string entradaSaida, List<NotaItem> itens, bool usarDePara)
        {
            object[,] dados = ObterDadosAba(wb, aba);
            if (dados == null) return;

            // Maps each header text to its column; empty headers are ignored, and for a duplicated
            // header the first column wins.
            var col = new Dictionary<string, int>();
            for (int c = 1; c <= dados.GetLength(1); c++)
            {
                string h = dados[1, c]?.ToString() ?? "";
                if (h != "" && !col.ContainsKey(h)) col[h] = c;
            }
            // Returns "" for a header that is not present, formats DateTime cells as dd/MM/yyyy,
            // and otherwise returns the trimmed text.
            string V(int r, string h) => !col.TryGetValue(h, out int c) ? "" : dados[r, c] is DateTime dt ? dt.ToString("dd/MM/yyyy") : dados[r, c]?.ToString()?.Trim() ?? "";

            // Built once before the loop from items that pass vg and have an access key, grouped
            // per key in list order; items created in this call are never added to it.
            var porChave = itens.Where(i => vg(i.Tipo) && !string.IsNullOrEmpty(i.ChaveAcesso))
                .GroupBy(i => i.ChaveAcesso).ToDictionary(g => g.Key, g => g.ToList());
            var posicao = new Dictionary<string, int>();

            for (int r = 2; r <= dados.GetLength(0); r++)
            {
                string chave = V(r, "Chave NFe");
                if (string.IsNullOrEmpty(chave)) continue;

                NotaItem item;
                if (porChave.TryGetValue(chave, out var doSped))
                {
                    // The nth XML row of a key is paired with the nth SPED item of that key: with
                    // 3 rows and 2 items, the third row is skipped entirely, ICMS fields included.
                    int n = posicao.TryGetValue(chave, out int p) ? p : 0;
                    posicao[chave] = n + 1;
                    if (n >= doSped.Count) continue;
                    item = doSped[n];
                }
                else
                {
                    // A note absent from the SPED gets a new item per row, since porChave is not
                    // updated; the CNPJ is the recipient for saídas and the issuer for entradas.
                    item = new NotaItem
                    {
                        Tipo = "XML", OrigemDado = "XML (" + aba + ")", EntradaSaida = entradaSaida, ChaveAcesso = chave,
                        Data = V(r, "Emissão"), NF = V(r, "Número"),
                        CNPJ = FormatCNPJ(V(r, entradaSaida == "Saída" ? "Dest. CNPJ/CPF" : "Emit. CNPJ/CPF")),
                        CodigoProduto = V(r, "Item. Código"), DescricaoProduto = V(r, "Item. Descrição"), NCM = V(r, "Item. NCM"),
                        CodigoBarra = V(r, "Item. EAN"), CFOP = V(r, "Item. CFOP"), Valor = V(r, "Item. vProd"),
                        ValorICMS = V(r, "ICMS. vICMS"), ValorICMS_ST = V(r, "ICMS. vICMSST"), ValorIPI = V(r, "IPI. vIPI"),
                        CST_PIS = V(r, "PIS. CST"), Base_PIS = V(r, "PIS. vBC"), Aliquota_PIS = V(r, "PIS. pPIS"), Valor_PIS = V(r, "PIS. vPIS"),
                        CST_COFINS = V(r, "COFINS. CST"), Base_COFINS = V(r, "COFINS. vBC"), Aliquota_COFINS = V(r, "COFINS. pCOFINS"), Valor_COFINS = V(r, "COFINS. vCOFINS")
                    };
                    itens.Add(item);

                    // Applies only to items created from XML rows: it saves the original
                    // PIS/COFINS bases and values, sets the base to vProd minus vICMS (floored at
                    // 0), and recomputes the values; 1000 and 180 give base 820, and with a PIS
                    // rate of 1.65 the value is 13.53.
                    if (usarDePara)
                    {
                        item.Base_PIS_Orig = item.Base_PIS; item.Valor_PIS_Orig = item.Valor_PIS;
                        item.Base_COFINS_Orig = item.Base_COFINS; item.Valor_COFINS_Orig = item.Valor_COFINS;
                        double novaBase = Math.Max(0, ParseDoubleSafe(item.Valor) - ParseDoubleSafe(item.ValorICMS));
                        item.Base_PIS = novaBase.ToString("F2");
                        item.Base_COFINS = novaBase.ToString("F2");
                        item.Valor_PIS = (novaBase * ParseDoubleSafe(item.Aliquota_PIS) / 100).ToString("F2");
                        item.Valor_COFINS = (novaBase * ParseDoubleSafe(item.Aliquota_COFINS) / 100).ToString("F2");
                    }
                }

                // Runs for both paired and new items; for paired SPED items these five fields are
                // the only ones the XML row changes.
                item.ICMS_XML = V(r, "ICMS. vICMS");
                item.ICMS_ST_XML = V(r, "ICMS. vICMSST");
                item.IPI_XML = V(r, "IPI. vIPI");
                item.ValorICMSSTRet = V(r, "ICMS. vICMSSTRet");
                item.ValorICMSUFDest = V(r, "ICMS. vICMSUFDest");
            }
        }

        /// <summary>
        /// Does nothing unless the flag is set; when it is set, it rebuilds the PIS/COFINS bases of
        /// every C170 item from its own values.
        /// </summary>
        private static void ProcessarBaseEntradasC170(List<NotaItem> itens, bool usarBaseCalculada)
        {
            if (!usarBaseCalculada) return;

            foreach (var item in itens.Where(i => i.Tipo == "C170"))
            {
                // Preserva os valores originais caso ainda não tenham sido salvos
                if (string.IsNullOrEmpty(item.CST_PIS_Orig)) item.CST_PIS_Orig = item.CST_PIS;
                // An original is saved only while its _Orig field is empty, so a repeated call
                // keeps the first saved values instead of already recalculated ones.
                if (string.IsNullOrEmpty(item.Aliquota_PIS_Orig)) item.Aliquota_PIS_Orig = item.Aliquota_PIS;
                if (string.IsNullOrEmpty(item.Valor_PIS_Orig)) item.Valor_PIS_Orig = item.Valor_PIS;
                if (string.IsNullOrEmpty(item.Base_PIS_Orig)) item.Base_PIS_Orig = item.Base_PIS;
                if (string.IsNullOrEmpty(item.CST_COFINS_Orig)) item.CST_COFINS_Orig = item.CST_COFINS;
                if (string.IsNullOrEmpty(item.Aliquota_COFINS_Orig)) item.Aliquota_COFINS_Orig = item.Aliquota_COFINS;
                if (string.IsNullOrEmpty(item.Valor_COFINS_Orig)) item.Valor_COFINS_Orig = item.Valor_COFINS;
                if (string.IsNullOrEmpty(item.Base_COFINS_Orig)) item.Base_COFINS_Orig = item.Base_COFINS;

                double vV = ParseDoubleSafe(item.Valor);
                double vICMS = ParseDoubleSafe(item.ValorICMS);
                double vICMSST = ParseDoubleSafe(item.ValorICMS_ST);

                // Subtracts both ICMS amounts from the item value, e.g. 1000 − 180 − 50 = 770; a
                // negative result is clamped to 0.
                double novaBase = vV - vICMS - vICMSST;
                if (novaBase < 0) novaBase = 0.0;

                // Both bases get the same amount; each tax value below is recomputed only if its
                // rate parses with double.TryParse under the current culture, otherwise it keeps
                // its previous amount.
                item.Base_PIS = novaBase.ToString("F2");
                item.Base_COFINS = novaBase.ToString("F2");

                // Recalcula os valores se a alíquota for válida
                if (double.TryParse(item.Aliquota_PIS, out double aP)) {
                    item.Valor_PIS = (novaBase * aP / 100).ToString("F2");
                }
                if (double.TryParse(item.Aliquota_COFINS, out double aC)) {
                    item.Valor_COFINS = (novaBase * aC / 100).ToString("F2");
                }
            }
        }
    }
}
