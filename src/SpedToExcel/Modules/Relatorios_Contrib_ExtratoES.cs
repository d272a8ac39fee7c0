/*
 * Turns split register records (F130, F550, F600) into rows and writes those rows to an Excel
 * worksheet. Each Adicionar method reads fixed positions of a field array through GetVal and
 * builds a dictionary keyed by column name. Code fields get a leading apostrophe, and account and
 * participant descriptions are looked up in the maps passed in. PreencherAba then turns a list of
 * such rows into one object matrix, converting monetary and date columns by their names. It writes
 * the matrix in a single assignment and then formats the columns and the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Relatorios
{
    public static partial class ExtratoEntradasSaidasContrib
    {
        /// <summary>
        /// Builds one F130 row that is always marked "Entrada", reading positions 2 to 21. Unlike
        /// F550 and F600, the apostrophe is added even when the field is empty, so a missing code
        /// becomes a lone "'" and not "".
        /// </summary>
        private static void AdicionarF130(List<Dictionary<string, string>> lista, string[] item, string mesAno, Dictionary<string, string> map0500)
        {
            var d = new Dictionary<string, string>();
            d["MES_ANO"] = mesAno;
            d["ENTRADA_SAIDA"] = "Entrada";
            // The apostrophe makes Excel keep the value as text, so codes with leading zeros
            // survive the write in PreencherAba.
            d["NAT_BC_CRED"] = "'" + GetVal(item, 2);
            d["IDENT_BEM_IMOB"] = "'" + GetVal(item, 3);
            d["IND_ORIG_CRED"] = "'" + GetVal(item, 4);
            d["IND_UTIL_BEM_IMOB"] = "'" + GetVal(item, 5);
            d["MES_OPER_AQUIS"] = "'" + GetVal(item, 6);
            // Value fields (VL_ and PARC_ names) are left without an apostrophe, and
            // IsColunaMonetaria matches them, so PreencherAba can store them as numbers.
            d["VL_OPER_AQUIS"] = GetVal(item, 7);
            d["PARC_OPER_NAO_BC_CRED"] = GetVal(item, 8);
            d["VL_BC_CRED"] = GetVal(item, 9);
            d["IND_NR_PARC"] = "'" + GetVal(item, 10);
            d["CST_PIS"] = "'" + GetVal(item, 11);
            d["VL_BC_PIS"] = GetVal(item, 12);
            d["ALIQ_PIS"] = GetVal(item, 13);
            d["VL_PIS"] = GetVal(item, 14);
            d["CST_COFINS"] = "'" + GetVal(item, 15);
            d["VL_BC_COFINS"] = GetVal(item, 16);
            d["ALIQ_COFINS"] = GetVal(item, 17);
            d["VL_COFINS"] = GetVal(item, 18);
            d["COD_CTA"] = "'" + GetVal(item, 19);
            // The lookup uses the raw account code, not the apostrophe-prefixed copy stored in
            // COD_CTA.
            d["DESC_CTA"] = ObterDescConta(GetVal(item, 19), map0500);
            d["COD_CCUS"] = "'" + GetVal(item, 20);
            d["DESC_BEM_IMOB"] = GetVal(item, 21);
            lista.Add(d);
        }

        /// <summary>
        /// Builds one F550 row. Its direction comes from the CFOP at position 14 and the CST at
        /// position 3, with "Saída" as the fallback.
        /// </summary>
        private static void AdicionarF550(List<Dictionary<string, string>> lista, string[] item, string mesAno, Dictionary<string, string> map0500)
        {
            var d = new Dictionary<string, string>();
            d["MES_ANO"] = mesAno;

            string gCfop = GetVal(item, 14);
            string gCst = GetVal(item, 3); 

            // Example: CFOP "1102" and CST "50" give "Entrada", because the CFOP does not start
            // with 5, 6 or 7 and CST 50 falls in 50–66.
            d["ENTRADA_SAIDA"] = DeterminarOperacaoPorCfopECst(gCfop, gCst, "Saída");
            
            d["VL_REC_COMP"] = GetVal(item, 2);
            string g3 = GetVal(item, 3);
            // The prefix is added only when the field is non-empty, so absent codes stay "" and do
            // not become a lone apostrophe.
            d["CST_PIS"] = !string.IsNullOrEmpty(g3) ? "'" + g3 : "";
            
            d["VL_DESC_PIS"] = GetVal(item, 4);
            d["VL_BC_PIS"] = GetVal(item, 5);
            d["ALIQ_PIS"] = GetVal(item, 6);
            d["VL_PIS"] = GetVal(item, 7);
            
            string g8 = GetVal(item, 8);
            d["CST_COFINS"] = !string.IsNullOrEmpty(g8) ? "'" + g8 : "";
            
            d["VL_DESC_COFINS"] = GetVal(item, 9);
            d["VL_BC_COFINS"] = GetVal(item, 10);
            d["ALIQ_COFINS"] = GetVal(item, 11);
            d["VL_COFINS"] = GetVal(item, 12);
            
            string g13 = GetVal(item, 13);
            d["COD_MOD"] = !string.IsNullOrEmpty(g13) ? "'" + g13 : "";
            
            string g14 = GetVal(item, 14);
            d["CFOP"] = !string.IsNullOrEmpty(g14) ? "'" + g14 : "";

            string g15 = GetVal(item, 15);
            d["COD_CTA"] = !string.IsNullOrEmpty(g15) ? "'" + g15 : "";
            d["DESC_CTA"] = ObterDescConta(g15, map0500);
            d["INFO_COMPL"] = GetVal(item, 16);

            lista.Add(d);
        }

        /// <summary>
        /// Builds one F600 row, always "Saída". The participant field at position 8 is treated as
        /// either a document number or a participant code when resolving the name.
        /// </summary>
        private static void AdicionarF600(List<Dictionary<string, string>> lista, string[] item, string mesAno, Dictionary<string, string> map0150Nome, Dictionary<string, string> map0150Doc, Dictionary<string, string> mapDocToNome, Dictionary<string, string> map0500)
        {
            var d = new Dictionary<string, string>();
            d["MES_ANO"] = mesAno;
            d["ENTRADA_SAIDA"] = "Saída";

            string gInd = GetVal(item, 2);
            d["IND_NAT_RET"] = !string.IsNullOrEmpty(gInd) ? "'" + gInd : "";
            d["DESC_NAT_RET"] = ObterDescNatRet(gInd);
            
            // FormatDate turns an 8-digit ddmmyyyy value into dd/mm/yyyy. The DT_ prefix then
            // makes PreencherAba parse it into a DateTime cell.
            d["DT_RET"] = FormatDate(GetVal(item, 3));
            
            string gPart = GetVal(item, 8);
            d["CNPJ_CPF_PART"] = !string.IsNullOrEmpty(gPart) ? "'" + gPart : "";
            d["NOME_PART"] = ObterNomePorDocOuCod(gPart, mapDocToNome, map0150Nome);
            
            d["VL_BC_RET"] = GetVal(item, 4);
            d["VL_RET"] = GetVal(item, 5);
            d["VL_RET_PIS"] = GetVal(item, 9);
            d["VL_RET_COFINS"] = GetVal(item, 10);
            
            string gRec = GetVal(item, 7);
            d["IND_NAT_REC"] = !string.IsNullOrEmpty(gRec) ? "'" + gRec : "";
            
            string gCod = GetVal(item, 6);
            d["COD_REC"] = !string.IsNullOrEmpty(gCod) ? "'" + gCod : "";
            
            string gDec = GetVal(item, 11);
            d["IND_DEC"] = !string.IsNullOrEmpty(gDec) ? "'" + gDec : "";
            d["PROC_REF"] = GetVal(item, 12);
            
            string gProc = GetVal(item, 13);
            d["IND_PROC"] = !string.IsNullOrEmpty(gProc) ? "'" + gProc : "";
            
            string gCodCta = GetVal(item, 14);
            d["COD_CTA"] = !string.IsNullOrEmpty(gCodCta) ? "'" + gCodCta : "";
            d["DESC_CTA"] = ObterDescConta(gCodCta, map0500);

            lista.Add(d);
        }

        /// <summary>
        /// Returns "" for a null array or an out-of-range index. A short record therefore yields
        /// empty columns instead of an exception.
        /// </summary>
        private static string GetVal(string[] campos, int index)
        {
            if (campos != null && index >= 0 && index < campos.Length) return campos[index];
            return "";
        }

        /// <summary>
        /// Reformats only exactly 8 characters that parse as a long. Any other input, including
        /// null, is returned unchanged.
        /// </summary>
        private static string FormatDate(string dt)
        {
            long l;
            if (!string.IsNullOrEmpty(dt) && dt.Length == 8 && long.TryParse(dt, out l))
                return dt.Substring(0, 2) + "/" + dt.Substring(2, 2) + "/" + dt.Substring(4, 4);
            return dt;
        }

        private static string ObterNomePart(string codPart, Dictionary<string, string> map0150Nome)
        {
            // A non-empty code needs a non-null map; an empty code or an unknown key gives "".
            if (!string.IsNullOrEmpty(codPart) && map0150Nome.TryGetValue(codPart, out var nome)) return nome;
            return "";
        }

        private static string ObterDocPart(string codPart, Dictionary<string, string> map0150Doc)
        {
            if (!string.IsNullOrEmpty(codPart) && map0150Doc.TryGetValue(codPart, out var doc)) return doc;
            return "";
        }
        
        private static string ObterDescItem(string codItem, Dictionary<string, string> map0200Desc)
        {
            if (!string.IsNullOrEmpty(codItem) && map0200Desc.TryGetValue(codItem, out var d)) return d;
            return "";
        }
        
        private static string ObterNcmItem(string codItem, Dictionary<string, string> map0200Ncm)
        {
            if (!string.IsNullOrEmpty(codItem) && map0200Ncm.TryGetValue(codItem, out var n)) return n;
            return "";
        }

        private static string ObterDescConta(string codCta, Dictionary<string, string> map0500)
        {
            // The same "" on empty or unknown code applies here, so accounts missing from the map
            // leave DESC_CTA blank.
            if (!string.IsNullOrEmpty(codCta) && map0500.TryGetValue(codCta, out var d)) return d;
            return "";
        }

        /// <summary>
        /// This lookup trims the key, unlike the other lookups. The document map is tried first and
        /// the code map second, and a null map is skipped rather than dereferenced.
        /// </summary>
        private static string ObterNomePorDocOuCod(string docOrCod, Dictionary<string, string> mapDocToNome, Dictionary<string, string> map0150Nome)
        {
            if (string.IsNullOrEmpty(docOrCod)) return "";
            string k = docOrCod.Trim();
            if (mapDocToNome != null && mapDocToNome.TryGetValue(k, out var nm1)) return nm1;
            if (map0150Nome != null && map0150Nome.TryGetValue(k, out var nm2)) return nm2;
            return "";
        }

        /// <summary>
        /// Known indicator codes get a label. Any other value is returned as it is, and null
        /// becomes "".
        /// </summary>
        private static string ObterDescNatRet(string ind)
        {
             switch(ind) {
                case "01": return "01 - Órgãos/Autarquias Federais";
                case "02": return "02 - Outras Entidades Adm. Pública Fed.";
                case "03": return "03 - PJ Direito Privado (Art. 30)";
                case "04": return "04 - Sociedade Cooperativa";
                case "05": return "05 - Fabricante Máquinas/Veículos";
                case "99": return "99 - Outras Retenções";
                default: return ind ?? "";
             }
        }
        
        /// <summary>
        /// Columns are the union of keys across all rows, so a row without a given key gets "" in
        /// that column. Row 0 of the matrix holds the headers, which is why data rows are offset by
        /// one.
        /// </summary>
        private static void PreencherAba(dynamic sheet, string nome, List<Dictionary<string, string>> dados)
        {
            sheet.Name = nome;
            var colunas = dados.SelectMany(d => d.Keys).Distinct().ToList();

            object[,] matriz = new object[dados.Count + 1, colunas.Count];
            for (int c = 0; c < colunas.Count; c++)
            {
                matriz[0, c] = colunas[c];
                for (int r = 0; r < dados.Count; r++)
                {
                    // A missing key leaves val null; it falls through to the last branch and
                    // becomes "".
                    dados[r].TryGetValue(colunas[c], out string val);
                    // The monetary test runs before the date test. A value that fails to parse
                    // keeps its original string, apostrophe included, so Excel shows it as text.
                    if (IsColunaMonetaria(colunas[c]) && TryParseDoubleUniversal(val, out double num)) matriz[r + 1, c] = num;
                    else if (IsColunaData(colunas[c]) && TryParseData(val, out DateTime dt)) matriz[r + 1, c] = dt;
                    else matriz[r + 1, c] = val ?? "";
                }
            }
            // Writing the whole matrix in one Range.Value assignment avoids one interop call per
            // cell. Excel cells are 1-based, which is why the range ends at Count + 1.
            sheet.Range[sheet.Cells[1, 1], sheet.Cells[dados.Count + 1, colunas.Count]].Value = matriz;

            // Formatting starts at row 2 so the header row is not given a number or date format.
            // Index c - 1 maps the 1-based Excel column back to the list.
            for (int c = 1; c <= colunas.Count; c++)
            {
                dynamic coluna = sheet.Range[sheet.Cells[2, c], sheet.Cells[dados.Count + 1, c]];
                if (IsColunaData(colunas[c - 1])) FormatarColunaData(coluna);
                else if (IsColunaMonetaria(colunas[c - 1])) coluna.NumberFormat = LorleNia.Utils.EstiloRelatorioDorririo.FormatoMoeda;
            }

            dynamic cabecalho = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, colunas.Count]];
            cabecalho.Font.Bold = true;
            cabecalho.Font.Color = LorleNia.Utils.EstiloRelatorioDorririo.CorBranco;
            cabecalho.Interior.Color = LorleNia.Utils.EstiloRelatorioDorririo.CorVerdeEscuro;
            sheet.Columns.AutoFit();
        }

        /// <summary>
        /// Matches names such as VL_PIS, VL_BC_CRED and PARC_OPER_NAO_BC_CRED, but not ALIQ_PIS, so
        /// rates stay strings.
        /// </summary>
        private static bool IsColunaMonetaria(string col)
        {
            return col.Contains("_VL_") || col.StartsWith("VL_") || col.StartsWith("PARC_");
        }
        
        private static bool IsColunaData(string col)
        {
            return col.StartsWith("DT_") || col == "DATA" || col.EndsWith("_DATA");
        }
        
        /// <summary>
        /// Examples: "1.234,56" has its dot before the comma, so dots are removed and pt-BR reads
        /// "1234,56" as 1234.56. "1234.56" has no comma, so invariant culture reads it as 1234.56.
        /// A lone "1.234" is read as 1.234, not one thousand.
        /// </summary>
        private static bool TryParseDoubleUniversal(string val, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(val)) return false;
            
            // Remove espaços nas pontas e aspas simples iniciais
            val = val.Trim().TrimStart('\'');
            
            // Trata números com vírgula.
            if (val.Contains(","))
            {
                // Se tem padrão BR (Milhar . Decimal ,), remove pontos de milhar
                if (val.Contains(".") && val.IndexOf('.') < val.IndexOf(','))
                {
                    // Dots are removed only when a dot appears before the comma, which is the
                    // pt-BR thousands layout.
                    val = val.Replace(".", "");
                }
                return double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out result);
            }
            
            // Trata números com ponto (sem vírgula).
            return double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
        }
        
        private static void FormatarColunaData(dynamic colDataRange)
        {
            // NumberFormatLocal expects the Portuguese year code "aaaa". If setting it throws, the
            // English NumberFormat is tried; any error in either attempt is swallowed.
            try { colDataRange.NumberFormatLocal = "dd/mm/aaaa"; } 
            catch { try { colDataRange.NumberFormat = "dd/mm/yyyy"; } catch { } }
            // -4108 is Excel's center horizontal alignment constant.
            try { colDataRange.HorizontalAlignment = -4108; } catch { }
        }
        
        /// <summary>
        /// Tries the formats strictest first: dd/MM/yyyy, d/M/yyyy, 8-digit ddMMyyyy, ISO
        /// yyyy-MM-dd, and finally a general pt-BR parse. dt is left at DateTime.MinValue when it
        /// returns false.
        /// </summary>
        private static bool TryParseData(string val, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(val)) return false;
            
            val = val.Trim().TrimStart('\'');
            if (DateTime.TryParseExact(val, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return true;
            if (DateTime.TryParseExact(val, "d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return true;
            // The digit check keeps an 8-character string with separators from being tried as
            // ddMMyyyy.
            if (val.Length == 8 && long.TryParse(val, out _) && DateTime.TryParseExact(val, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return true;
            if (DateTime.TryParseExact(val, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return true;
            
            if (DateTime.TryParse(val, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out dt)) return true;

            return false;
        }
        
        /// <summary>
        /// A CFOP starting with 5, 6 or 7 decides "Saída" whatever the CST says. Other CFOPs, such
        /// as those starting with 1, fall through to the CST check rather than forcing "Entrada".
        /// </summary>
        private static string DeterminarOperacaoPorCfopECst(string cfop, string cst, string defaultOper)
        {
            if (!string.IsNullOrEmpty(cfop))
            {
                // Leading apostrophes and spaces are stripped, so values already prefixed for
                // Excel still classify.
                string c = cfop.TrimStart('\'', ' ');
                if (c.Length > 0)
                {
                    char prefCfop = c[0];
                    if (prefCfop == '5' || prefCfop == '6' || prefCfop == '7')
                        return "Saída";
                }
            }
            
            if (!string.IsNullOrEmpty(cst))
            {
                string cAux = cst.TrimStart('\'', ' ');
                int cstVal;
                if (int.TryParse(cAux, out cstVal))
                {
                    // Example: CST "01" parses to 1 and gives "Saída". CST "70" matches neither
                    // range and falls to defaultOper.
                    if (cstVal >= 50 && cstVal <= 66) return "Entrada";
                    if (cstVal >= 1 && cstVal <= 49) return "Saída";
                }
            }
            
            return defaultOper;
        }
    }
}
