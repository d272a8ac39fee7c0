/*
 * Builds lookup tables from the Reg_0150, Reg_0200, Reg_0000, Reg_A010/C010/D010/F010 and Reg_0500
 * sheets, then flattens Reg_A100 documents and their Reg_A170 items into NotaItem rows. Every
 * reader pulls a sheet as a two-dimensional array through ObterDadosAba, skips row 1 as a header,
 * and reads columns by fixed position, returning empty text when the sheet has too few columns.
 * ProcessarA100 takes the dictionaries as arguments, so the loaders must run first. Within each
 * dictionary, a later row with the same key overwrites an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes

    {

        /// <summary>
        /// Maps participant code (column 5) to name (column 6) and a document formatted by
        /// FormatCNPJ. Column 8 is used when it is non-empty; otherwise column 9 is used. Rows with
        /// an empty code are skipped, so the dictionary never holds an empty key.
        /// </summary>
        private static Dictionary<string, Participante> CarregarParticipantes(dynamic workbook)

        {

            var dict = new Dictionary<string, Participante>();

            // A null result means the sheet could not be read, and the caller gets an empty
            // dictionary instead of an exception.
            object[,] dados = ObterDadosAba(workbook, "Reg_0150");

            if (dados == null) return dict;



            int rows = dados.GetLength(0);

            int cols = dados.GetLength(1);



            // Pula cabeçalho

            for (int i = 2; i <= rows; i++)

            {

                // The column-count guard comes before indexing, so a narrow sheet yields empty
                // text rather than an out-of-range error. The loops run from 1 to GetLength, which
                // assumes the array starts at index 1.
                string codPart = cols < 5 ? "" : dados[i, 5]?.ToString() ?? "";

                if (string.IsNullOrEmpty(codPart)) continue;



                string nome = cols < 6 ? "" : dados[i, 6]?.ToString() ?? "";

                string cnpjRaw = cols < 8 ? "" : dados[i, 8]?.ToString() ?? "";

                string cpfRaw = cols < 9 ? "" : dados[i, 9]?.ToString() ?? "";



                // Se tem CNPJ usa, senao tenta CPF

                string finalDoc = !string.IsNullOrEmpty(cnpjRaw) ? cnpjRaw : cpfRaw;



                // The indexer is used rather than Add, so a repeated participant code replaces the
                // earlier entry without throwing.
                dict[codPart] = new Participante

                {

                    Nome = nome,

                    CNPJ = FormatCNPJ(finalDoc)

                };

            }

            return dict;

        }
        /// <summary>
        /// Maps product code (column 5) to its description, barcode, NCM, EX TIPI and service code
        /// (columns 6, 7, 11, 12 and 14). Each field is guarded separately, so a sheet with 10
        /// columns still fills description and barcode but leaves the later fields empty.
        /// </summary>
        private static Dictionary<string, Produto> CarregarProdutos(dynamic workbook)

        {

            var dict = new Dictionary<string, Produto>();

            object[,] dados = ObterDadosAba(workbook, "Reg_0200");

            if (dados == null) return dict;



            int rows = dados.GetLength(0);

            int cols = dados.GetLength(1);



            for (int i = 2; i <= rows; i++)

            {

                string cod = cols < 5 ? "" : dados[i, 5]?.ToString() ?? "";

                if (!string.IsNullOrEmpty(cod))

                {

                    dict[cod] = new Produto

                    {

                        Descricao = cols < 6 ? "" : dados[i, 6]?.ToString() ?? "",

                        CodigoBarra = cols < 7 ? "" : dados[i, 7]?.ToString() ?? "",

                        NCM = cols < 11 ? "" : dados[i, 11]?.ToString() ?? "",

                        EXTIPI = cols < 12 ? "" : dados[i, 12]?.ToString() ?? "",

                        CodigoServico = cols < 14 ? "" : dados[i, 14]?.ToString() ?? ""

                    };

                }

            }

            return dict;

        }
        /// <summary>
        /// Maps the trimmed value in column 1 to a CNPJ whose column is located per row. The CNPJ
        /// is stored as read, without FormatCNPJ.
        /// </summary>
        private static Dictionary<string, string> Carregar0000(dynamic workbook)

        {

            var dict = new Dictionary<string, string>();

            object[,] dados = ObterDadosAba(workbook, "Reg_0000");

            if (dados == null) return dict;



            int rows = dados.GetLength(0);

            int cols = dados.GetLength(1);



            for (int i = 2; i <= rows; i++)

            {

                string codEmp = dados[i, 1]?.ToString()?.Trim() ?? "";



                // Tenta adivinhar a coluna do CNPJ dinamicamente

                int offset = -1;

                // Scans at most the first five columns for the literal "0000". There is no break,
                // so if the text appears more than once, the last matching column wins.
                for (int c = 1; c <= Math.Min(5, cols); c++)

                {

                    if (dados[i, c]?.ToString() == "0000") { offset = c; }

                }

                // The CNPJ is read at column 6 + adj. For example, "0000" found in column 2 gives
                // adj = 1 and reads column 7. If no match is found, adj is 3 and column 9 is read.
                int adj = offset != -1 ? offset - 1 : 3;

                string cnpj = cols < (6 + adj) ? "" : dados[i, 6 + adj]?.ToString() ?? "";

                if (!string.IsNullOrEmpty(codEmp))

                    dict[codEmp] = cnpj;

            }

            return dict;

        }
        /// <summary>
        /// Merges four sheets into one map from column 2 to the formatted CNPJ in column 5. The
        /// sheets are read in array order, so a code present in several sheets keeps the value from
        /// the last one read, with Reg_F010 winning over Reg_A010.
        /// </summary>
        private static Dictionary<string, string> Carregar010(dynamic workbook)

        {

            var dict = new Dictionary<string, string>();

            string[] abasPadrao = { "Reg_A010", "Reg_C010", "Reg_D010", "Reg_F010" };



            foreach (var aba in abasPadrao)

            {

                object[,] dados = ObterDadosAba(workbook, aba);

                // A missing sheet is skipped so the remaining sheets are still merged.
                if (dados == null) continue;



                int rows = dados.GetLength(0);

                int cols = dados.GetLength(1);



                for (int i = 2; i <= rows; i++)

                {

                    string cod = dados[i, 2]?.ToString() ?? "";

                    string cnpj = cols < 5 ? "" : dados[i, 5]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(cod))

                        dict[cod] = FormatCNPJ(cnpj);

                }

            }

            return dict;

        }
        /// <summary>
        /// Maps account code (column 9) to its description (column 10). ProcessarA100 uses this map
        /// to fill DescricaoConta.
        /// </summary>
        private static Dictionary<string, string> Carregar0500(dynamic workbook)

        {

            var dict = new Dictionary<string, string>();

            object[,] dados = ObterDadosAba(workbook, "Reg_0500");

            if (dados == null) return dict;



            int rows = dados.GetLength(0);

            int cols = dados.GetLength(1);



            for (int i = 2; i <= rows; i++)

            {

                string cod = cols < 9 ? "" : dados[i, 9]?.ToString() ?? "";

                string desc = cols < 10 ? "" : dados[i, 10]?.ToString() ?? "";

                if (!string.IsNullOrEmpty(cod))

                    dict[cod] = desc;

            }

            return dict;

        }
        /// <summary>
        /// Appends to the caller's list rather than returning a new one. Each A100 row becomes
        /// either one NotaItem per linked A170 row (Tipo "A170") or a single document-level
        /// NotaItem (Tipo "A100").
        /// </summary>
        private static void ProcessarA100(dynamic workbook,
                                          Dictionary<string, Participante> dict0150,
                                          Dictionary<string, Produto> dict0200,
                                          Dictionary<string, string> dict010,
                                          Dictionary<string, string> dict0500,
                                          List<NotaItem> itens)
        {
            object[,] dadosA100 = ObterDadosAba(workbook, "Reg_A100");

            object[,] dadosA170 = ObterDadosAba(workbook, "Reg_A170");

            // Without A100 there is nothing to emit, but a missing A170 sheet only means every
            // document takes the document-level branch.
            if (dadosA100 == null) return;



            // Mapear itens pelo ID do documento pai

            var itensMap = new Dictionary<string, List<object[]>>();

            if (dadosA170 != null)

            {

                int rowsA170 = dadosA170.GetLength(0);

                int colsA170 = dadosA170.GetLength(1);

                for (int i = 2; i <= rowsA170; i++)

                {

                    // Child rows are grouped by their column 3. This key must match column 2 of
                    // A100, which is what the lookup uses, not column 1.
                    string idSped = dadosA170[i, 3]?.ToString() ?? "";

                    if (string.IsNullOrEmpty(idSped)) continue;



                    if (!itensMap.ContainsKey(idSped)) itensMap[idSped] = new List<object[]>();



                    // The row is copied into a zero-based array, so filho[k] holds sheet column k
                    // + 1. For example, filho[5] is column 6.
                    var rowData = new object[colsA170];

                    for (int c = 1; c <= colsA170; c++) rowData[c - 1] = dadosA170[i, c];

                    itensMap[idSped].Add(rowData);

                }

            }



            int rowsA100 = dadosA100.GetLength(0);

            int colsA100 = dadosA100.GetLength(1);



            for (int i = 2; i <= rowsA100; i++)

            {

                string idSped = dadosA100[i, 1]?.ToString() ?? "";

                string id = dadosA100[i, 2]?.ToString() ?? "";

                string idEmp = dadosA100[i, 3]?.ToString() ?? "";



                string indOper = colsA100 < 5 ? "" : dadosA100[i, 5]?.ToString() ?? "";

                string codPart = colsA100 < 7 ? "" : dadosA100[i, 7]?.ToString() ?? "";

                string numDoc = colsA100 < 11 ? "" : dadosA100[i, 11]?.ToString() ?? "";

                string chvNfe = colsA100 < 12 ? "" : dadosA100[i, 12]?.ToString() ?? "";

                // The date comes from column 14 when that column exists and is not blank.
                // Otherwise column 13 is used, or empty text if that column is also absent.
                string dataDoc = colsA100 < 14 || string.IsNullOrWhiteSpace(dadosA100[i, 14]?.ToString()) ? (colsA100 < 13 ? "" : dadosA100[i, 13]?.ToString() ?? "") : dadosA100[i, 14]!.ToString()!;



                // An empty or unknown participant code gets a fresh Participante, so Nome and CNPJ
                // take whatever defaults that type has.
                Participante part = dict0150.ContainsKey(codPart) ? dict0150[codPart] : new Participante();

                // Only "0" and "1" are mapped, to "Entrada" and "Saída"; any other value leaves
                // the direction blank.
                string entrSaida = indOper == "0" ? "Entrada" : (indOper == "1" ? "Saída" : "");



                // The company's CNPJ is looked up by A100 column 3 in the merged *010 map.
                string cnpjMatriz = dict010.ContainsKey(idEmp) ? dict010[idEmp] : "";



                // The Count check means an empty list would also fall through to the
                // document-level branch.
                if (itensMap.ContainsKey(id) && itensMap[id].Count > 0)

                {

                    // Detalhado (Tem A170)

                    foreach (var filho in itensMap[id])

                    {

                        // The Length guards keep short rows from failing: any field past the row's
                        // width becomes empty text.
                        string codProd = filho.Length > 5 ? filho[5]?.ToString() ?? "" : "";

                        string descFilho = filho.Length > 6 ? filho[6]?.ToString() ?? "" : "";

                        string valItem = filho.Length > 7 ? filho[7]?.ToString() ?? "" : "";

                        string cstPis = filho.Length > 11 ? filho[11]?.ToString() ?? "" : "";

                        string basePis = filho.Length > 12 ? filho[12]?.ToString() ?? "" : "";

                        string aliqPis = filho.Length > 13 ? filho[13]?.ToString() ?? "" : "";

                        string valPis = filho.Length > 14 ? filho[14]?.ToString() ?? "" : "";

                        string cstCofins = filho.Length > 15 ? filho[15]?.ToString() ?? "" : "";

                        string baseCofins = filho.Length > 16 ? filho[16]?.ToString() ?? "" : "";

                        string aliqCofins = filho.Length > 17 ? filho[17]?.ToString() ?? "" : "";

                        string valCofins = filho.Length > 18 ? filho[18]?.ToString() ?? "" : "";

                        string codConta = filho.Length > 19 ? filho[19]?.ToString() ?? "" : "";



                        // A product missing from Reg_0200 leaves NCM, EXTIPI, barcode and service
                        // code at the defaults of a new Produto.
                        Produto prod = dict0200.ContainsKey(codProd) ? dict0200[codProd] : new Produto();



                        // If the item's own column 1 is null, ID_SPED falls back to the parent
                        // document's value. The product description prefers Reg_0200 and uses the
                        // A170 text only when the Reg_0200 entry is empty.
                        itens.Add(new NotaItem

                        {

                            Tipo = "A170",

                            ID_SPED = filho[0]?.ToString() ?? idSped,

                            ID = filho[1]?.ToString() ?? "",

                            EntradaSaida = entrSaida,

                            Data = FormatDataSped(dataDoc),

                            NF = numDoc,

                            ChaveAcesso = chvNfe,

                            CNPJ_Matriz = cnpjMatriz,

                            CNPJ = part.CNPJ,

                            Nome = part.Nome,

                            CodigoProduto = codProd,

                            DescricaoProduto = !string.IsNullOrEmpty(prod.Descricao) ? prod.Descricao : descFilho,

                            NCM = prod.NCM,

                            EXTIPI = prod.EXTIPI,

                            CodigoBarra = prod.CodigoBarra,

                            CodigoServico = prod.CodigoServico,

                            Valor = valItem,

                            CST_PIS = cstPis,

                            Base_PIS = basePis,

                            Aliquota_PIS = aliqPis,

                            Valor_PIS = valPis,

                            CST_COFINS = cstCofins,

                            Base_COFINS = baseCofins,

                            Aliquota_COFINS = aliqCofins,

                            Valor_COFINS = valCofins,

                            ContaContabil = codConta,

                            DescricaoConta = dict0500.ContainsKey(codConta) ? dict0500[codConta] : ""

                        });

                    }

                }

                else

                {

                    // Macro (Sem A170)

                    string valDoc = colsA100 < 15 ? "" : dadosA100[i, 15]?.ToString() ?? ""; // VL_DOC

                    // This record carries only document-level data: no product, PIS/COFINS or
                    // account fields are set, and Valor is the document total.
                    itens.Add(new NotaItem

                    {

                        Tipo = "A100",

                        ID_SPED = idSped,

                        ID = id,

                        EntradaSaida = entrSaida,

                        Data = FormatDataSped(dataDoc),

                        NF = numDoc,

                        ChaveAcesso = chvNfe,

                        CNPJ_Matriz = cnpjMatriz,

                        CNPJ = part.CNPJ,

                        Nome = part.Nome,

                        Valor = valDoc

                    });

                }

            }

        }

    }

}
