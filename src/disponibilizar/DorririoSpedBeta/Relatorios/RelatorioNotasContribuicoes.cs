/*
 * Flattens SPED contribution registers read from spreadsheet tabs into per-item NotaItem records,
 * and supplies small predicates for classifying those records. ProcessarC500 indexes each C500
 * parent row by its ID. It then walks the C501 and C505 child rows, joins each child to its
 * parent, and resolves the participant's name and CNPJ through the caller's 0150 dictionary. It
 * appends one NotaItem per matched child to the caller's list. All values are carried as trimmed
 * strings. The predicates test a CFOP's shape, a record type tag, the item's direction and whether
 * any amount is non-zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.Auditorias;
using System.Windows.Forms;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasContribuicoes
    {
        /// <summary>
        /// Value type of the dict0150 lookup that ProcessarC500 consults by participant code.
        /// </summary>
        public class Participante { public string CNPJ { get; set; } = ""; public string Nome { get; set; } = ""; }
        public class Produto { public string Descricao { get; set; } = ""; public string NCM { get; set; } = ""; public string CodigoServico { get; set; } = ""; public string EXTIPI { get; set; } = ""; public string CodigoBarra { get; set; } = ""; }
        /// <summary>
        /// Every field defaults to "", so columns a producer doesn't set stay blank rather than
        /// null; the C501 and C505 items below fill only a small subset.
        /// </summary>
        public class NotaItem { 
            public string Tipo { get; set; } = ""; 
            public string ID_SPED { get; set; } = "";
            public string ID { get; set; } = ""; 
            public string EntradaSaida { get; set; } = ""; 
            public string Data { get; set; } = ""; 
            public string NF { get; set; } = "";
            public string ChaveAcesso { get; set; } = "";
            public string CNPJ_Matriz { get; set; } = "";
            public string CNPJ { get; set; } = ""; 
            public string Nome { get; set; } = "";
            public string CodigoProduto { get; set; } = "";
            public string DescricaoProduto { get; set; } = ""; 
            public string NCM { get; set; } = "";
            public string CodigoServico { get; set; } = "";
            public string EXTIPI { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
            public string CFOP { get; set; } = ""; 
            public string Valor { get; set; } = "";
            public string ValorICMS { get; set; } = "";
            public string ValorICMS_ST { get; set; } = "";
            public string ValorIPI { get; set; } = "";
            public string ValorICMSSTRet { get; set; } = "";
            public string ValorICMSUFDest { get; set; } = "";
            public string CST_PIS { get; set; } = ""; public string CST_PIS_Orig { get; set; } = "";
            public string CST_COFINS { get; set; } = ""; public string CST_COFINS_Orig { get; set; } = "";
            public string Base_PIS { get; set; } = ""; public string Base_COFINS { get; set; } = "";
            public string Aliquota_PIS { get; set; } = ""; public string Aliquota_PIS_Orig { get; set; } = "";
            public string Valor_PIS { get; set; } = ""; public string Valor_PIS_Orig { get; set; } = "";
            public string Aliquota_COFINS { get; set; } = ""; public string Aliquota_COFINS_Orig { get; set; } = "";
            public string Valor_COFINS { get; set; } = ""; public string Valor_COFINS_Orig { get; set; } = "";
            public string ContaContabil { get; set; } = ""; 
            public string DescricaoConta { get; set; } = ""; 
            public string OrigemDado { get; set; } = ""; 
            public string ICMS_XML { get; set; } = ""; 
            public string ICMS_ST_XML { get; set; } = ""; 
            public string IPI_XML { get; set; } = ""; 
            public string Base_PIS_Orig { get; set; } = ""; 
            public string Base_COFINS_Orig { get; set; } = "";
            public string StatusAuditoria { get; set; } = "";
        }

        /// <summary>
        /// Appends to itens without clearing it. If the C500 tab yields null, nothing is added at
        /// all, while a null C501 or C505 tab only skips that pass.
        /// </summary>
        private static void ProcessarC500(dynamic workbook, Dictionary<string, Participante> dict0150, List<NotaItem> itens)
        {
            object[,] dados500 = ObterDadosAba(workbook, "Reg_C500");
            object[,] dados501 = ObterDadosAba(workbook, "Reg_C501");
            object[,] dados505 = ObterDadosAba(workbook, "Reg_C505");

            if (dados500 == null) return;

            // Parent rows keyed by their ID in column 2; if an ID repeats, the later row
            // overwrites the earlier one.
            Dictionary<string, object[]> mapC500 = new Dictionary<string, object[]>();
            int maxR500 = dados500.GetLength(0);
            int maxC500 = dados500.GetLength(1);
            // Starts at row 2, so row 1 is skipped, and indexes columns 1..GetLength, which relies
            // on the array returned by ObterDadosAba being 1-based.
            for (int i = 2; i <= maxR500; i++) {
                // Rows with an empty ID are not mapped, so children pointing at them produce no
                // item.
                string idR = dados500.GetLength(1) >= 2 && dados500[i, 2] != null ? dados500[i, 2].ToString().Trim() : "";
                if (!string.IsNullOrEmpty(idR)) {
                    // Sized maxC500 + 1 so that index c equals column c and index 0 stays unused;
                    // pai[5] below is column 5.
                    object[] row = new object[maxC500 + 1];
                    for(int c=1; c<=maxC500; c++) row[c] = dados500[i, c];
                    mapC500[idR] = row;
                }
            }

            if (dados501 != null)
            {
                int m501 = dados501.GetLength(0);
                for (int r = 2; r <= m501; r++)
                {
                    // Column 3 holds the parent C500 ID; children whose parent is absent from the
                    // map are skipped without notice.
                    string idPai = dados501.GetLength(1) >= 3 && dados501[r, 3] != null ? dados501[r, 3].ToString().Trim() : "";
                    if (!string.IsNullOrEmpty(idPai) && mapC500.ContainsKey(idPai)) {
                        object[] pai = mapC500[idPai];
                        // pai.Length is column count + 1, so "pai.Length > 5" means the sheet has
                        // at least 5 columns.
                        string cod = pai.Length > 5 && pai[5] != null ? pai[5].ToString().Trim() : "";
                        string ean = pai.Length > 10 && pai[10] != null ? pai[10].ToString().Trim() : "";
                        // The date comes from column 12, falling back to column 11 when it is
                        // empty.
                        string dt = pai.Length > 12 && pai[12] != null ? pai[12].ToString().Trim() : "";
                        if (string.IsNullOrEmpty(dt) && pai.Length > 11) dt = pai[11] != null ? pai[11].ToString().Trim() : "";
                        // Only an 8-character value is reformatted, split 2/2/4, e.g. "DDMMAAAA"
                        // becomes "DD/MM/AAAA"; any other length is kept as read.
                        if (dt.Length == 8) dt = $"{dt.Substring(0,2)}/{dt.Substring(2,2)}/{dt.Substring(4,4)}";
                        string chave = pai.Length > 18 && pai[18] != null ? pai[18].ToString().Trim() : "";
                        
                        // An unknown code yields the raw code as the name and a blank CNPJ.
                        // dict0150 must be non-null, and an empty code is looked up like any other
                        // key.
                        string nome = dict0150.ContainsKey(cod) ? dict0150[cod].Nome : cod;
                        string cnpj = dict0150.ContainsKey(cod) ? dict0150[cod].CNPJ : "";

                        // Items are always marked "Entrada", and NF takes parent column 10. Only
                        // the PIS side (CST, base, rate, amount) is filled, with Valor from child
                        // column 6.
                        itens.Add(new NotaItem { Tipo = "C501", ID_SPED = dados501.GetLength(1) >= 1 && dados501[r, 1] != null ? dados501[r, 1].ToString().Trim() : "", 
                            ID = dados501.GetLength(1) >= 2 && dados501[r, 2] != null ? dados501[r, 2].ToString().Trim() : "", EntradaSaida = "Entrada", Data = dt, NF = ean, ChaveAcesso = chave, Nome = nome, CNPJ = cnpj, 
                            DescricaoProduto = "ENERGIA/ÁGUA/GÁS (C500)", ContaContabil = "ENERGIA/ÁGUA/GÁS", DescricaoConta = "ENERGIA/ÁGUA/GÁS",
                            CST_PIS = dados501.GetLength(1) >= 5 && dados501[r, 5] != null ? dados501[r, 5].ToString().Trim() : "",
                            Valor = dados501.GetLength(1) >= 6 && dados501[r, 6] != null ? dados501[r, 6].ToString().Trim() : "",
                            Base_PIS = dados501.GetLength(1) >= 8 && dados501[r, 8] != null ? dados501[r, 8].ToString().Trim() : "",
                            Aliquota_PIS = dados501.GetLength(1) >= 9 && dados501[r, 9] != null ? dados501[r, 9].ToString().Trim() : "",
                            Valor_PIS = dados501.GetLength(1) >= 10 && dados501[r, 10] != null ? dados501[r, 10].ToString().Trim() : "" });
                    }
                }
            }

            // Mirrors the C501 pass but fills the COFINS side. A C500 with one C501 and one C505
            // child therefore yields two separate items, each carrying its own Valor.
            if (dados505 != null)
            {
                int m505 = dados505.GetLength(0);
                for (int r = 2; r <= m505; r++)
                {
                    string idPai = dados505.GetLength(1) >= 3 && dados505[r, 3] != null ? dados505[r, 3].ToString().Trim() : "";
                    if (!string.IsNullOrEmpty(idPai) && mapC500.ContainsKey(idPai)) {
                        object[] pai = mapC500[idPai];
                        string cod = pai.Length > 5 && pai[5] != null ? pai[5].ToString().Trim() : "";
                        string ean = pai.Length > 10 && pai[10] != null ? pai[10].ToString().Trim() : "";
                        string dt = pai.Length > 12 && pai[12] != null ? pai[12].ToString().Trim() : "";
                        if (string.IsNullOrEmpty(dt) && pai.Length > 11) dt = pai[11] != null ? pai[11].ToString().Trim() : "";
                        if (dt.Length == 8) dt = $"{dt.Substring(0,2)}/{dt.Substring(2,2)}/{dt.Substring(4,4)}";
                        string chave = pai.Length > 18 && pai[18] != null ? pai[18].ToString().Trim() : "";
                        
                        string nome = dict0150.ContainsKey(cod) ? dict0150[cod].Nome : cod;
                        string cnpj = dict0150.ContainsKey(cod) ? dict0150[cod].CNPJ : "";

                        itens.Add(new NotaItem { Tipo = "C505", ID_SPED = dados505.GetLength(1) >= 1 && dados505[r, 1] != null ? dados505[r, 1].ToString().Trim() : "", 
                            ID = dados505.GetLength(1) >= 2 && dados505[r, 2] != null ? dados505[r, 2].ToString().Trim() : "", EntradaSaida = "Entrada", Data = dt, NF = ean, ChaveAcesso = chave, Nome = nome, CNPJ = cnpj, 
                            DescricaoProduto = "ENERGIA/ÁGUA/GÁS (C500)", ContaContabil = "ENERGIA/ÁGUA/GÁS", DescricaoConta = "ENERGIA/ÁGUA/GÁS",
                            CST_COFINS = dados505.GetLength(1) >= 5 && dados505[r, 5] != null ? dados505[r, 5].ToString().Trim() : "",
                            Valor = dados505.GetLength(1) >= 6 && dados505[r, 6] != null ? dados505[r, 6].ToString().Trim() : "",
                            Base_COFINS = dados505.GetLength(1) >= 8 && dados505[r, 8] != null ? dados505[r, 8].ToString().Trim() : "",
                            Aliquota_COFINS = dados505.GetLength(1) >= 9 && dados505[r, 9] != null ? dados505[r, 9].ToString().Trim() : "",
                            Valor_COFINS = dados505.GetLength(1) >= 10 && dados505[r, 10] != null ? dados505[r, 10].ToString().Trim() : "" });
                    }
                }
            }
        }

        /// <summary>
        /// True only for exactly four digit characters: "5102" passes, while "510" and "51A2" fail.
        /// char.IsDigit also accepts non-ASCII Unicode decimal digits.
        /// </summary>
        internal static bool vf(string cfop)
        {
            return !string.IsNullOrEmpty(cfop) && cfop.Length == 4 && cfop.All(char.IsDigit);
        }

        /// <summary>
        /// Groups register rows as string arrays alongside the NotaItem they relate to.
        /// IdSpedDestino starts as "1" and DescrUnid as "" unless set.
        /// </summary>
        private class OmissaoC100Fiscal
        {
            public string[] Reg0150 { get; set; }
            public string[] Reg0200 { get; set; }
            public string[] RegC100 { get; set; }
            public string[] RegC170 { get; set; }
            public NotaItem ItemRef { get; set; }
            public string IdSpedDestino { get; set; } = "1";
            public string DescrUnid { get; set; } = "";
        }

        /// <summary>
        /// Exact, case-sensitive match on four tags, so the "C501" and "C505" items built above
        /// return false.
        /// </summary>
        internal static bool vg(string tipo)
        {
            return tipo == "C100" || tipo == "C170" || tipo == "C175" || tipo == "XML";
        }

        /// <summary>
        /// Exact match on "Entrada"; a null or differently cased value gives false.
        /// </summary>
        internal static bool vh(NotaItem d)
        {
            return d.EntradaSaida == "Entrada";
        }

        /// <summary>
        /// Prefix test on "Sa" guarded against null; any value starting with those two characters
        /// counts, regardless of what follows.
        /// </summary>
        internal static bool vi(NotaItem d)
        {
            return d.EntradaSaida != null && d.EntradaSaida.StartsWith("Sa");
        }

        /// <summary>
        /// True when any of Valor_PIS, Valor_COFINS, Valor or Base_PIS parses to a non-zero number.
        /// An item whose four fields are all blank or zero only gives false if ParseDoubleSafe maps
        /// those inputs to 0.
        /// </summary>
        internal static bool vj(NotaItem d)
        {
            return ParseDoubleSafe(d.Valor_PIS) != 0 || ParseDoubleSafe(d.Valor_COFINS) != 0 || ParseDoubleSafe(d.Valor) != 0 || ParseDoubleSafe(d.Base_PIS) != 0;
        }
    }
}
