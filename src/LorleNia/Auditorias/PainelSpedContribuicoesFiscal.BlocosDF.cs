/*
 * Reads the SPED EFD-Contribuições record tabs of a spreadsheet workbook (Reg_D100 with its child
 * tabs Reg_D101 and Reg_D105, then Reg_F100 and Reg_F120) and appends NotaItem lines to the
 * caller's shared itens list. Each method fetches its tab through ObterDadosAba as a
 * two-dimensional array indexed from 1, skips row 1 as the header and maps cells by column
 * position. Lookup dictionaries supply participant, product, company and account details, and an
 * unknown key yields an empty string or a fresh Participante/Produto. A method whose main tab is
 * missing returns without adding anything.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// Builds one item per D100 row when it has no D101/D105 children, otherwise one item per
        /// child pair. Column positions are not fixed: every tab is scanned for its record marker,
        /// and the other columns are read relative to it.
        /// </summary>
        private static void ProcessarD100(dynamic workbook, Dictionary<string, Participante> dict0150, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, List<NotaItem> itens)
        {
            object[,] regD100 = ObterDadosAba(workbook, "Reg_D100");
            // Only D100 is required; when D101 or D105 is absent, its map stays empty and every
            // D100 row takes the no-children path.
            if (regD100 == null) return;
            
            object[,] regD101 = ObterDadosAba(workbook, "Reg_D101");
            object[,] regD105 = ObterDadosAba(workbook, "Reg_D105");
            
            // Groups D101 rows by the ID in the column just before the "D101" marker. Each stored
            // array holds five cells in this order: CST, base, rate, tax value, item value.
            Dictionary<string, List<object[]>> mapD101 = new Dictionary<string, List<object[]>>();
            if (regD101 != null)
            {
                for (int row = 2; row <= regD101.GetLength(0); row++)
                {
                    int d101Col = -1;
                    // Only the first five columns are searched, and the loop does not break, so
                    // the last marker found among them wins.
                    for (int c = 1; c <= Math.Min(5, regD101.GetLength(1)); c++)
                    {
                        if (regD101[row, c]?.ToString() == "D101") d101Col = c;
                    }
                    // Rows without the marker, such as blank or stray lines, are skipped entirely.
                    if (d101Col == -1) continue;
                    
                    // With the marker in column 2, offset is 1. The ID comes from column 1, CST
                    // from column 5, base from 7, rate from 8, value from 9 and item value from 4.
                    int offset = d101Col - 1;
                    string id = regD101[row, offset]?.ToString()?.Trim() ?? "";
                    if (!mapD101.ContainsKey(id)) mapD101[id] = new List<object[]>();
                    
                    object[] data = new object[5];
                    // Each cell is read only when its column exists in the sheet; otherwise an
                    // empty string takes its place, so narrow sheets don't throw.
                    data[0] = regD101.GetLength(1) >= 4 + offset ? regD101[row, 4 + offset] : ""; // CST
                    data[1] = regD101.GetLength(1) >= 6 + offset ? regD101[row, 6 + offset] : ""; // Base
                    data[2] = regD101.GetLength(1) >= 7 + offset ? regD101[row, 7 + offset] : ""; // Aliq
                    data[3] = regD101.GetLength(1) >= 8 + offset ? regD101[row, 8 + offset] : ""; // Vlr
                    data[4] = regD101.GetLength(1) >= 3 + offset ? regD101[row, 3 + offset] : ""; // Vlr item
                    mapD101[id].Add(data);
                }
            }
            
            // Same grouping as D101, for D105 rows; these cells later fill the COFINS fields,
            // while D101 fills the PIS fields.
            Dictionary<string, List<object[]>> mapD105 = new Dictionary<string, List<object[]>>();
            if (regD105 != null)
            {
                for (int row = 2; row <= regD105.GetLength(0); row++)
                {
                    int d105Col = -1;
                    for (int c = 1; c <= Math.Min(5, regD105.GetLength(1)); c++)
                    {
                        if (regD105[row, c]?.ToString() == "D105") d105Col = c;
                    }
                    if (d105Col == -1) continue;
                    
                    int offset = d105Col - 1;
                    string id = regD105[row, offset]?.ToString()?.Trim() ?? "";
                    if (!mapD105.ContainsKey(id)) mapD105[id] = new List<object[]>();
                    
                    object[] data = new object[5];
                    data[0] = regD105.GetLength(1) >= 4 + offset ? regD105[row, 4 + offset] : ""; // CST
                    data[1] = regD105.GetLength(1) >= 6 + offset ? regD105[row, 6 + offset] : ""; // Base
                    data[2] = regD105.GetLength(1) >= 7 + offset ? regD105[row, 7 + offset] : ""; // Aliq
                    data[3] = regD105.GetLength(1) >= 8 + offset ? regD105[row, 8 + offset] : ""; // Vlr
                    data[4] = regD105.GetLength(1) >= 3 + offset ? regD105[row, 3 + offset] : ""; // Vlr item
                    mapD105[id].Add(data);
                }
            }
            
            int rows = regD100.GetLength(0);
            int cols = regD100.GetLength(1);
            
            for (int i = 2; i <= rows; i++)
            {
                int d100Col = -1;
                for (int c = 1; c <= Math.Min(5, cols); c++)
                {
                    if (regD100[i, c]?.ToString() == "D100") d100Col = c;
                }
                // When no marker is found, offset defaults to 3, which reads the row as if the
                // marker sat in column 4.
                int offset = d100Col != -1 ? d100Col - 1 : 3;

                // Unlike D101/D105, the D100 ID is taken two columns before the marker, and the
                // company one column before it. The ?? fallback applies only when that cell is
                // null, not when it is empty.
                string id = regD100[i, offset - 1]?.ToString()?.Trim() ?? regD100[i, 1]?.ToString()?.Trim() ?? "";
                string idEmpresa = regD100[i, offset]?.ToString()?.Trim() ?? regD100[i, 3]?.ToString()?.Trim() ?? "";
                // With offset 3, the columns read are: entry/exit 5, participant 7, number 12, key
                // 13, date 14, value 18, ICMS 23, account 26.
                string entSai = cols >= 2 + offset ? (regD100[i, 2 + offset]?.ToString() ?? "") : "";
                string idParticipante = cols >= 4 + offset ? (regD100[i, 4 + offset]?.ToString() ?? "") : "";
                
                string notaNumero = cols >= 9 + offset ? (regD100[i, 9 + offset]?.ToString() ?? "") : "";
                
                string chave = cols >= 10 + offset ? (regD100[i, 10 + offset]?.ToString() ?? "") : "";
                
                string data = cols >= 11 + offset ? (regD100[i, 11 + offset]?.ToString() ?? "") : "";
                
                string valor = cols >= 15 + offset ? (regD100[i, 15 + offset]?.ToString() ?? "") : "";
                
                string valorIcms = cols >= 20 + offset ? (regD100[i, 20 + offset]?.ToString() ?? "") : "";
                
                string conta = cols >= 23 + offset ? (regD100[i, 23 + offset]?.ToString() ?? "") : "";

                // An unknown participant code yields a new Participante, so the item gets whatever
                // CNPJ and Nome it defaults to.
                var partData = dict0150.ContainsKey(idParticipante) ? dict0150[idParticipante] : new Participante();
                // Only "0" and "1" are recognised; any other code leaves the description empty.
                var entradaSaidaDesc = entSai == "0" ? "Entrada" : (entSai == "1" ? "Saída" : "");
                var cnpjMatrizDesc = dict010.ContainsKey(idEmpresa) ? dict010[idEmpresa] : "";

                // Children are joined to the header by exact string match of the trimmed ID.
                var d101Recs = mapD101.ContainsKey(id) ? mapD101[id] : new List<object[]>();
                var d105Recs = mapD105.ContainsKey(id) ? mapD105[id] : new List<object[]>();

                // A D100 row without children produces a single item carrying the header value and
                // empty PIS/COFINS fields.
                if (d101Recs.Count == 0 && d105Recs.Count == 0)
                {
                    var item = new NotaItem
                    {
                        Tipo = "D100", ID = id, EntradaSaida = entradaSaidaDesc, Data = data, NF = notaNumero,
                        ChaveAcesso = chave, CNPJ_Matriz = cnpjMatrizDesc, CNPJ = partData.CNPJ, Nome = partData.Nome, Valor = valor,
                        ValorICMS = valorIcms, ContaContabil = conta, DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : ""
                    };
                    itens.Add(item);
                }
                else
                {
                    // Children are paired by position, not by CST. For example, 2 D101 and 3 D105
                    // rows give 3 items, and the third has empty PIS fields.
                    int maxTotal = Math.Max(d101Recs.Count, d105Recs.Count);
                    for (int j = 0; j < maxTotal; j++)
                    {
                        var r101 = j < d101Recs.Count ? d101Recs[j] : null;
                        var r105 = j < d105Recs.Count ? d105Recs[j] : null;

                        string valorItem101 = r101?[4]?.ToString() ?? "";
                        string valorItem105 = r105?[4]?.ToString() ?? "";
                        // The item value comes from the D101 item value, then the D105 one, then
                        // the header value. For example, "" and "150.00" give "150.00"; "" and ""
                        // give the D100 value.
                        string valorItem = !string.IsNullOrEmpty(valorItem101) ? valorItem101 : (!string.IsNullOrEmpty(valorItem105) ? valorItem105 : valor);
                        
                        var item = new NotaItem
                        {
                            Tipo = "D100", ID = id, EntradaSaida = entradaSaidaDesc, Data = data, NF = notaNumero,
                            ChaveAcesso = chave, CNPJ_Matriz = cnpjMatrizDesc, CNPJ = partData.CNPJ, Nome = partData.Nome, Valor = valorItem,
                            ValorICMS = valorIcms, ContaContabil = conta, DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : "",
                            
                            CST_PIS = r101?[0]?.ToString() ?? "",
                            Base_PIS = r101?[1]?.ToString() ?? "",
                            Aliquota_PIS = r101?[2]?.ToString() ?? "",
                            Valor_PIS = r101?[3]?.ToString() ?? "",
                            
                            CST_COFINS = r105?[0]?.ToString() ?? "",
                            Base_COFINS = r105?[1]?.ToString() ?? "",
                            Aliquota_COFINS = r105?[2]?.ToString() ?? "",
                            Valor_COFINS = r105?[3]?.ToString() ?? ""
                        };
                        itens.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Reads F100 at fixed column positions with no marker scan and adds exactly one item per
        /// data row, enriched with participant, product, company and account details.
        /// </summary>
        private static void ProcessarF100(dynamic workbook, Dictionary<string, Participante> dict0150, Dictionary<string, Produto> dict0200, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, List<NotaItem> itens)
        {
            object[,] regF100 = ObterDadosAba(workbook, "Reg_F100");
            if (regF100 == null) return;
            
            int rows = regF100.GetLength(0);
            int cols = regF100.GetLength(1);
            
            for (int i = 2; i <= rows; i++)
            {
                // Columns 1 and 3 are read without a width check; the columns from 5 onward are
                // guarded and fall back to an empty string.
                string id = regF100[i, 1]?.ToString() ?? "";
                string empresa = regF100[i, 3]?.ToString() ?? ""; // ID_EMPRESA in F100
                string entSai = cols >= 5 ? (regF100[i, 5]?.ToString() ?? "") : "";
                string participanteCodigo = cols >= 6 ? (regF100[i, 6]?.ToString() ?? "") : "";
                string itemCodigo = cols >= 7 ? (regF100[i, 7]?.ToString() ?? "") : "";
                string dataDoc = cols >= 8 ? (regF100[i, 8]?.ToString() ?? "") : "";
                string vlValor = cols >= 9 ? (regF100[i, 9]?.ToString() ?? "") : "";
                string cst_pis = cols >= 10 ? (regF100[i, 10]?.ToString() ?? "") : "";
                string base_pis = cols >= 11 ? (regF100[i, 11]?.ToString() ?? "") : "";
                string aliq_pis = cols >= 12 ? (regF100[i, 12]?.ToString() ?? "") : "";
                string vlr_pis = cols >= 13 ? (regF100[i, 13]?.ToString() ?? "") : "";
                string cst_cof = cols >= 14 ? (regF100[i, 14]?.ToString() ?? "") : "";
                string base_cof = cols >= 15 ? (regF100[i, 15]?.ToString() ?? "") : "";
                string aliq_cof = cols >= 16 ? (regF100[i, 16]?.ToString() ?? "") : "";
                string vlr_cof = cols >= 17 ? (regF100[i, 17]?.ToString() ?? "") : "";
                // Columns 18 and 19 are not read; the account code comes from column 20.
                string conta = cols >= 20 ? (regF100[i, 20]?.ToString() ?? "") : "";

                var partData = dict0150.ContainsKey(participanteCodigo) ? dict0150[participanteCodigo] : new Participante();
                // An unknown item code yields a new Produto, so the description, NCM and code
                // fields take its defaults.
                var prodData = dict0200.ContainsKey(itemCodigo) ? dict0200[itemCodigo] : new Produto();
                var entradaSaidaDesc = entSai == "0" ? "Entrada" : (entSai == "1" ? "Saída" : "");
                var cnpjMatrizDesc = dict010.ContainsKey(empresa) ? dict010[empresa] : "";

                var item = new NotaItem
                {
                    Tipo = "F100", ID = id, EntradaSaida = entradaSaidaDesc, Data = dataDoc, CNPJ_Matriz = cnpjMatrizDesc,
                    CNPJ = partData.CNPJ, Nome = partData.Nome, CodigoProduto = itemCodigo, DescricaoProduto = prodData.Descricao,
                    NCM = prodData.NCM, EXTIPI = prodData.EXTIPI, CodigoBarra = prodData.CodigoBarra, CodigoServico = prodData.CodigoServico,
                    Valor = vlValor, CST_PIS = cst_pis, Base_PIS = base_pis, Aliquota_PIS = aliq_pis, Valor_PIS = vlr_pis,
                    CST_COFINS = cst_cof, Base_COFINS = base_cof, Aliquota_COFINS = aliq_cof, Valor_COFINS = vlr_cof,
                    ContaContabil = conta, DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : ""
                };
                itens.Add(item);
            }
        }

        /// <summary>
        /// Reads F120 at fixed positions into one item per row. There is no participant or product
        /// lookup, and the entry/exit description is always "Entrada".
        /// </summary>
        private static void ProcessarF120(dynamic workbook, Dictionary<string, string> dict010, Dictionary<string, string> dict0500, List<NotaItem> itens)
        {
            object[,] regF120 = ObterDadosAba(workbook, "Reg_F120");
            if (regF120 == null) return;
            
            int rows = regF120.GetLength(0);
            int cols = regF120.GetLength(1);
            
            for (int i = 2; i <= rows; i++)
            {
                string id = regF120[i, 1]?.ToString() ?? "";
                string empresa = regF120[i, 3]?.ToString() ?? "";
                // The total in column 9 becomes the item value; column 10 is not read.
                string totalAmort = cols >= 9 ? (regF120[i, 9]?.ToString() ?? "") : "";
                string cst_pis = cols >= 11 ? (regF120[i, 11]?.ToString() ?? "") : "";
                string base_pis = cols >= 12 ? (regF120[i, 12]?.ToString() ?? "") : "";
                string aliq_pis = cols >= 13 ? (regF120[i, 13]?.ToString() ?? "") : "";
                string vlr_pis = cols >= 14 ? (regF120[i, 14]?.ToString() ?? "") : "";
                string cst_cof = cols >= 15 ? (regF120[i, 15]?.ToString() ?? "") : "";
                string base_cof = cols >= 16 ? (regF120[i, 16]?.ToString() ?? "") : "";
                string aliq_cof = cols >= 17 ? (regF120[i, 17]?.ToString() ?? "") : "";
                string vlr_cof = cols >= 18 ? (regF120[i, 18]?.ToString() ?? "") : "";
                string conta = cols >= 19 ? (regF120[i, 19]?.ToString() ?? "") : "";
                // The free-text description in column 21 is stored in DescricaoProduto, since F120
                // has no product code to look up.
                string descr = cols >= 21 ? (regF120[i, 21]?.ToString() ?? "") : "";

                // An unknown company ID leaves CNPJ_Matriz empty rather than failing.
                var cnpjMatrizDesc = dict010.ContainsKey(empresa) ? dict010[empresa] : "";
                
                var item = new NotaItem
                {
                    Tipo = "F120", ID = id, EntradaSaida = "Entrada", CNPJ_Matriz = cnpjMatrizDesc,
                    Valor = totalAmort, CST_PIS = cst_pis, Base_PIS = base_pis, Aliquota_PIS = aliq_pis, Valor_PIS = vlr_pis,
                    CST_COFINS = cst_cof, Base_COFINS = base_cof, Aliquota_COFINS = aliq_cof, Valor_COFINS = vlr_cof,
                    ContaContabil = conta, DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : "",
                    DescricaoProduto = descr
                };
                itens.Add(item);
            }
        }
    }
}
