/*
 * Turns SPED document registers into flat NotaItem records appended to a list the caller owns,
 * reading rows from the "Reg_C100", "Reg_C170" and "Reg_C175" worksheets. Child rows from C170 and
 * C175 are first grouped by the value in their third column. Each C100 row is then joined to its
 * children through its second column. Participant, company, product and account details are filled
 * from the lookup dictionaries passed in. Each C100 row yields one record per C170 child,
 * otherwise one per C175 child, otherwise one header-level record.
 */
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using ExcelDna.Integration;
using System.Management;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public partial class PainelSpedContribuicoesFiscal
    {
        /// <summary>
        /// The dictionaries are read-only lookups: dict0150 by participant code (C100 column 7),
        /// dict0200 by item code, dict010 by the value in C100 column 3, and dict0500 by account
        /// code. Results are only appended to itens; existing entries are left alone.
        /// </summary>
        private static void ProcessarC100(dynamic workbook,
                                          Dictionary<string, Participante> dict0150,
                                          Dictionary<string, Produto> dict0200,
                                          Dictionary<string, string> dict010,
                                          Dictionary<string, string> dict0500,
                                          List<NotaItem> itens)
        {
            object[,] dadosC100 = ObterDadosAba(workbook, "Reg_C100");
            object[,] dadosC170 = ObterDadosAba(workbook, "Reg_C170");
            object[,] dadosC175 = ObterDadosAba(workbook, "Reg_C175");

            // Without a C100 sheet nothing is added. A missing C170 or C175 sheet only leaves its
            // index empty, so its rows never match.
            if (dadosC100 == null) return;

            // Groups C170 rows by column 3 so each C100 row finds its items with one dictionary
            // lookup instead of scanning the sheet. The loop runs from 2 to GetLength(0)
            // inclusive, so it treats the array as 1-based and skips row 1 as a header.
            Dictionary<string, List<object[]>> indexC170 = new Dictionary<string, List<object[]>>();
            if (dadosC170 != null)
            {
                int r170 = dadosC170.GetLength(0);
                int c170 = dadosC170.GetLength(1);
                for (int i = 2; i <= r170; i++)
                {
                    string chaveAcesso = dadosC170[i, 3]?.ToString() ?? "";
                    // A row with an empty key could never match a C100 row, so it is dropped here.
                    if (string.IsNullOrEmpty(chaveAcesso)) continue;

                    // Several rows can share a key; they stay in worksheet order inside the list.
                    if (!indexC170.ContainsKey(chaveAcesso)) indexC170[chaveAcesso] = new List<object[]>();

                    object[] arrLinha = new object[c170];
                    // Copies the row into a 0-based array, shifting every column down by one.
                    // Worksheet column 6 becomes arrLinha[5], and later lookups rely on this
                    // offset.
                    for (int j = 1; j <= c170; j++) arrLinha[j - 1] = dadosC170[i, j];
                    indexC170[chaveAcesso].Add(arrLinha);
                }
            }

            // Builds the same kind of index for C175 rows, keyed by column 3.
            Dictionary<string, List<object[]>> indexC175 = new Dictionary<string, List<object[]>>();
            if (dadosC175 != null)
            {
                int r175 = dadosC175.GetLength(0);
                int c175 = dadosC175.GetLength(1);
                for (int i = 2; i <= r175; i++)
                {
                    string chaveAcesso = dadosC175[i, 3]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(chaveAcesso)) continue;

                    if (!indexC175.ContainsKey(chaveAcesso)) indexC175[chaveAcesso] = new List<object[]>();

                    object[] arrLinha = new object[c175];
                    for (int j = 1; j <= c175; j++) arrLinha[j - 1] = dadosC175[i, j];
                    indexC175[chaveAcesso].Add(arrLinha);
                }
            }

            int rows100 = dadosC100.GetLength(0);
            int cols100 = dadosC100.GetLength(1);

            for (int r = 2; r <= rows100; r++)
            {
                string id = dadosC100[r, 1]?.ToString() ?? "";
                string idCab = dadosC100[r, 2]?.ToString() ?? "";
                string cnpjParticipante = dadosC100[r, 3]?.ToString() ?? "";
                // Each column read is guarded by the sheet's width. A narrow sheet gives empty
                // strings for the missing fields instead of an index error.
                string ind_oper = (cols100 >= 5) ? (dadosC100[r, 5]?.ToString() ?? "") : "";
                string cod_part = (cols100 >= 7) ? (dadosC100[r, 7]?.ToString() ?? "") : "";
                string num_doc = (cols100 >= 11) ? (dadosC100[r, 11]?.ToString() ?? "") : "";
                string chv_nfe = (cols100 >= 12) ? (dadosC100[r, 12]?.ToString() ?? "") : "";
                string dt_doc = (cols100 >= 13) ? (dadosC100[r, 13]?.ToString() ?? "") : "";
                string vl_doc = (cols100 >= 15) ? (dadosC100[r, 15]?.ToString() ?? "") : "";

                // An unknown or empty participant code falls back to a new Participante, so CNPJ
                // and Nome take that object's defaults.
                Participante imp = dict0150.ContainsKey(cod_part) ? dict0150[cod_part] : new Participante();
                // Only "0" and "1" are mapped. Any other indicator, including an empty one, leaves
                // EntradaSaida empty.
                string es = ind_oper == "0" ? "Entrada" : (ind_oper == "1" ? "Saída" : "");

                string cnpjEmpresa = dict010.ContainsKey(cnpjParticipante) ? dict010[cnpjParticipante] : "";

                // C170 items take priority. C175 rows for the same key are used only when there
                // are no C170 rows, so a document never produces both kinds of record.
                if (indexC170.ContainsKey(idCab) && indexC170[idCab].Count > 0)
                {
                    foreach (var item in indexC170[idCab])
                    {
                        // Indexes are worksheet column minus one, so item[5] is column 6 and
                        // item[39] is column 40. The Length guard turns a column that is out of
                        // range into an empty string.
                        string cod_item = item.Length > 5 ? (item[5]?.ToString() ?? "") : "";
                        string descr_compl170 = item.Length > 6 ? (item[6]?.ToString() ?? "") : "";
                        string vl_item170 = item.Length > 9 ? (item[9]?.ToString() ?? "") : "";
                        string cfop170 = item.Length > 13 ? (item[13]?.ToString() ?? "") : "";
                        string vl_icms170 = item.Length > 17 ? (item[17]?.ToString() ?? "") : "";
                        string vl_st170 = item.Length > 20 ? (item[20]?.ToString() ?? "") : "";
                        string vl_ipi170 = item.Length > 26 ? (item[26]?.ToString() ?? "") : "";
                        string cst_pis = item.Length > 27 ? (item[27]?.ToString() ?? "") : "";
                        string vl_bc_pis = item.Length > 28 ? (item[28]?.ToString() ?? "") : "";
                        string aliq_pis = item.Length > 29 ? (item[29]?.ToString() ?? "") : "";
                        string vl_pis = item.Length > 32 ? (item[32]?.ToString() ?? "") : "";
                        string cst_cofins = item.Length > 33 ? (item[33]?.ToString() ?? "") : "";
                        string vl_bc_cofins = item.Length > 34 ? (item[34]?.ToString() ?? "") : "";
                        string aliq_cofins = item.Length > 35 ? (item[35]?.ToString() ?? "") : "";
                        string vl_cofins = item.Length > 38 ? (item[38]?.ToString() ?? "") : "";
                        string cta_cont = item.Length > 39 ? (item[39]?.ToString() ?? "") : "";

                        // A missing item code gives an empty Produto. The description then falls
                        // back to the row's own text in column 7 whenever the product description
                        // is null or empty.
                        Produto prod = dict0200.ContainsKey(cod_item) ? dict0200[cod_item] : new Produto();

                        itens.Add(new NotaItem
                        {
                            Tipo = "C170",
                            ID = id,
                            EntradaSaida = es,
                            Data = dt_doc,
                            NF = num_doc,
                            ChaveAcesso = chv_nfe,
                            CNPJ_Matriz = cnpjEmpresa,
                            CNPJ = imp.CNPJ,
                            Nome = imp.Nome,
                            CodigoProduto = cod_item,
                            DescricaoProduto = !string.IsNullOrEmpty(prod.Descricao) ? prod.Descricao : descr_compl170,
                            NCM = prod.NCM,
                            EXTIPI = prod.EXTIPI,
                            CodigoBarra = prod.CodigoBarra,
                            CodigoServico = prod.CodigoServico,
                            CFOP = cfop170,
                            Valor = vl_item170,
                            ValorICMS = vl_icms170,
                            ValorICMS_ST = vl_st170,
                            ValorIPI = vl_ipi170,
                            CST_PIS = cst_pis,
                            Base_PIS = vl_bc_pis,
                            Aliquota_PIS = aliq_pis,
                            Valor_PIS = vl_pis,
                            CST_COFINS = cst_cofins,
                            Base_COFINS = vl_bc_cofins,
                            Aliquota_COFINS = aliq_cofins,
                            Valor_COFINS = vl_cofins,
                            ContaContabil = cta_cont,
                            DescricaoConta = dict0500.ContainsKey(cta_cont) ? dict0500[cta_cont] : ""
                        });
                    }
                }
                else if (indexC175.ContainsKey(idCab) && indexC175[idCab].Count > 0)
                {
                    // C175 rows carry no item code, so these records have no product fields and
                    // keep NotaItem's defaults for them.
                    foreach (var item in indexC175[idCab])
                    {
                        // Offsets follow the same rule as for C170: item[4] is worksheet column 5,
                        // and item[19] is column 20.
                        string cfop175 = item.Length > 4 ? (item[4]?.ToString() ?? "") : "";
                        string vl_oper175 = item.Length > 5 ? (item[5]?.ToString() ?? "") : "";
                        string cst_pis175 = item.Length > 7 ? (item[7]?.ToString() ?? "") : "";
                        string vl_bc_pis175 = item.Length > 8 ? (item[8]?.ToString() ?? "") : "";
                        string aliq_pis175 = item.Length > 9 ? (item[9]?.ToString() ?? "") : "";
                        string vl_pis175 = item.Length > 12 ? (item[12]?.ToString() ?? "") : "";
                        string cst_cofins175 = item.Length > 13 ? (item[13]?.ToString() ?? "") : "";
                        string vl_bc_cofins175 = item.Length > 14 ? (item[14]?.ToString() ?? "") : "";
                        string aliq_cofins175 = item.Length > 15 ? (item[15]?.ToString() ?? "") : "";
                        string vl_cofins175 = item.Length > 18 ? (item[18]?.ToString() ?? "") : "";
                        string cta_cont175 = item.Length > 19 ? (item[19]?.ToString() ?? "") : "";

                        itens.Add(new NotaItem
                        {
                            Tipo = "C175",
                            ID = id,
                            EntradaSaida = es,
                            Data = dt_doc,
                            NF = num_doc,
                            ChaveAcesso = chv_nfe,
                            CNPJ_Matriz = cnpjEmpresa,
                            CNPJ = imp.CNPJ,
                            Nome = imp.Nome,
                            CFOP = cfop175,
                            Valor = vl_oper175,
                            CST_PIS = cst_pis175,
                            Base_PIS = vl_bc_pis175,
                            Aliquota_PIS = aliq_pis175,
                            Valor_PIS = vl_pis175,
                            CST_COFINS = cst_cofins175,
                            Base_COFINS = vl_bc_cofins175,
                            Aliquota_COFINS = aliq_cofins175,
                            Valor_COFINS = vl_cofins175,
                            ContaContabil = cta_cont175,
                            DescricaoConta = dict0500.ContainsKey(cta_cont175) ? dict0500[cta_cont175] : ""
                        });
                    }
                }
                else
                {
                    // This branch runs for a C100 row with no child rows, including when both
                    // child sheets are absent. Columns 29 and 30 are read only when the sheet is
                    // wide enough.
                    string vlbc = (cols100 >= 29) ? (dadosC100[r, 29]?.ToString() ?? "") : "";
                    string vlapu = (cols100 >= 30) ? (dadosC100[r, 30]?.ToString() ?? "") : "";

                    // Exactly one record is produced for the whole document. Columns 29 and 30 go
                    // into Valor_PIS and Valor_COFINS as they stand, and the item-level fields
                    // keep their defaults.
                    itens.Add(new NotaItem
                    {
                        Tipo = "C100",
                        ID = id,
                        EntradaSaida = es,
                        Data = dt_doc,
                        NF = num_doc,
                        ChaveAcesso = chv_nfe,
                        CNPJ_Matriz = cnpjEmpresa,
                        CNPJ = imp.CNPJ,
                        Nome = imp.Nome,
                        Valor = vl_doc,
                        Valor_PIS = vlbc,
                        Valor_COFINS = vlapu
                    });
                }
            }
        }
    }
}
