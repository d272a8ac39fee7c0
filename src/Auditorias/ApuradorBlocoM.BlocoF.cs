/*
 * Turns rows of the Reg_F120, Reg_F130 and Reg_F550 sheets of the workbook into ItemTributo
 * entries, and holds the lookups that turn such entries into codes. The Processar methods share
 * one pattern: fetch a sheet with ObterDadosAba, walk its 1-based rows from row 2, add every
 * non-empty id to idsSped, and add an item to the P list and/or the C list when that side's CST is
 * in the caller's set and its base is positive. DeterminarNatBcCred picks a NatBcCred code from
 * the CFOP and from the item type, using a map that ObterTipoItemDict builds from Reg_0200. The
 * remaining public methods map codes to a description, a CodCred or a CodCont.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBlocoM
    {
        /// <summary>
        /// F120 and F130 are read by the same loop with shifted column positions, and each item
        /// carries the row's id and NatBcCred. The caller passes in the lists and idsSped and gets
        /// them filled in place. A sheet that comes back null is skipped, and the other sheet is
        /// still read.
        /// </summary>
        private static void ProcessarF120_F130(object wbAtivo, HashSet<string> cstCred, List<ItemTributo> credP, List<ItemTributo> credC, HashSet<string> idsSped)
        {
            object[,] f120 = ObterDadosAba((dynamic)wbAtivo, "Reg_F120");
            if (f120 != null)
            {
                int rows = f120.GetLength(0);
                int cols = f120.GetLength(1);
                // The loop runs up to rows inclusive because the array is 1-based, so row 1 is
                // never read as data.
                for (int r = 2; r <= rows; r++)
                {
                    // Every column read is guarded by cols, so a narrower sheet yields empty
                    // strings or zero instead of an index error.
                    string id = cols >= 1 ? (f120[r, 1]?.ToString()?.Trim() ?? "") : "";
                    if (!string.IsNullOrEmpty(id))
                    {
                        // The id is recorded even when neither CST qualifies, so idsSped lists
                        // every row with an id, not only the rows that produce items.
                        idsSped.Add(id);
                        // The default "10" applies only when the column is missing or the cell is
                        // null. An empty cell yields "" and stays empty.
                        string natBc = cols >= 5 ? (f120[r, 5]?.ToString()?.Trim() ?? "10") : "10";
                        string cstP = cols >= 11 ? (f120[r, 11]?.ToString()?.Trim() ?? "") : "";
                        double baseP = cols >= 12 ? ParseDoubleSafe(f120[r, 12]?.ToString()) : 0;
                        double aliqP = cols >= 13 ? ParseDoubleSafe(f120[r, 13]?.ToString()) : 0;
                        double valP = cols >= 14 ? ParseDoubleSafe(f120[r, 14]?.ToString()) : 0;
                        string cstC = cols >= 15 ? (f120[r, 15]?.ToString()?.Trim() ?? "") : "";
                        double baseC = cols >= 16 ? ParseDoubleSafe(f120[r, 16]?.ToString()) : 0;
                        double aliqC = cols >= 17 ? ParseDoubleSafe(f120[r, 17]?.ToString()) : 0;
                        double valC = cols >= 18 ? ParseDoubleSafe(f120[r, 18]?.ToString()) : 0;
                        // Both conditions must hold, so a row whose CST is in cstCred but whose
                        // base is 0 is dropped. The P and C sides are tested independently, so one
                        // row can produce zero, one or two items.
                        if (cstCred.Contains(cstP) && baseP > 0)
                        {
                            credP.Add(new ItemTributo { IdSped = id, NatBcCred = natBc, Cst = cstP, Aliquota = aliqP, BaseCalculo = baseP, ValorTributo = valP });
                        }
                        if (cstCred.Contains(cstC) && baseC > 0)
                        {
                            credC.Add(new ItemTributo { IdSped = id, NatBcCred = natBc, Cst = cstC, Aliquota = aliqC, BaseCalculo = baseC, ValorTributo = valC });
                        }
                    }
                }
            }
            // F130 repeats the F120 logic, with the default "09" and the P/C values starting at
            // column 14 instead of 11.
            object[,] f130 = ObterDadosAba((dynamic)wbAtivo, "Reg_F130");
            if (f130 != null)
            {
                int rows = f130.GetLength(0);
                int cols = f130.GetLength(1);
                for (int r = 2; r <= rows; r++)
                {
                    string id = cols >= 1 ? (f130[r, 1]?.ToString()?.Trim() ?? "") : "";
                    if (!string.IsNullOrEmpty(id))
                    {
                        idsSped.Add(id);
                        string natBc = cols >= 5 ? (f130[r, 5]?.ToString()?.Trim() ?? "09") : "09";
                        string cstP = cols >= 14 ? (f130[r, 14]?.ToString()?.Trim() ?? "") : "";
                        double baseP = cols >= 15 ? ParseDoubleSafe(f130[r, 15]?.ToString()) : 0;
                        double aliqP = cols >= 16 ? ParseDoubleSafe(f130[r, 16]?.ToString()) : 0;
                        double valP = cols >= 17 ? ParseDoubleSafe(f130[r, 17]?.ToString()) : 0;
                        string cstC = cols >= 18 ? (f130[r, 18]?.ToString()?.Trim() ?? "") : "";
                        double baseC = cols >= 19 ? ParseDoubleSafe(f130[r, 19]?.ToString()) : 0;
                        double aliqC = cols >= 20 ? ParseDoubleSafe(f130[r, 20]?.ToString()) : 0;
                        double valC = cols >= 21 ? ParseDoubleSafe(f130[r, 21]?.ToString()) : 0;
                        if (cstCred.Contains(cstP) && baseP > 0)
                        {
                            credP.Add(new ItemTributo { IdSped = id, NatBcCred = natBc, Cst = cstP, Aliquota = aliqP, BaseCalculo = baseP, ValorTributo = valP });
                        }
                        if (cstCred.Contains(cstC) && baseC > 0)
                        {
                            credC.Add(new ItemTributo { IdSped = id, NatBcCred = natBc, Cst = cstC, Aliquota = aliqC, BaseCalculo = baseC, ValorTributo = valC });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same row walk as F120/F130, but tests against cstDeb and fills debP/debC.
        /// Items carry ReceitaBruta from column 5 and no NatBcCred. Columns 7 and 12 are never
        /// read. Here a missing sheet returns at once.
        /// </summary>
        private static void ProcessarF550(object wbAtivo, HashSet<string> cstDeb, List<ItemTributo> debP, List<ItemTributo> debC, HashSet<string> idsSped)
        {
            object[,] f550 = ObterDadosAba((dynamic)wbAtivo, "Reg_F550");
            if (f550 == null) return;

            int rows = f550.GetLength(0);
            int cols = f550.GetLength(1);
            for (int r = 2; r <= rows; r++)
            {
                string id = cols >= 1 ? (f550[r, 1]?.ToString()?.Trim() ?? "") : "";
                if (string.IsNullOrEmpty(id)) continue;

                idsSped.Add(id);
                double recBruta = cols >= 5 ? ParseDoubleSafe(f550[r, 5]?.ToString()) : 0;
                string cstP = cols >= 6 ? (f550[r, 6]?.ToString()?.Trim() ?? "") : "";
                double baseP = cols >= 8 ? ParseDoubleSafe(f550[r, 8]?.ToString()) : 0;
                double aliqP = cols >= 9 ? ParseDoubleSafe(f550[r, 9]?.ToString()) : 0;
                double valP = cols >= 10 ? ParseDoubleSafe(f550[r, 10]?.ToString()) : 0;
                string cstC = cols >= 11 ? (f550[r, 11]?.ToString()?.Trim() ?? "") : "";
                double baseC = cols >= 13 ? ParseDoubleSafe(f550[r, 13]?.ToString()) : 0;
                double aliqC = cols >= 14 ? ParseDoubleSafe(f550[r, 14]?.ToString()) : 0;
                double valC = cols >= 15 ? ParseDoubleSafe(f550[r, 15]?.ToString()) : 0;

                if (cstDeb.Contains(cstP) && baseP > 0)
                {
                    debP.Add(new ItemTributo { IdSped = id, Cst = cstP, Aliquota = aliqP, ReceitaBruta = recBruta, BaseCalculo = baseP, ValorTributo = valP });
                }
                if (cstDeb.Contains(cstC) && baseC > 0)
                {
                    debC.Add(new ItemTributo { IdSped = id, Cst = cstC, Aliquota = aliqC, ReceitaBruta = recBruta, BaseCalculo = baseC, ValorTributo = valC });
                }
            }
        }

        /// <summary>
        /// Rules are checked in a fixed order and the first match wins: specific CFOP prefixes,
        /// then the item type from dictTipoItem, then broader CFOP patterns on digits 2 to 4, then
        /// "01". Dots are removed first, so "1.201" becomes "1201" and returns "12" before the item
        /// type is consulted.
        /// </summary>
        public static string DeterminarNatBcCred(string cfop, string codItem, Dictionary<string, string> dictTipoItem)
        {
            string cf = string.IsNullOrEmpty(cfop) ? "" : cfop.Trim().Replace(".", "");
            if (cf.Length >= 4)
            {
                if (cf.StartsWith("120") || cf.StartsWith("220")) return "12"; // Devolução de venda tributada
            }
            if (cf.Length >= 4)
            {
                if (cf.StartsWith("125") || cf.StartsWith("225")) return "04";
            }
            if (cf.Length >= 4)
            {
                if (cf.StartsWith("135") || cf.StartsWith("235")) return "07";
            }
            if (cf.Length >= 4)
            {
                if (cf.StartsWith("1551") || cf.StartsWith("2551") || cf.StartsWith("3551") || cf.StartsWith("1406") || cf.StartsWith("2406")) return "09";
            }
            if (cf.Length >= 4)
            {
                if (cf.StartsWith("1126") || cf.StartsWith("2126") || cf.StartsWith("1128") || cf.StartsWith("2128")) return "03";
            }

            // Categorização via Cadastro de Itens (0200) TipoItem
            if (!string.IsNullOrEmpty(codItem) && dictTipoItem != null && dictTipoItem.TryGetValue(codItem, out var tipoItem))
            {
                // Reached only when no CFOP prefix above matched and the item code is in the map.
                // A type not listed here falls through to the CFOP fallback.
                if (tipoItem == "01" || tipoItem == "02" || tipoItem == "03" || tipoItem == "04" || tipoItem == "05" || tipoItem == "06" || tipoItem == "10") return "02"; // Insumo
                if (tipoItem == "00") return "01"; // Revenda
                if (tipoItem == "08") return "09"; // Imobilizado
                if (tipoItem == "09") return "03"; // Serviço
            }

            // Fallback pelo CFOP
            if (cf.Length >= 4)
            {
                // Dropping the first digit lets one pattern cover every leading digit. For "1101",
                // cfDesc is "101" and the result is "02". For "5102", cfDesc is "102" and the
                // result is "01".
                string cfDesc = cf.Substring(1);
                if (cfDesc.StartsWith("101") || cfDesc.StartsWith("111") || cfDesc.StartsWith("113") || cfDesc.StartsWith("116") ||
                    cfDesc.StartsWith("117") || cfDesc.StartsWith("118") || cfDesc.StartsWith("120") || cfDesc.StartsWith("121") ||
                    cfDesc.StartsWith("122") || cfDesc.StartsWith("124") || cfDesc.StartsWith("125") || cfDesc.StartsWith("401"))
                {
                    return "02";
                }
                else if (cfDesc.StartsWith("102") || cfDesc.StartsWith("403"))
                {
                    return "01";
                }
            }

            // Also reached when cfop is null, empty or shorter than four characters and the item
            // lookup found nothing.
            return "01"; // Padrão revenda
        }

        public static string DeterminarNatBcCredPorCfop(string cfop)
        {
            // An empty item code and a null map skip the item-type step, which leaves only the
            // CFOP rules and the default.
            return DeterminarNatBcCred(cfop, "", null);
        }

        private static Dictionary<string, string> ObterTipoItemDict(object wbAtivo)
        {
            // Keys are case-insensitive, so lookups by item code ignore letter case.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] arr0200 = ObterDadosAba((dynamic)wbAtivo, "Reg_0200");
                if (arr0200 != null)
                {
                    int rows = arr0200.GetLength(0);
                    int cols = arr0200.GetLength(1);
                    for (int i = 2; i <= rows; i++)
                    {
                        // The item code comes from column 5 and its type from column 10. Rows
                        // missing either value are ignored.
                        string cod = cols >= 5 ? (arr0200[i, 5]?.ToString()?.Trim() ?? "") : "";
                        string tipo = cols >= 10 ? (arr0200[i, 10]?.ToString()?.Trim() ?? "") : "";
                        if (!string.IsNullOrEmpty(cod) && !string.IsNullOrEmpty(tipo))
                        {
                            // Indexer assignment means a repeated code keeps the type from its
                            // last row.
                            dict[cod] = tipo;
                        }
                    }
                }
            }
            catch { }
            // Any failure while reading is swallowed, so the caller gets whatever was loaded
            // before the failure, possibly an empty map.
            return dict;
        }

        public static string ObterDescricaoNatBc(string nat)
        {
            switch (nat)
            {
                case "01": return "Aquisição de bens para revenda";
                case "02": return "Aquisição de bens utilizados como insumo";
                case "03": return "Aquisição de serviços utilizados como insumo";
                case "04": return "Energia elétrica e térmica";
                case "05": return "Aluguéis de prédios";
                case "06": return "Aluguéis de máquinas e equipamentos";
                case "07": return "Armazenagem e frete na operação de venda";
                case "08": return "Contraprestações de arrendamento mercantil";
                case "09": return "Máquinas e equipamentos (Ativo Imobilizado)";
                case "10": return "Depreciação de máquinas e equipamentos";
                case "11": return "Amortização de edificações e benfeitorias";
                case "12": return "Devolução de vendas tributadas";
                // Any unlisted value, including null, gets this generic text.
                default: return "Outras operações com direito a crédito";
            }
        }

        /// <summary>
        /// The code is prefix plus suffix. The CST picks 100, 200 or 300, and the later checks pick
        /// the suffix in this order: import, then natBc "18", then CST 60 to 66, then the rate.
        /// Example: CST "50", not an import, PIS rate 1.65 gives 100 + 1 = "101". CST "51" at 1.0
        /// gives 200 + 2 = "202". CST "61" gives 200 + 6 = "206".
        /// </summary>
        public static string DeterminarCodCred(string cst, double aliq, bool isImport, string natBc, bool isPIS)
        {
            int prefixo = 100;
            if (cst == "51" || cst == "61") prefixo = 200;
            else if (cst == "52" || cst == "62") prefixo = 300;

            int sufixo = 1; // Alíquota Básica
            if (isImport)
            {
                sufixo = 8; // Importação Pagto Desembaraço
            }
            else if (natBc == "18")
            {
                sufixo = 4;
            }
            else if (cst == "60" || cst == "61" || cst == "62" || cst == "63" || cst == "64" || cst == "65" || cst == "66")
            {
                sufixo = 6; // Monofásica
            }
            else
            {
                double aliqBasica = isPIS ? 1.65 : 7.6;
                // Rates are in percent. A rate within 0.001 of the basic rate counts as basic (1),
                // and any other rate gives 2.
                sufixo = Math.Abs(aliq - aliqBasica) < 0.001 ? 1 : 2;
            }

            return (prefixo + sufixo).ToString();
        }

        /// <summary>
        /// codIncTrib "2" wins over every CST. CST "05" maps to "04", and any other CST, including
        /// null, falls to "01".
        /// </summary>
        public static string DeterminarCodCont(string cst, double aliq, string codIncTrib)
        {
            if (codIncTrib == "2") return "31";
            if (cst == "01") return "01";
            if (cst == "02") return "02";
            if (cst == "03") return "03";
            if (cst == "05") return "04";
            return "01"; // Receita bruta padrão básica
        }
    }
}
