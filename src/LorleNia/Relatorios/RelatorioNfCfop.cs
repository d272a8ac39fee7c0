/*
 * Turns rows of two pairs of workbook sheets into ItemAnalitico report rows appended to the
 * caller's list. ProcessarC190 and ProcessarD190 each read a parent sheet into a dictionary keyed
 * by the column 2 id, then walk the child sheet and join each child row to its parent through the
 * column 3 id. Every joined row gets an observation from ValidarCredito and an Entrada/Saída label
 * from the first digit of its operation code. Both methods append to the same list, so calling
 * both yields one combined set. ParseDouble converts the report's text numbers to double.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNfCfop
    {
        private static void ProcessarC190(dynamic workbook, Dictionary<string, RegraCfop> regras, List<ItemAnalitico> itens)
        {
            // Lê C100 (Aba Reg_C100)
            // Col B (GeraLanc)=1, C (IdSped)=2, F (UF)=5, L (Num)=11, M (Chave)=12, N (Data)=13
            object[,] c100 = ObterDadosAba(workbook, "Reg_C100");
            // Lê C190 (Aba Reg_C190)
            // Col B (GeraLanc)=1, C (IdSped)=2, D (IdPai/C100)=3, E (CST)=5, F (CFOP)=6, G (Aliq)=7, H (VlOp)=8, I (BasICMS)=9, J (VlICMS)=10
            object[,] c190 = ObterDadosAba(workbook, "Reg_C190");

            // A missing parent or child sheet adds nothing and raises no error.
            if (c100 == null || c190 == null) return;

            // Rows with the same id overwrite earlier ones, so the last row wins. Blank ids are
            // stored under the empty string.
            var notas = new Dictionary<string, (string Data, string Chave, string Num, string UF, string GeraLanc)>();
            int rowsC100 = c100.GetLength(0);
            int colsC100 = c100.GetLength(1);

            // The array is indexed from 1, so starting at 2 skips its first row.
            for (int i = 2; i <= rowsC100; i++)
            {
                // The column count is at least 1 for any row read here, so "Geral" only appears
                // when the cell itself is empty.
                string geraLanc = (colsC100 >= 1 ? c100[i, 1]?.ToString() : "Geral") ?? "Geral";
                // Column 2 is read without a width check, so the sheet must have at least two
                // columns.
                string idSped = c100[i, 2]?.ToString() ?? "";
                string UF = (colsC100 >= 5 ? c100[i, 5]?.ToString() : "") ?? "";
                // Each optional column is guarded by its own index, so a narrower sheet yields
                // empty strings rather than an out-of-range read.
                string chave = (colsC100 >= 12 ? c100[i, 12]?.ToString() : "") ?? "";
                string num = (colsC100 >= 11 ? c100[i, 11]?.ToString() : "") ?? "";
                string data = (colsC100 >= 13 ? c100[i, 13]?.ToString() : "") ?? "";
                notas[idSped] = (data, chave, num, UF, geraLanc);
            }

            int rowsC190 = c190.GetLength(0);
            int colsC190 = c190.GetLength(1);

            for (int i = 2; i <= rowsC190; i++)
            {
                string idPai = c190[i, 3]?.ToString() ?? "";
                
                // A child row whose parent id has no matching parent row is dropped silently.
                if (notas.ContainsKey(idPai))
                {
                    var nota = notas[idPai];
                    string cst = (colsC190 >= 5 ? c190[i, 5]?.ToString() : "") ?? "";
                    string cfop = (colsC190 >= 6 ? c190[i, 6]?.ToString() : "") ?? "";
                    string aliq = (colsC190 >= 7 ? c190[i, 7]?.ToString() : "") ?? "";
                    string ValorContabil = (colsC190 >= 8 ? c190[i, 8]?.ToString() : "") ?? ""; 
                    string baseIcms = (colsC190 >= 9 ? c190[i, 9]?.ToString() : "") ?? "";
                    string valorIcms = (colsC190 >= 10 ? c190[i, 10]?.ToString() : "") ?? "";
                    // Columns 12 and 14 lie past the mapping listed above and are read only when
                    // the sheet is that wide.
                    string valorIcmsSt = (colsC190 >= 12 ? c190[i, 12]?.ToString() : "") ?? "";
                    string valorIpi = (colsC190 >= 14 ? c190[i, 14]?.ToString() : "") ?? "";
                    
                    // The parent's column 5 value is passed as indOper. ValidarCredito only flags
                    // when it equals "0" or "1", so any other value gives an empty observation.
                    string observacao = ValidarCredito(nota.UF, cfop, valorIcms, regras);
                    // A code starting with 1, 2 or 3 counts as Entrada; everything else, including
                    // an empty code, is Saída. For example, "1102" is Entrada and "5102" is Saída.
                    string tipoOperacao = cfop.StartsWith("1") || cfop.StartsWith("2") || cfop.StartsWith("3") ? "Entrada" : "Saída";

                    // The IdSped field receives the parent's column 1 value, not its column 2 id.
                    itens.Add(new ItemAnalitico {
                        IdSped = nota.GeraLanc,
                        TipoOperacao = tipoOperacao,
                        Data = nota.Data,
                        Chave = nota.Chave,
                        NF = nota.Num,
                        CFOP = cfop,
                        CST = cst,
                        ValorContabil = ValorContabil,
                        BaseICMS = baseIcms,
                        AliquotaICMS = aliq,
                        ValorICMS = valorIcms,
                        ValorICMSST = valorIcmsSt,
                        ValorIPI = valorIpi,
                        OBS = observacao
                    });
                }
            }
        }

        private static void ProcessarD190(dynamic workbook, Dictionary<string, RegraCfop> regras, List<ItemAnalitico> itens)
        {
            // Assumindo columns similares para D100/D190
            object[,] d100 = ObterDadosAba(workbook, "Reg_D100");
            object[,] d190 = ObterDadosAba(workbook, "Reg_D190");

            if (d100 == null || d190 == null) return;

            var conhecimentos = new Dictionary<string, (string Data, string Chave, string Num, string UF, string GeraLanc)>();
            int rowsD100 = d100.GetLength(0);
            int colsD100 = d100.GetLength(1);

            for (int i = 2; i <= rowsD100; i++)
            {
                string geraLanc = (colsD100 >= 1 ? d100[i, 1]?.ToString() : "Geral") ?? "Geral";
                string idSped = d100[i, 2]?.ToString() ?? "";
                string UF = (colsD100 >= 5 ? d100[i, 5]?.ToString() : "") ?? "";
                // The parent layout here is shifted by one from the C100 sheet: key in 13, number
                // in 12, date in 14.
                string chave = (colsD100 >= 13 ? d100[i, 13]?.ToString() : "") ?? "";
                string num = (colsD100 >= 12 ? d100[i, 12]?.ToString() : "") ?? "";
                string data = (colsD100 >= 14 ? d100[i, 14]?.ToString() : "") ?? "";
                conhecimentos[idSped] = (data, chave, num, UF, geraLanc);
            }

            int rowsD190 = d190.GetLength(0);
            int colsD190 = d190.GetLength(1);

            for (int i = 2; i <= rowsD190; i++)
            {
                string idPai = d190[i, 3]?.ToString() ?? "";

                if (conhecimentos.ContainsKey(idPai))
                {
                    var ct = conhecimentos[idPai];
                    // Column 5 goes to the CST field and column 6 to the CFOP field, the reverse
                    // of the C190 layout.
                    string cod = (colsD190 >= 5 ? d190[i, 5]?.ToString() : "") ?? "";
                    string cst = (colsD190 >= 6 ? d190[i, 6]?.ToString() : "") ?? "";
                    string aliq = (colsD190 >= 7 ? d190[i, 7]?.ToString() : "") ?? "";
                    string vrSaida = (colsD190 >= 8 ? d190[i, 8]?.ToString() : "") ?? "";
                    string vlBase = (colsD190 >= 9 ? d190[i, 9]?.ToString() : "") ?? "";
                    string valorIcms = (colsD190 >= 10 ? d190[i, 10]?.ToString() : "") ?? "";
                    
                    // Column 6, held in cst, plays the role of the CFOP, both for validation and
                    // for the Entrada/Saída test.
                    string observacao = ValidarCredito(ct.UF, cst, valorIcms, regras);
                    string tipoOperacao = cst.StartsWith("1") || cst.StartsWith("2") || cst.StartsWith("3") ? "Entrada" : "Saída";

                    // These rows carry no ST or IPI columns, so both values are fixed at "0".
                    itens.Add(new ItemAnalitico
                    {
                        IdSped = ct.GeraLanc,
                        TipoOperacao = tipoOperacao,
                        Data = ct.Data,
                        Chave = ct.Chave,
                        NF = ct.Num,
                        CFOP = cst,
                        CST = cod,
                        ValorContabil = vrSaida,
                        BaseICMS = vlBase,
                        AliquotaICMS = aliq,
                        ValorICMS = valorIcms,
                        ValorICMSST = "0",
                        ValorIPI = "0",
                        OBS = observacao
                    });
                }
            }
        }

        /// <summary>
        /// Returns an empty string unless the code and a positive ICMS value are present and a rule
        /// or fallback suffix flags the row.
        /// </summary>
        private static string ValidarCredito(string indOper, string cfop, string vlIcms, Dictionary<string, RegraCfop> regras)
        {
            if (string.IsNullOrEmpty(cfop) || string.IsNullOrEmpty(vlIcms)) return "";

            decimal val = 0;
            // Commas become dots before an invariant parse, so "12,50" becomes 12.5. A failed
            // parse leaves val at 0; for example, "1.234,56" turns into "1.234.56", which does not
            // parse.
            decimal.TryParse(vlIcms.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val);

            // Zero, negative or unparseable values never produce an observation.
            if (val <= 0) return "";

            // For a known code, a rule that does not allow credit flags the row only when indOper
            // is "0" or "1", each with its own message.
            if (regras.ContainsKey(cfop))
            {
                if (indOper == "0" && !regras[cfop].PermiteCredito)
                    return $"Verificar crédito indevido para CFOP {cfop}";
                
                if (indOper == "1" && !regras[cfop].PermiteCredito)
                    return $"Verificar débito indevido/não tributado para CFOP {cfop}";
            }
            else if (indOper == "0")
            {
                 // An unknown code is checked only for indOper "0", and only by its last three
                 // digits. For example, "1949" yields the Regra Geral message.
                 if (cfop.EndsWith("949") || cfop.EndsWith("556") || cfop.EndsWith("407"))
                    return $"Verificar crédito indevido para CFOP {cfop} (Regra Geral)";
            }
            return "";
        }

        /// <summary>
        /// Blank text gives 0.0. A comma becomes a dot before an invariant-culture parse, so "3,5"
        /// gives 3.5, and any failed parse also gives 0.0.
        /// </summary>
        private static double ParseDouble(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0.0;
            if (double.TryParse(val.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res)) return res;
            return 0.0;
        }
    }
}
