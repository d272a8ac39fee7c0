/*
 * Turns the worksheet tabs Reg_D100 (with its child tabs Reg_D101 and Reg_D105), Reg_F100 and
 * Reg_F120 of an open workbook into flat NotaItem report rows. Each method reads one tab as a 2-D
 * array through ObterDadosAba and walks it from row 2 down. It resolves codes through the caller's
 * lookup dictionaries for participants, products, accounts and file headers, and appends the rows
 * to the shared itens list. D100 rows are first joined with their D101 and D105 children, which
 * are grouped by parent key before the main pass. The three methods only append to itens and never
 * read what another wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Emits at least one item per Reg_D100 row. A row with D101/D105 children yields one item
        /// per child position, carrying PIS fields from D101 and COFINS fields from D105.
        /// </summary>
        private static void ProcessarD100(dynamic workbook, 
            Dictionary<string, Participante> dict0150,
            Dictionary<string, string> dict010,
            Dictionary<string, string> dict0500,
            List<NotaItem> itens)
        {
            // Without a D100 tab nothing is added, but missing D101 or D105 tabs just leave their
            // indexes empty, so every D100 row becomes a single item without PIS/COFINS data.
            object[,]? d100 = ObterDadosAba(workbook, "Reg_D100");
            if (d100 == null) return;
            object[,]? d101 = ObterDadosAba(workbook, "Reg_D101");
            object[,]? d105 = ObterDadosAba(workbook, "Reg_D105");

            // Index D101 rows by parent record for fast lookup
            var d101ByNivel = new Dictionary<string, List<object[]>>();
            if (d101 != null)
            {
                int rowsD101 = d101.GetLength(0);
                for (int r = 2; r <= rowsD101; r++)
                {
                    int nivelD101 = -1;
                    // Searches the first five columns for the record marker; if it appears more
                    // than once, the last matching column wins. Rows without the marker are
                    // skipped and never indexed.
                    for (int c = 1; c <= Math.Min(5, d101.GetLength(1)); c++)
                        if (d101[r, c]?.ToString() == "D101") nivelD101 = c;
                    if (nivelD101 != -1)
                    {
                        int idxD101 = nivelD101 - 1;
                        // The parent key is read from the column just before the marker. A null
                        // cell becomes an empty key, so such rows are grouped together under "".
                        string parent = d101[r, idxD101]?.ToString()?.Trim() ?? "";
                        if (!d101ByNivel.ContainsKey(parent)) d101ByNivel[parent] = new List<object[]>();
                        // Stores a fixed 5-slot array: [0] at idx+4, [1] at idx+6, [2] at idx+7,
                        // [3] at idx+8 and [4] at idx+3, with "" past the last column. Example:
                        // marker in column 4 gives idx 3, so the columns read are 7, 9, 10, 11 and
                        // 6. The D100 pass reads slots 0 to 3 as CST, base, rate and amount, and
                        // slot 4 as the account.
                        d101ByNivel[parent].Add(new object[]
                        {
                            d101.GetLength(1) >= 4 + idxD101 ? d101[r, 4 + idxD101] : "",
                            d101.GetLength(1) >= 6 + idxD101 ? d101[r, 6 + idxD101] : "",
                            d101.GetLength(1) >= 7 + idxD101 ? d101[r, 7 + idxD101] : "",
                            d101.GetLength(1) >= 8 + idxD101 ? d101[r, 8 + idxD101] : "",
                            d101.GetLength(1) >= 3 + idxD101 ? d101[r, 3 + idxD101] : ""
                        });
                    }
                }
            }

            // Index D105 rows by parent record for fast lookup
            var d105ByNivel = new Dictionary<string, List<object[]>>();
            if (d105 != null)
            {
                int rowsD105 = d105.GetLength(0);
                // Same indexing and slot layout as for D101, producing the COFINS side of each
                // D100 row.
                for (int r = 2; r <= rowsD105; r++)
                {
                    int nivelD105 = -1;
                    for (int c = 1; c <= Math.Min(5, d105.GetLength(1)); c++)
                        if (d105[r, c]?.ToString() == "D105") nivelD105 = c;
                    if (nivelD105 != -1)
                    {
                        int idxD105 = nivelD105 - 1;
                        string parent = d105[r, idxD105]?.ToString()?.Trim() ?? "";
                        if (!d105ByNivel.ContainsKey(parent)) d105ByNivel[parent] = new List<object[]>();
                        d105ByNivel[parent].Add(new object[]
                        {
                            d105.GetLength(1) >= 4 + idxD105 ? d105[r, 4 + idxD105] : "",
                            d105.GetLength(1) >= 6 + idxD105 ? d105[r, 6 + idxD105] : "",
                            d105.GetLength(1) >= 7 + idxD105 ? d105[r, 7 + idxD105] : "",
                            d105.GetLength(1) >= 8 + idxD105 ? d105[r, 8 + idxD105] : "",
                            d105.GetLength(1) >= 3 + idxD105 ? d105[r, 3 + idxD105] : ""
                        });
                    }
                }
            }

            int rows = d100.GetLength(0);
            int cols = d100.GetLength(1);

            // Unlike the child tabs, every D100 row from row 2 on produces output, even one
            // without a marker.
            for (int r = 2; r <= rows; r++)
            {
                int nivel = -1;
                for (int c = 1; c <= Math.Min(5, cols); c++)
                    if (d100[r, c]?.ToString() == "D100") nivel = c;
                // A row with no D100 marker in the first five columns is read as if the marker
                // were in column 4.
                if (nivel == -1) nivel = 4;

                int idx = nivel - 1;
                // This key must match the parent column of the D101/D105 rows. Column 1 is used
                // only when the cell at idx-1 is null, not when it is blank.
                string id_spedD100 = d100[r, idx - 1]?.ToString()?.Trim() ?? d100[r, 1]?.ToString()?.Trim() ?? "";

                string id = d100[r, 2]?.ToString() ?? "";
                string idArquivo = d100[r, idx]?.ToString()?.Trim() ?? d100[r, 3]?.ToString()?.Trim() ?? "";
                // All fields are offsets from idx. Example with the marker in column 4 (idx 3):
                // operation type column 5, participant 7, NF 12, access key 13, date 14, total 18,
                // ICMS 23, account 26. Each offset beyond the last column yields "".
                string tipoOp = (cols >= idx + 2) ? d100[r, idx + 2]?.ToString() ?? "" : "";
                string codPart = (cols >= idx + 4) ? d100[r, idx + 4]?.ToString() ?? "" : "";
                string nf = (cols >= idx + 9) ? d100[r, idx + 9]?.ToString() ?? "" : "";
                string chave = (cols >= idx + 10) ? d100[r, idx + 10]?.ToString() ?? "" : "";
                // The date is taken from idx+11 when that cell exists and is not blank. Otherwise
                // the idx+10 cell, the one also read as the access key, is used.
                string data = (cols >= idx + 11 && !string.IsNullOrWhiteSpace(d100[r, idx + 11]?.ToString())) ? d100[r, idx + 11].ToString() : (cols >= idx + 10 ? d100[r, idx + 10]?.ToString() ?? "" : "");
                string valor = (cols >= idx + 15) ? d100[r, idx + 15]?.ToString() ?? "" : "";
                string icms = (cols >= idx + 20) ? d100[r, idx + 20]?.ToString() ?? "" : "";
                string conta = (cols >= idx + 23) ? d100[r, idx + 23]?.ToString() ?? "" : "";

                // An unknown participant code falls back to a default Participante, so CNPJ and
                // Nome come from its defaults instead of throwing.
                Participante p = dict0150.ContainsKey(codPart) ? dict0150[codPart] : new Participante();
                // Only "0" and "1" are mapped; any other operation code leaves EntradaSaida empty.
                string tipo = tipoOp == "0" ? "Entrada" : (tipoOp == "1" ? "Saída" : "");
                string cnpjMatriz = dict010.ContainsKey(idArquivo) ? dict010[idArquivo] : "";

                var itensD101 = d101ByNivel.ContainsKey(id_spedD100) ? d101ByNivel[id_spedD100] : new List<object[]>();
                var itensD105 = d105ByNivel.ContainsKey(id_spedD100) ? d105ByNivel[id_spedD100] : new List<object[]>();

                if (itensD101.Count == 0 && itensD105.Count == 0)
                {
                    itens.Add(new NotaItem
                    {
                        Tipo = "D100",
                        ID_SPED = id_spedD100,
                        ID = id,
                        EntradaSaida = tipo,
                        Data = FormatDataSped(data),
                        NF = nf,
                        ChaveAcesso = chave,
                        CNPJ_Matriz = cnpjMatriz,
                        CNPJ = p.CNPJ,
                        Nome = p.Nome,
                        Valor = valor,
                        ValorICMS = icms,
                        ContaContabil = conta,
                        DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : ""
                    });
                }
                else
                {
                    // Children are paired by position, not by any shared field. Example: 2 D101
                    // rows and 1 D105 row give 2 items, the second with all COFINS fields empty.
                    int maxRows = Math.Max(itensD101.Count, itensD105.Count);
                    for (int i = 0; i < maxRows; i++)
                    {
                        var d101Item = i < itensD101.Count ? itensD101[i] : null;
                        var d105Item = i < itensD105.Count ? itensD105[i] : null;

                        string cst_pis = d101Item?[0]?.ToString() ?? "";
                        string base_pis = d101Item?[1]?.ToString() ?? "";
                        string aliq_pis = d101Item?[2]?.ToString() ?? "";
                        string valor_pis = d101Item?[3]?.ToString() ?? "";
                        string cta_pis = d101Item?[4]?.ToString() ?? "";

                        string cst_cof = d105Item?[0]?.ToString() ?? "";
                        string base_cof = d105Item?[1]?.ToString() ?? "";
                        string aliq_cof = d105Item?[2]?.ToString() ?? "";
                        string valor_cof = d105Item?[3]?.ToString() ?? "";
                        string cta_cof = d105Item?[4]?.ToString() ?? "";

                        // Valor takes the D101 slot-4 value if non-empty, else the D105 slot-4
                        // value, else the D100 total read earlier.
                        string contaFinal = !string.IsNullOrEmpty(cta_pis) ? cta_pis : (!string.IsNullOrEmpty(cta_cof) ? cta_cof : valor);

                        itens.Add(new NotaItem
                        {
                            Tipo = "D100",
                            ID_SPED = id_spedD100,
                            ID = id,
                            EntradaSaida = tipo,
                            Data = FormatDataSped(data),
                            NF = nf,
                            ChaveAcesso = chave,
                            CNPJ_Matriz = cnpjMatriz,
                            CNPJ = p.CNPJ,
                            Nome = p.Nome,
                            Valor = contaFinal,
                            ValorICMS = icms,
                            ContaContabil = conta,
                            DescricaoConta = dict0500.ContainsKey(conta) ? dict0500[conta] : "",
                            CST_PIS = cst_pis,
                            Base_PIS = base_pis,
                            Aliquota_PIS = aliq_pis,
                            Valor_PIS = valor_pis,
                            CST_COFINS = cst_cof,
                            Base_COFINS = base_cof,
                            Aliquota_COFINS = aliq_cof,
                            Valor_COFINS = valor_cof
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Emits exactly one item per Reg_F100 row from fixed column positions, enriching it with
        /// participant, product and account lookups.
        /// </summary>
        private static void ProcessarF100(dynamic workbook,
            Dictionary<string, Participante> dict0150,
            Dictionary<string, Produto> dict0200,
            Dictionary<string, string> dict010,
            Dictionary<string, string> dict0500,
            List<NotaItem> itens)
        {
            object[,]? f100 = ObterDadosAba(workbook, "Reg_F100");
            if (f100 == null) return;

            int rows = f100.GetLength(0);
            int cols = f100.GetLength(1);

            for (int r = 2; r <= rows; r++)
            {
                string id_sped = f100[r, 1]?.ToString() ?? "";
                string id = f100[r, 2]?.ToString() ?? "";
                string cnpj_mat = f100[r, 3]?.ToString() ?? "";
                // Columns are fixed: operation type 5, participant 6, product 7, date 8, value 9,
                // PIS 10 to 13, COFINS 14 to 17. Any column past the sheet width reads as "".
                string tipoOp = cols >= 5 ? f100[r, 5]?.ToString() ?? "" : "";
                string codPart = cols >= 6 ? f100[r, 6]?.ToString() ?? "" : "";
                string codProd = cols >= 7 ? f100[r, 7]?.ToString() ?? "" : "";
                string data = cols >= 8 ? f100[r, 8]?.ToString() ?? "" : "";
                string valor = cols >= 9 ? f100[r, 9]?.ToString() ?? "" : "";
                string cst_pis = cols >= 10 ? f100[r, 10]?.ToString() ?? "" : "";
                string base_pis = cols >= 11 ? f100[r, 11]?.ToString() ?? "" : "";
                string aliq_pis = cols >= 12 ? f100[r, 12]?.ToString() ?? "" : "";
                string val_pis = cols >= 13 ? f100[r, 13]?.ToString() ?? "" : "";
                string cst_cof = cols >= 14 ? f100[r, 14]?.ToString() ?? "" : "";
                string base_cof = cols >= 15 ? f100[r, 15]?.ToString() ?? "" : "";
                string aliq_cof = cols >= 16 ? f100[r, 16]?.ToString() ?? "" : "";
                string val_cof = cols >= 17 ? f100[r, 17]?.ToString() ?? "" : "";
                // The account comes from column 20, so columns 18 and 19 are not read.
                string cta = cols >= 20 ? f100[r, 20]?.ToString() ?? "" : "";

                Participante p = dict0150.ContainsKey(codPart) ? dict0150[codPart] : new Participante();
                // An unknown product code yields a default Produto, whose defaults fill the
                // description, NCM, EXTIPI, barcode and service code.
                Produto prod = dict0200.ContainsKey(codProd) ? dict0200[codProd] : new Produto();
                string tipo = tipoOp == "0" ? "Entrada" : (tipoOp == "1" ? "Saída" : "");
                // Column 3 is the key into dict010, and the value found there becomes CNPJ_Matriz;
                // an unmatched key leaves it empty.
                string cnpjMatriz = dict010.ContainsKey(cnpj_mat) ? dict010[cnpj_mat] : "";

                itens.Add(new NotaItem
                {
                    Tipo = "F100",
                    ID_SPED = id_sped,
                    ID = id,
                    EntradaSaida = tipo,
                    Data = FormatDataSped(data),
                    CNPJ_Matriz = cnpjMatriz,
                    CNPJ = p.CNPJ,
                    Nome = p.Nome,
                    CodigoProduto = codProd,
                    DescricaoProduto = prod.Descricao,
                    NCM = prod.NCM,
                    EXTIPI = prod.EXTIPI,
                    CodigoBarra = prod.CodigoBarra,
                    CodigoServico = prod.CodigoServico,
                    Valor = valor,
                    CST_PIS = cst_pis,
                    Base_PIS = base_pis,
                    Aliquota_PIS = aliq_pis,
                    Valor_PIS = val_pis,
                    CST_COFINS = cst_cof,
                    Base_COFINS = base_cof,
                    Aliquota_COFINS = aliq_cof,
                    Valor_COFINS = val_cof,
                    ContaContabil = cta,
                    DescricaoConta = dict0500.ContainsKey(cta) ? dict0500[cta] : ""
                });
            }
        }

        /// <summary>
        /// Emits one item per Reg_F120 row. No participant or product is looked up, and the date
        /// comes from the dict0000 entry for the row's column-1 key.
        /// </summary>
        private static void ProcessarF120(dynamic workbook,
            Dictionary<string, string> dict010,
            Dictionary<string, string> dict0500,
            Dictionary<string, string> dict0000,
            List<NotaItem> itens)
        {
            object[,]? f120 = ObterDadosAba(workbook, "Reg_F120");
            if (f120 == null) return;

            int rows = f120.GetLength(0);
            int cols = f120.GetLength(1);

            for (int r = 2; r <= rows; r++)
            {
                string id_sped = f120[r, 1]?.ToString() ?? "";
                string id = f120[r, 2]?.ToString() ?? "";
                string cnpj_mat = f120[r, 3]?.ToString() ?? "";
                string valor = cols >= 9 ? f120[r, 9]?.ToString() ?? "" : "";
                string cst_pis = cols >= 11 ? f120[r, 11]?.ToString() ?? "" : "";
                string base_pis = cols >= 12 ? f120[r, 12]?.ToString() ?? "" : "";
                string aliq_pis = cols >= 13 ? f120[r, 13]?.ToString() ?? "" : "";
                string val_pis = cols >= 14 ? f120[r, 14]?.ToString() ?? "" : "";
                string cst_cof = cols >= 15 ? f120[r, 15]?.ToString() ?? "" : "";
                string base_cof = cols >= 16 ? f120[r, 16]?.ToString() ?? "" : "";
                string aliq_cof = cols >= 17 ? f120[r, 17]?.ToString() ?? "" : "";
                string val_cof = cols >= 18 ? f120[r, 18]?.ToString() ?? "" : "";
                string cta = cols >= 19 ? f120[r, 19]?.ToString() ?? "" : "";
                // Column 21 feeds DescricaoProduto, since these rows have no product code to look
                // up.
                string desc = cols >= 21 ? f120[r, 21]?.ToString() ?? "" : "";

                string cnpjMatriz = dict010.ContainsKey(cnpj_mat) ? dict010[cnpj_mat] : "";

                itens.Add(new NotaItem
                {
                    Tipo = "F120",
                    ID_SPED = id_sped,
                    ID = id,
                    EntradaSaida = "Entrada",
                    Data = dict0000.ContainsKey(id_sped) ? FormatDataSped(dict0000[id_sped]) : "",
                    CNPJ_Matriz = cnpjMatriz,
                    Valor = valor,
                    CST_PIS = cst_pis,
                    Base_PIS = base_pis,
                    Aliquota_PIS = aliq_pis,
                    Valor_PIS = val_pis,
                    CST_COFINS = cst_cof,
                    Base_COFINS = base_cof,
                    Aliquota_COFINS = aliq_cof,
                    Valor_COFINS = val_cof,
                    ContaContabil = cta,
                    DescricaoConta = dict0500.ContainsKey(cta) ? dict0500[cta] : "",
                    DescricaoProduto = desc
                });
            }
        }
    }
}
