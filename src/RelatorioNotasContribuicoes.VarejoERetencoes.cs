/*
 * Turns tax-record worksheets in a workbook into NotaItem rows appended to a caller-owned list,
 * one item per sheet row from row 2 on. Each method gets the sheet's cell array from ObterDadosAba
 * and returns without touching the list when that is null. It then reads cells by fixed 1-based
 * column positions, checking each against the sheet's column count so that columns a sheet lacks
 * become empty strings. Where a product code is read, dict0200 supplies NCM and description. Items
 * land in the list in the order the methods are called and rows are read, and only the adjustment
 * and retention methods parse or change numbers.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Fills either the PIS or the COFINS side of each item, chosen by isPis, and leaves the
        /// other side unset, so one call covers one tax. The column positions are passed in so
        /// several sheets with different layouts can share this code, and all values are copied as
        /// trimmed text without parsing.
        /// </summary>
        private static void ProcessarBlocoVarejoPadrao(dynamic workbook, string sheetName, string tipo, Dictionary<string,Produto> dict0200, List<NotaItem> itens, int cstPos, int bcPos, int aliqPos, int vlPos, bool isPis, int codItemPos = -1)
        {
            object[,] dados = ObterDadosAba(workbook, sheetName);
            if (dados == null) return;

            int rows = dados.GetLength(0);
            // Row 1 is never read, and a sheet with only that row adds nothing.
            for (int i = 2; i <= rows; i++)
            {
                // With the default codItemPos of -1, or a sheet narrower than that column, the
                // code is empty and the product lookups below use the empty string as key.
                string codItem = (codItemPos > 0 && dados.GetLength(1) >= codItemPos) ? dados[i, codItemPos]?.ToString()?.Trim() ?? "" : "";
                
                // When the code is not in dict0200, NCM stays empty and the description falls back
                // to the code itself, so an unknown product still shows something.
                string ncm = dict0200.ContainsKey(codItem) ? dict0200[codItem].NCM : "";
                string descProd = dict0200.ContainsKey(codItem) ? dict0200[codItem].Descricao : codItem;

                string cst = (dados.GetLength(1) >= cstPos) ? dados[i, cstPos]?.ToString()?.Trim() ?? "" : "";
                string bc = (dados.GetLength(1) >= bcPos) ? dados[i, bcPos]?.ToString()?.Trim() ?? "" : "";
                string aliq = (dados.GetLength(1) >= aliqPos) ? dados[i, aliqPos]?.ToString()?.Trim() ?? "" : "";
                string val = (dados.GetLength(1) >= vlPos) ? dados[i, vlPos]?.ToString()?.Trim() ?? "" : "";

                // Columns 1 and 2 are read as the SPED and record identifiers in every method
                // here.
                string idSped = (dados.GetLength(1) >= 1) ? dados[i, 1]?.ToString()?.Trim() ?? "" : "";
                string idReg = (dados.GetLength(1) >= 2) ? dados[i, 2]?.ToString()?.Trim() ?? "" : "";

                var novoItem = new NotaItem
                {
                    Tipo = tipo,
                    ID_SPED = idSped,
                    ID = idReg,
                    EntradaSaida = "Saída",
                    CodigoProduto = codItem,
                    DescricaoProduto = descProd,
                    NCM = ncm,
                    ContaContabil = tipo + " - VAREJO",
                    DescricaoConta = tipo + " - VAREJO"
                };

                if (isPis) {
                    novoItem.CST_PIS = cst; novoItem.Base_PIS = bc; novoItem.Aliquota_PIS = aliq; novoItem.Valor_PIS = val;
                } else {
                    novoItem.CST_COFINS = cst; novoItem.Base_COFINS = bc; novoItem.Aliquota_COFINS = aliq; novoItem.Valor_COFINS = val;
                }
                itens.Add(novoItem);
            }
        }

        /// <summary>
        /// Unlike the retail block, this reads CFOP and both tax sides from one row. It takes the
        /// product code from column 5, CFOP from 6, PIS from 9 to 12 and COFINS from 13 to 16.
        /// </summary>
        private static void ProcessarC870(dynamic workbook, Dictionary<string,Produto> dict0200, List<NotaItem> itens)
        {
            object[,] dados = ObterDadosAba(workbook, "Reg_C870");
            if (dados == null) return;

            int rows = dados.GetLength(0);
            for (int i = 2; i <= rows; i++)
            {
                string codItem = (dados.GetLength(1) >= 5) ? dados[i, 5]?.ToString()?.Trim() ?? "" : "";
                string cfop = (dados.GetLength(1) >= 6) ? dados[i, 6]?.ToString()?.Trim() ?? "" : "";

                string ncm = dict0200.ContainsKey(codItem) ? dict0200[codItem].NCM : "";
                string descProd = dict0200.ContainsKey(codItem) ? dict0200[codItem].Descricao : codItem;

                var novoItem = new NotaItem
                {
                    Tipo = "C870",
                    ID_SPED = (dados.GetLength(1) >= 1) ? dados[i, 1]?.ToString()?.Trim() ?? "" : "",
                    ID = (dados.GetLength(1) >= 2) ? dados[i, 2]?.ToString()?.Trim() ?? "" : "",
                    EntradaSaida = "Saída",
                    CodigoProduto = codItem,
                    DescricaoProduto = descProd,
                    NCM = ncm,
                    CFOP = cfop,
                    CST_PIS = (dados.GetLength(1) >= 9) ? dados[i, 9]?.ToString()?.Trim() ?? "" : "",
                    Base_PIS = (dados.GetLength(1) >= 10) ? dados[i, 10]?.ToString()?.Trim() ?? "" : "",
                    Aliquota_PIS = (dados.GetLength(1) >= 11) ? dados[i, 11]?.ToString()?.Trim() ?? "" : "",
                    Valor_PIS = (dados.GetLength(1) >= 12) ? dados[i, 12]?.ToString()?.Trim() ?? "" : "",
                    CST_COFINS = (dados.GetLength(1) >= 13) ? dados[i, 13]?.ToString()?.Trim() ?? "" : "",
                    Base_COFINS = (dados.GetLength(1) >= 14) ? dados[i, 14]?.ToString()?.Trim() ?? "" : "",
                    Aliquota_COFINS = (dados.GetLength(1) >= 15) ? dados[i, 15]?.ToString()?.Trim() ?? "" : "",
                    Valor_COFINS = (dados.GetLength(1) >= 16) ? dados[i, 16]?.ToString()?.Trim() ?? "" : ""
                };

                itens.Add(novoItem);
            }
        }

        /// <summary>
        /// Has no product lookup. It reads PIS CST from column 6 and base, rate and value from 8 to
        /// 10, and COFINS CST from 11 and base, rate and value from 13 to 15; CFOP comes from
        /// column 17.
        /// </summary>
        private static void ProcessarF500(dynamic workbook, List<NotaItem> itens)
        {
            object[,] dados = ObterDadosAba(workbook, "Reg_F500");
            if (dados == null) return;

            int rows = dados.GetLength(0);
            for (int i = 2; i <= rows; i++)
            {
                string cfop = (dados.GetLength(1) >= 17) ? dados[i, 17]?.ToString()?.Trim() ?? "" : "";

                var novoItem = new NotaItem
                {
                    Tipo = "F500",
                    ID_SPED = (dados.GetLength(1) >= 1) ? dados[i, 1]?.ToString()?.Trim() ?? "" : "",
                    ID = (dados.GetLength(1) >= 2) ? dados[i, 2]?.ToString()?.Trim() ?? "" : "",
                    EntradaSaida = "Saída",
                    CFOP = cfop,
                    CST_PIS = (dados.GetLength(1) >= 6) ? dados[i, 6]?.ToString()?.Trim() ?? "" : "",
                    Base_PIS = (dados.GetLength(1) >= 8) ? dados[i, 8]?.ToString()?.Trim() ?? "" : "",
                    Aliquota_PIS = (dados.GetLength(1) >= 9) ? dados[i, 9]?.ToString()?.Trim() ?? "" : "",
                    Valor_PIS = (dados.GetLength(1) >= 10) ? dados[i, 10]?.ToString()?.Trim() ?? "" : "",
                    CST_COFINS = (dados.GetLength(1) >= 11) ? dados[i, 11]?.ToString()?.Trim() ?? "" : "",
                    Base_COFINS = (dados.GetLength(1) >= 13) ? dados[i, 13]?.ToString()?.Trim() ?? "" : "",
                    Aliquota_COFINS = (dados.GetLength(1) >= 14) ? dados[i, 14]?.ToString()?.Trim() ?? "" : "",
                    Valor_COFINS = (dados.GetLength(1) >= 15) ? dados[i, 15]?.ToString()?.Trim() ?? "" : ""
                };

                itens.Add(novoItem);
            }
        }

        /// <summary>
        /// Each row carries only a value and a description, and the description is used as product,
        /// account and account description alike. isCredito only decides whether the item is marked
        /// as an entry or an exit; the sign comes from the indicator column.
        /// </summary>
        private static void ProcessarAjustes(dynamic workbook, string sheetName, string tipo, List<NotaItem> itens, bool isPis, bool isCredito)
        {
            object[,] dados = ObterDadosAba(workbook, sheetName);
            if (dados == null) return;

            int rows = dados.GetLength(0);
            for (int i = 2; i <= rows; i++)
            {
                // The indicator in column 5 sets the sign: "0" negates the value and any other
                // text, including empty, keeps it as read.
                string indicador = (dados.GetLength(1) >= 5) ? dados[i, 5]?.ToString()?.Trim() ?? "" : "";
                double valorDouble = 0;
                if (dados.GetLength(1) >= 6) {
                    // Dots are swapped for commas before parsing with the current culture, so the
                    // value is read with a comma as the decimal separator; a missing or unparsable
                    // cell leaves 0.
                    if (double.TryParse(dados[i, 6]?.ToString()?.Replace(".", ","), out double vd)) valorDouble = vd;
                }
                // For example, indicator "0" with a cell of 100.5 gives -100.5, which becomes
                // "-100.50" below, formatted in the current culture.
                if (indicador == "0") valorDouble = -valorDouble;

                string descricao = (dados.GetLength(1) >= 9) ? dados[i, 9]?.ToString()?.Trim() ?? "" : "";
                string dataStr = (dados.GetLength(1) >= 10) ? dados[i, 10]?.ToString()?.Trim() ?? "" : "";

                // Converter data DDMMAAAA para DD/MM/AAAA
                if (dataStr.Length == 8)
                {
                    dataStr = $"{dataStr.Substring(0,2)}/{dataStr.Substring(2,2)}/{dataStr.Substring(4,4)}";
                }

                var novoItem = new NotaItem
                {
                    Tipo = tipo,
                    ID_SPED = (dados.GetLength(1) >= 1) ? dados[i, 1]?.ToString()?.Trim() ?? "" : "",
                    ID = (dados.GetLength(1) >= 2) ? dados[i, 2]?.ToString()?.Trim() ?? "" : "",
                    Data = dataStr,
                    EntradaSaida = isCredito ? "Entrada" : "Saída",
                    DescricaoProduto = descricao,
                    ContaContabil = descricao,
                    DescricaoConta = descricao
                };

                if (isPis) {
                    // Only the value is set for adjustments; CST, base and rate stay unset.
                    novoItem.Valor_PIS = valorDouble.ToString("F2");
                } else {
                    novoItem.Valor_COFINS = valorDouble.ToString("F2");
                }
                itens.Add(novoItem);
            }
        }

        /// <summary>
        /// Reads retentions from Reg_F600, with the CNPJ in column 11, PIS in 12 and COFINS in 13,
        /// parsed in the same dot-to-comma way as the adjustments.
        /// </summary>
        private static void ProcessarRetencoes(dynamic workbook, List<NotaItem> itens)
        {
            object[,] dados = ObterDadosAba(workbook, "Reg_F600");
            if (dados == null) return;

            int rows = dados.GetLength(0);
            for (int i = 2; i <= rows; i++)
            {
                double pis = 0;
                double cofins = 0;

                if (dados.GetLength(1) >= 12) {
                    if (double.TryParse(dados[i, 12]?.ToString()?.Replace(".", ","), out double p)) pis = p;
                }
                if (dados.GetLength(1) >= 13) {
                    if (double.TryParse(dados[i, 13]?.ToString()?.Replace(".", ","), out double c)) cofins = c;
                }

                var novoItem = new NotaItem
                {
                    Tipo = "F600",
                    ID_SPED = (dados.GetLength(1) >= 1) ? dados[i, 1]?.ToString()?.Trim() ?? "" : "",
                    ID = (dados.GetLength(1) >= 2) ? dados[i, 2]?.ToString()?.Trim() ?? "" : "",
                    EntradaSaida = "Saída",
                    CNPJ = (dados.GetLength(1) >= 11) ? dados[i, 11]?.ToString()?.Trim() ?? "" : "",
                    Valor_PIS = (-Math.Abs(pis)).ToString("F2"),
                    Valor_COFINS = (-Math.Abs(cofins)).ToString("F2"),
                    Valor_PIS_Orig = (-Math.Abs(pis)).ToString("F2"),
                    Valor_COFINS_Orig = (-Math.Abs(cofins)).ToString("F2"),
                    DescricaoProduto = "RETENÇÃO NA FONTE",
                    ContaContabil = "RETENÇÃO NA FONTE",
                    DescricaoConta = "RETENÇÃO NA FONTE"
                };

                itens.Add(novoItem);
            }
        }
    }
}
