/*
 * Turns the rows of three worksheets into NotaItem entries and appends them to the caller's list.
 * The two child sheets are first grouped by their third column. Each row of the main sheet is then
 * matched to its children through its own second column. A document yields one entry per Reg_C170
 * child, otherwise one per Reg_C175 child, otherwise a single document-level entry. Participant,
 * product, company and account details come from the dictionaries passed in, and a missing key
 * leaves those fields blank.
 */
using System.Collections.Generic;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Appends to itens without clearing it, so entries already in the list stay. The
        /// dictionaries are only read, and a missing key gives blank or default values rather than
        /// an error.
        /// </summary>
        private static void ProcessarC100(
            dynamic workbook,
            Dictionary<string, Participante> dict0150,
            Dictionary<string, Produto> dict0200,
            Dictionary<string, string> dict010,
            Dictionary<string, string> dict0500,
            List<NotaItem> itens)
        {
            // All three sheets are read before the null check. A null child sheet only means no
            // entries of that kind, while a null Reg_C100 result ends the method with nothing
            // added.
            object[,] c100 = ObterDadosAba(workbook, "Reg_C100");
            object[,] c170 = ObterDadosAba(workbook, "Reg_C170");
            object[,] c175 = ObterDadosAba(workbook, "Reg_C175");

            if (c100 == null) return;

            // Maps a parent key (column 3 of Reg_C170) to that sheet's rows, so each document row
            // later finds its items with one lookup instead of rescanning the sheet.
            Dictionary<string, List<object[]>> c170Por100 = new Dictionary<string, List<object[]>>();
            if (c170 != null)
            {
                int r170 = c170.GetLength(0), c170Cols = c170.GetLength(1);
                // Runs from 2 up to GetLength(0), so the array is treated as 1-based and its first
                // row is skipped.
                for (int i = 2; i <= r170; i++)
                {
                    string parentId = c170[i, 3]?.ToString() ?? "";
                    // A row with a blank parent key can never be matched, so it is dropped here.
                    if (string.IsNullOrEmpty(parentId)) continue;
                    if (!c170Por100.ContainsKey(parentId)) c170Por100[parentId] = new List<object[]>();
                    var linha = new object[c170Cols];
                    // Copies into a 0-based array, so worksheet column j is stored at j-1. For
                    // example, column 6 becomes child[5] below.
                    for (int j = 1; j <= c170Cols; j++) linha[j - 1] = c170[i, j];
                    c170Por100[parentId].Add(linha);
                }
            }

            // Groups Reg_C175 the same way, also keyed by its column 3.
            Dictionary<string, List<object[]>> c175Por100 = new Dictionary<string, List<object[]>>();
            if (c175 != null)
            {
                int r175 = c175.GetLength(0), c175Cols = c175.GetLength(1);
                for (int i = 2; i <= r175; i++)
                {
                    string parentId = c175[i, 3]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(parentId)) continue;
                    if (!c175Por100.ContainsKey(parentId)) c175Por100[parentId] = new List<object[]>();
                    var linha = new object[c175Cols];
                    for (int j = 1; j <= c175Cols; j++) linha[j - 1] = c175[i, j];
                    c175Por100[parentId].Add(linha);
                }
            }

            int r100 = c100.GetLength(0), c100Cols = c100.GetLength(1);
            for (int i = 2; i <= r100; i++)
            {
                // Column 1 is the ID_SPED fallback for children. Column 2 is the key matched
                // against the children's column 3, and column 3 keys the dict010 lookup.
                string c100Id = c100[i, 1]?.ToString() ?? "";
                string idPart = c100[i, 2]?.ToString() ?? "";
                string idAbaEsp = c100[i, 3]?.ToString() ?? "";
                // Each optional column is read only when the sheet is wide enough. With fewer
                // columns the field stays empty instead of indexing past the array.
                string entSai = c100Cols >= 5 ? c100[i, 5]?.ToString() ?? "" : "";
                string ie = c100Cols >= 7 ? c100[i, 7]?.ToString() ?? "" : "";
                string numDoc = c100Cols >= 11 ? c100[i, 11]?.ToString() ?? "" : "";
                string chaveAcesso = c100Cols >= 12 ? c100[i, 12]?.ToString() ?? "" : "";
                // Prefers column 14 and falls back to column 13 when column 14 is absent or blank.
                // For example, if column 14 is empty, the value in column 13 is used.
                string dataEmi = (c100Cols >= 14 && !string.IsNullOrWhiteSpace(c100[i, 14]?.ToString())) 
                                    ? c100[i, 14].ToString() 
                                    : (c100Cols >= 13 ? c100[i, 13]?.ToString() ?? "" : "");
                string vlDoc = c100Cols >= 15 ? c100[i, 15]?.ToString() ?? "" : "";

                // The participant is keyed by column 7. An unknown key yields a fresh
                // Participante, so CNPJ and Nome take that type's defaults.
                Participante part = dict0150.ContainsKey(ie) ? dict0150[ie] : new Participante();
                // Only the exact strings "0" and "1" are mapped; any other value leaves the
                // direction blank.
                string entradaSaida = entSai == "0" ? "Entrada" : (entSai == "1" ? "Saída" : "");
                string cnpjMatriz = dict010.ContainsKey(idAbaEsp) ? dict010[idAbaEsp] : "";

                // C170 items take precedence. If a document has both C170 and C175 rows, its C175
                // rows are ignored.
                if (c170Por100.ContainsKey(idPart) && c170Por100[idPart].Count > 0)
                {
                    foreach (object[] child in c170Por100[idPart])
                    {
                        // Indexes here are 0-based, one below the worksheet column. Each read is
                        // guarded by child.Length, so a shorter row gives empty strings.
                        string codProd = child.Length > 5 ? child[5]?.ToString() ?? "" : "";
                        string descCmpl = child.Length > 6 ? child[6]?.ToString() ?? "" : "";
                        string vlItem = child.Length > 9 ? child[9]?.ToString() ?? "" : "";
                        string cfop = child.Length > 13 ? child[13]?.ToString() ?? "" : "";
                        string vlIcms = child.Length > 17 ? child[17]?.ToString() ?? "" : "";
                        string vlIcmsSt = child.Length > 20 ? child[20]?.ToString() ?? "" : "";
                        string vlIpi = child.Length > 26 ? child[26]?.ToString() ?? "" : "";
                        string cstPis = child.Length > 27 ? child[27]?.ToString() ?? "" : "";
                        string bcPis = child.Length > 28 ? child[28]?.ToString() ?? "" : "";
                        string aliqPis = child.Length > 29 ? child[29]?.ToString() ?? "" : "";
                        string vlPis = child.Length > 32 ? child[32]?.ToString() ?? "" : "";
                        string cstCofins = child.Length > 33 ? child[33]?.ToString() ?? "" : "";
                        string bcCofins = child.Length > 34 ? child[34]?.ToString() ?? "" : "";
                        string aliqCofins = child.Length > 35 ? child[35]?.ToString() ?? "" : "";
                        string vlCofins = child.Length > 38 ? child[38]?.ToString() ?? "" : "";
                        string codCta = child.Length > 39 ? child[39]?.ToString() ?? "" : "";

                        // The product is looked up by the item's code; an unknown code yields a
                        // fresh Produto with default fields.
                        Produto prod = dict0200.ContainsKey(codProd) ? dict0200[codProd] : new Produto();

                        // ID_SPED falls back to the document's column 1 only when the child's
                        // first cell is null. DescricaoProduto prefers the dict0200 description
                        // and uses the item's own text from child[6] only when that description is
                        // empty.
                        itens.Add(new NotaItem
                        {
                            Tipo = "C170",
                            ID_SPED = child[0]?.ToString() ?? c100Id,
                            ID = child[1]?.ToString() ?? "",
                            EntradaSaida = entradaSaida,
                            Data = FormatDataSped(dataEmi),
                            NF = numDoc,
                            ChaveAcesso = chaveAcesso,
                            CNPJ_Matriz = cnpjMatriz,
                            CNPJ = part.CNPJ,
                            Nome = part.Nome,
                            CodigoProduto = codProd,
                            DescricaoProduto = !string.IsNullOrEmpty(prod.Descricao) ? prod.Descricao : descCmpl,
                            NCM = prod.NCM,
                            EXTIPI = prod.EXTIPI,
                            CodigoBarra = prod.CodigoBarra,
                            CodigoServico = prod.CodigoServico,
                            CFOP = cfop,
                            Valor = vlItem,
                            ValorICMS = vlIcms,
                            ValorICMS_ST = vlIcmsSt,
                            ValorIPI = vlIpi,
                            CST_PIS = cstPis,
                            Base_PIS = bcPis,
                            Aliquota_PIS = aliqPis,
                            Valor_PIS = vlPis,
                            CST_COFINS = cstCofins,
                            Base_COFINS = bcCofins,
                            Aliquota_COFINS = aliqCofins,
                            Valor_COFINS = vlCofins,
                            ContaContabil = codCta,
                            DescricaoConta = dict0500.ContainsKey(codCta) ? dict0500[codCta] : ""
                        });
                    }
                }
                else if (c175Por100.ContainsKey(idPart) && c175Por100[idPart].Count > 0)
                {
                    // C175 rows carry no product code, so the product, ICMS and IPI fields of
                    // these entries are left unset.
                    foreach (object[] child in c175Por100[idPart])
                    {
                        // Positions differ from C170: CFOP is child[4] and the value is child[5],
                        // which are worksheet columns 5 and 6.
                        string cfop = child.Length > 4 ? child[4]?.ToString() ?? "" : "";
                        string valor = child.Length > 5 ? child[5]?.ToString() ?? "" : "";
                        string cstPis = child.Length > 7 ? child[7]?.ToString() ?? "" : "";
                        string bcPis = child.Length > 8 ? child[8]?.ToString() ?? "" : "";
                        string aliqPis = child.Length > 9 ? child[9]?.ToString() ?? "" : "";
                        string vlPis = child.Length > 12 ? child[12]?.ToString() ?? "" : "";
                        string cstCofins = child.Length > 13 ? child[13]?.ToString() ?? "" : "";
                        string bcCofins = child.Length > 14 ? child[14]?.ToString() ?? "" : "";
                        string aliqCofins = child.Length > 15 ? child[15]?.ToString() ?? "" : "";
                        string vlCofins = child.Length > 18 ? child[18]?.ToString() ?? "" : "";
                        string codCta = child.Length > 19 ? child[19]?.ToString() ?? "" : "";

                        // Header fields are shared with every other entry of the same document, so
                        // one document with three C175 rows repeats its date, number and
                        // participant three times.
                        itens.Add(new NotaItem
                        {
                            Tipo = "C175",
                            ID_SPED = child[0]?.ToString() ?? c100Id,
                            ID = child[1]?.ToString() ?? "",
                            EntradaSaida = entradaSaida,
                            Data = FormatDataSped(dataEmi),
                            NF = numDoc,
                            ChaveAcesso = chaveAcesso,
                            CNPJ_Matriz = cnpjMatriz,
                            CNPJ = part.CNPJ,
                            Nome = part.Nome,
                            CFOP = cfop,
                            Valor = valor,
                            CST_PIS = cstPis,
                            Base_PIS = bcPis,
                            Aliquota_PIS = aliqPis,
                            Valor_PIS = vlPis,
                            CST_COFINS = cstCofins,
                            Base_COFINS = bcCofins,
                            Aliquota_COFINS = aliqCofins,
                            Valor_COFINS = vlCofins,
                            ContaContabil = codCta,
                            DescricaoConta = dict0500.ContainsKey(codCta) ? dict0500[codCta] : ""
                        });
                    }
                }
                else
                {
                    // With no children, the PIS and COFINS amounts come from columns 29 and 30 of
                    // the document row itself.
                    string vlPisC100 = c100Cols >= 29 ? c100[i, 29]?.ToString() ?? "" : "";
                    string vlCofinsC100 = c100Cols >= 30 ? c100[i, 30]?.ToString() ?? "" : "";

                    // The document-level entry uses the parent key from column 2 as ID and the
                    // document value from column 15 as Valor. CFOP, tax bases, rates and product
                    // fields stay unset.
                    itens.Add(new NotaItem
                    {
                        Tipo = "C100",
                        ID_SPED = c100Id,
                        ID = idPart,
                        EntradaSaida = entradaSaida,
                        Data = FormatDataSped(dataEmi),
                        NF = numDoc,
                        ChaveAcesso = chaveAcesso,
                        CNPJ_Matriz = cnpjMatriz,
                        CNPJ = part.CNPJ,
                        Nome = part.Nome,
                        Valor = vlDoc,
                        Valor_PIS = vlPisC100,
                        Valor_COFINS = vlCofinsC100
                    });
                }
            }
        }
    }
}
