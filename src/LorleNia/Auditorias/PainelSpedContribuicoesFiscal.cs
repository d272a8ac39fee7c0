/*
 * Reads tables of SPED records from Excel worksheets and turns A100 documents into flat NotaItem
 * rows for the panel. Each loader asks ObterDadosAba for one tab's cell block, skips row 1 as a
 * header, and builds a dictionary keyed by a code column. ProcessarA100 uses those dictionaries to
 * add participant, product, establishment and account data to each row, so the loaders must run
 * before it. Arrays are read 1-based, with loops running up to GetLength inclusive. A missing tab
 * gives an empty dictionary or no rows, not an error.
 */
using ExcelDna.Integration;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// Builds a map from the code in column 5 of Reg_0150 to participant name and formatted
        /// CNPJ. Rows with an empty code are skipped. A repeated code keeps the last row, because
        /// the indexer assignment overwrites.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Participante> CarregarParticipantes(dynamic workbook)
        {
            System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Participante> dict = new System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Participante>();
            object[,] val = ObterDadosAba(workbook, "Reg_0150");
            if (val == null)
            {
                return dict;
            }

            // Each column read below is guarded by the column count. With only 4 columns, every
            // code is empty and the map stays empty.
            int length = val.GetLength(0);
            int length2 = val.GetLength(1);
            for (int i = 2; i <= length; i++)
            {
                string text = ((length2 >= 5) ? (val[i, 5]?.ToString() ?? "") : "");
                if (!string.IsNullOrEmpty(text))
                {
                    string text2 = ((length2 >= 6) ? (val[i, 6]?.ToString() ?? "") : "");
                    string text3 = ((length2 >= 8) ? (val[i, 8]?.ToString() ?? "") : "");
                    string text4 = ((length2 >= 9) ? (val[i, 9]?.ToString() ?? "") : "");
                    // Column 8 is preferred and column 9 is the fallback. For example, if column 8
                    // is blank and column 9 holds "12345678000190", that value goes to FormatCNPJ.
                    string text5 = (string.IsNullOrEmpty(text3) ? text4 : text3);
                    dict[text] = new PainelSpedContribuicoesFiscal.Participante
                    {
                        Nome = text2,
                        CNPJ = FormatCNPJ(text5)
                    };
                }
            }

            return dict;
        }

        /// <summary>
        /// Maps each product code in column 5 of Reg_0200 to its description, barcode, NCM, EX TIPI
        /// and service code. Missing trailing columns become empty strings instead of throwing.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Produto> CarregarProdutos(dynamic workbook)
        {
            System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Produto> dict = 
                new System.Collections.Generic.Dictionary<string, PainelSpedContribuicoesFiscal.Produto>();
            
            object[,] data = ObterDadosAba(workbook, "Reg_0200");
            
            if (data == null) return dict;
            
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            // Pula cabeçalho (linha 1) e processa a partir da linha 2
            for (int r = 2; r <= rows; r++)
            {
                string codigo = cols >= 5 ? data[r, 5]?.ToString() ?? "" : "";
                if (string.IsNullOrEmpty(codigo)) continue;

                // A duplicate product code replaces the earlier entry.
                dict[codigo] = new PainelSpedContribuicoesFiscal.Produto
                {
                    Descricao = cols >= 6 ? data[r, 6]?.ToString() ?? "" : "",
                    CodigoBarra = cols >= 7 ? data[r, 7]?.ToString() ?? "" : "",
                    NCM = cols >= 11 ? data[r, 11]?.ToString() ?? "" : "",
                    EXTIPI = cols >= 12 ? data[r, 12]?.ToString() ?? "" : "",
                    CodigoServico = cols >= 14 ? data[r, 14]?.ToString() ?? "" : ""
                };
            }

            return dict;
        }

        /// <summary>
        /// Merges the establishment tabs of blocks A, C, D and F into one map from the ID in column
        /// 2 to the formatted CNPJ in column 5.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Carregar010(dynamic workbook)
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>();
            // The order matters when IDs repeat: an ID in Reg_F010 overwrites the same ID from
            // Reg_A010, because all four tabs write into one dictionary.
            string[] sheets = new[] { "Reg_A010", "Reg_C010", "Reg_D010", "Reg_F010" };

            foreach (var sheet in sheets)
            {
                object[,] data = ObterDadosAba(workbook, sheet);
                
                if (data == null) continue;
                
                int rows = data.GetLength(0);
                int cols = data.GetLength(1);

                // Pula cabeçalho (linha 1) e processa a partir da linha 2
                for (int r = 2; r <= rows; r++)
                {
                    // Column 2 is read without a column-count guard, unlike column 5.
                    string id = data[r, 2]?.ToString() ?? "";
                    string cnpj = cols >= 5 ? data[r, 5]?.ToString() ?? "" : "";
                    
                    if (!string.IsNullOrEmpty(id))
                    {
                        // A row with an ID but no CNPJ still gets an entry, holding whatever
                        // FormatCNPJ returns for "".
                        dict[id] = FormatCNPJ(cnpj);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Maps the account code in column 9 of Reg_0500 to the account name in column 10. An empty
        /// name is kept as long as the code is present.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Carregar0500(dynamic workbook)
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>();
            
            object[,] data = ObterDadosAba(workbook, "Reg_0500");
            
            if (data == null) return dict;
            
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            // Pula cabeçalho (linha 1) e processa a partir da linha 2
            for (int r = 2; r <= rows; r++)
            {
                string cod = cols >= 9 ? data[r, 9]?.ToString() ?? "" : "";
                string nome = cols >= 10 ? data[r, 10]?.ToString() ?? "" : "";
                
                if (!string.IsNullOrEmpty(cod))
                {
                    dict[cod] = nome;
                }
            }

            return dict;
        }

        /// <summary>
        /// Appends rows to itens. It adds one row per A170 item linked to an A100 document, or a
        /// single A100-level row when the document has no items. The dictionaries are only read,
        /// and the caller owns the list.
        /// </summary>
        private static void ProcessarA100(dynamic workbook, 
            System.Collections.Generic.Dictionary<string, Participante> dict0150,
            System.Collections.Generic.Dictionary<string, Produto> dict0200,
            System.Collections.Generic.Dictionary<string, string> dict010,
            System.Collections.Generic.Dictionary<string, string> dict0500,
            System.Collections.Generic.List<PainelSpedContribuicoesFiscal.NotaItem> itens)
        {
            object[,] a100 = ObterDadosAba(workbook, "Reg_A100");
            object[,] a170 = ObterDadosAba(workbook, "Reg_A170");
            
            // Without Reg_A100 nothing is added, even if Reg_A170 exists.
            if (a100 == null) return;

            // Indexar A170 por A100_ID (coluna 3)
            var a170Dict = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<object[]>>();
            // Groups item rows by the key in column 3 so that each document finds its items by
            // lookup instead of rescanning the sheet. Items with an empty key are dropped.
            if (a170 != null)
            {
                int a170Rows = a170.GetLength(0);
                int a170Cols = a170.GetLength(1);
                // Pula cabeçalho (linha 1)
                for (int r = 2; r <= a170Rows; r++)
                {
                    string a100Id = a170[r, 3]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(a100Id))
                    {
                        if (!a170Dict.ContainsKey(a100Id))
                            a170Dict[a100Id] = new System.Collections.Generic.List<object[]>();

                        // Copies the row into a 0-based array, so sheet column c ends up at index
                        // c-1. For example, item[5] below holds sheet column 6.
                        var row = new object[a170Cols];
                        for (int c = 1; c <= a170Cols; c++)
                        {
                            row[c - 1] = a170[r, c];
                        }
                        a170Dict[a100Id].Add(row);
                    }
                }
            }

            int rows = a100.GetLength(0);
            int cols = a100.GetLength(1);

            // Pula cabeçalho (linha 1) e processa a partir da linha 2
            for (int i = 2; i <= rows; i++)
            {
                string id = a100[i, 1]?.ToString() ?? "";
                string docId = a100[i, 2]?.ToString() ?? "";
                string partId = a100[i, 3]?.ToString() ?? "";
                string raw = cols >= 5 ? a100[i, 5]?.ToString() ?? "" : "";
                string indOper = cols >= 7 ? a100[i, 7]?.ToString() ?? "" : "";
                string num = cols >= 11 ? a100[i, 11]?.ToString() ?? "" : "";
                string chave = cols >= 12 ? a100[i, 12]?.ToString() ?? "" : "";
                string dtEmi = cols >= 13 ? a100[i, 13]?.ToString() ?? "" : "";
                string dtEnt = cols >= 15 ? a100[i, 15]?.ToString() ?? "" : "";

                // The participant is looked up by the column 7 value. An unknown key gives an
                // empty Participante, whose Nome and CNPJ are then copied into the row.
                Participante part = dict0150.ContainsKey(indOper) ? dict0150[indOper] : new Participante();
                // Only "0" and "1" are mapped. Any other value, including blank, leaves the
                // direction empty.
                string entSaida = (raw == "0") ? "Entrada" : (raw == "1") ? "Saída" : "";
                string cnpjMatriz = dict010.ContainsKey(partId) ? dict010[partId] : "";

                // The item lookup uses column 2 of A100, matched against column 3 of A170.
                if (a170Dict.ContainsKey(docId) && a170Dict[docId].Count > 0)
                {
                    foreach (object[] item in a170Dict[docId])
                    {
                        // Each Length check guards its own index, so short rows yield empty
                        // strings for the missing fields.
                        string cod = item.Length > 5 ? item[5]?.ToString() ?? "" : "";
                        string desc = item.Length > 6 ? item[6]?.ToString() ?? "" : "";
                        string bar = item.Length > 7 ? item[7]?.ToString() ?? "" : "";
                        string cst = item.Length > 11 ? item[11]?.ToString() ?? "" : "";
                        string bsePis = item.Length > 12 ? item[12]?.ToString() ?? "" : "";
                        string aqPis = item.Length > 13 ? item[13]?.ToString() ?? "" : "";
                        string vlPis = item.Length > 14 ? item[14]?.ToString() ?? "" : "";
                        string cstCofins = item.Length > 15 ? item[15]?.ToString() ?? "" : "";
                        string bseCofins = item.Length > 16 ? item[16]?.ToString() ?? "" : "";
                        string aqCofins = item.Length > 17 ? item[17]?.ToString() ?? "" : "";
                        string vlCofins = item.Length > 18 ? item[18]?.ToString() ?? "" : "";
                        string idCont = item.Length > 19 ? item[19]?.ToString() ?? "" : "";

                        // An unknown product code yields an empty Produto. Its description is then
                        // empty, so the item's own description is used, while NCM, EX TIPI,
                        // barcode and service code come from the Produto.
                        Produto prod = dict0200.ContainsKey(cod) ? dict0200[cod] : new Produto();
                        // The account description is filled only when the account code exists in
                        // the Reg_0500 map, otherwise it is empty.
                        itens.Add(new PainelSpedContribuicoesFiscal.NotaItem
                        {
                            Tipo = "A170",
                            ID = id,
                            EntradaSaida = entSaida,
                            Data = dtEmi,
                            NF = num,
                            ChaveAcesso = chave,
                            CNPJ_Matriz = cnpjMatriz,
                            CNPJ = part.CNPJ,
                            Nome = part.Nome,
                            CodigoProduto = cod,
                            DescricaoProduto = !string.IsNullOrEmpty(prod.Descricao) ? prod.Descricao : desc,
                            NCM = prod.NCM,
                            EXTIPI = prod.EXTIPI,
                            CodigoBarra = prod.CodigoBarra,
                            CodigoServico = prod.CodigoServico,
                            Valor = bar,
                            CST_PIS = cst,
                            Base_PIS = bsePis,
                            Aliquota_PIS = aqPis,
                            Valor_PIS = vlPis,
                            CST_COFINS = cstCofins,
                            Base_COFINS = bseCofins,
                            Aliquota_COFINS = aqCofins,
                            Valor_COFINS = vlCofins,
                            ContaContabil = idCont,
                            DescricaoConta = dict0500.ContainsKey(idCont) ? dict0500[idCont] : ""
                        });
                    }
                }
                else
                {
                    // Documents without items still appear once, with no product or tax fields,
                    // and Valor is taken from column 15.
                    itens.Add(new PainelSpedContribuicoesFiscal.NotaItem
                    {
                        Tipo = "A100",
                        ID = id,
                        EntradaSaida = entSaida,
                        Data = dtEmi,
                        NF = num,
                        ChaveAcesso = chave,
                        CNPJ_Matriz = cnpjMatriz,
                        CNPJ = part.CNPJ,
                        Nome = part.Nome,
                        Valor = dtEnt
                    });
                }
            }
        }
    }
}
