/*
 * Loads a pipe-delimited layout text resource into a map from register code to field names, and
 * gives each register code a block sort order and a hierarchy depth. ExtrairCamposDoManual returns
 * the map. SpedRow holds one parsed row with its ids, register code and field values.
 * ObterOrdemBloco and ObterNivelRegistro derive numeric keys from a register code alone.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
        /// <summary>
        /// Uses the first manifest resource whose name ends with the requested layout file name.
        /// Each non-blank line is split on '|': the first part becomes the key and the remaining
        /// parts become the field array. For example, "C100|REG|IND_OPER" yields key "C100" with
        /// fields ["REG", "IND_OPER"].
        /// </summary>
        internal static Dictionary<string, string[]> ExtrairCamposDoManual(bool isFiscal = false)
        {

            Dictionary<string, string[]> dicionario = new Dictionary<string, string[]>();

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r != null && r.EndsWith(isFiscal ? "Layout_SPED_Fiscal.txt" : "Layout_SPED_Contribuicao.txt"));

                // If no resource matches, the empty dictionary is returned.
                if (!string.IsNullOrEmpty(resourceName))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string? linha;
                        while ((linha = reader.ReadLine()) != null)
                        {
                            if (!string.IsNullOrWhiteSpace(linha))
                            {
                                string[] partes = linha.Split('|');
                                // A line without any '|' yields a single part, so it is skipped.
                                if (partes.Length > 1)
                                {
                                    string registro = partes[0];
                                    string[] campos = new string[partes.Length - 1];
                                    Array.Copy(partes, 1, campos, 0, campos.Length);
                                    // The indexer overwrites existing keys, so when a register
                                    // code appears on several lines, the last line wins.
                                    dicionario[registro] = campos;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error is logged, the entries read before the failure are still
                // returned.
                LorleNia.Utils.Logger.LogError(ex, "Erro ao extrair campos do resource Layout_SPED_Contribuicao.txt");
            }

            return dicionario;
        }

        /// <summary>
        /// Every property starts as an empty string or an empty array, so a new row has no null
        /// members.
        /// </summary>
        private class SpedRow
        {
            public string IdSped { get; set; } = "";
            public string IdRegistro { get; set; } = "";
            public string IdPai { get; set; } = "";
            public string Reg { get; set; } = "";
            public string[] Campos { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Sorts by the first character only. "C100" gives 2 and "9999" gives 9. An empty code or
        /// an unknown first character gives 99, which places it after every known block.
        /// </summary>
        private static int ObterOrdemBloco(string reg)
        {
            if (string.IsNullOrEmpty(reg)) return 99;
            switch (reg[0])
            {
                case '0': return 0;
                case 'A': return 1;
                case 'C': return 2;
                case 'D': return 3;
                case 'F': return 4;
                case 'I': return 5;
                case 'M': return 6;
                case 'P': return 7;
                case '1': return 8;
                case '9': return 9;
                default: return 99;
            }
        }

        /// <summary>
        /// The checks run in order, so the suffix rule wins before the set lookups: "C001" gives 1
        /// and "C170" gives 4. The reg argument must not be null, because EndsWith is called on it.
        /// </summary>
        private static int ObterNivelRegistro(string reg)
        {
            if (reg == "0000" || reg == "9999") return 0;
            if (reg.EndsWith("001") || reg.EndsWith("990")) return 1;
            if (new HashSet<string> { "0035", "0100", "0110", "0120", "0140", "0500", "0600", "0900", "1010", "1020", "1050", "1100", "1200", "1300", "1500", "1600", "1700", "1800", "1900", "A010", "C010", "D010", "F010", "I010", "M010", "P010", "M100", "M200", "M300", "M350", "M400", "M500", "M600", "M700", "M800", "P200", "9900" }.Contains(reg)) return 2;
            if (new HashSet<string> { "0111", "0145", "0150", "0190", "0200", "0300", "0400", "0450", "1011", "1101", "1210", "1220", "1501", "1610", "1620", "1809", "A100", "C100", "C180", "C190", "C380", "C395", "C400", "C490", "C500", "C600", "C800", "C860", "D100", "D200", "D300", "D350", "D500", "D600", "F100", "F120", "F130", "F150", "F200", "F500", "F510", "F525", "F550", "F560", "F600", "F700", "F800", "I100", "M105", "M110", "M205", "M210", "M410", "M505", "M510", "M605", "M610", "M810", "P100", "P210" }.Contains(reg)) return 3;
            if (new HashSet<string> { "0205", "0206", "0208", "1102", "1502", "A110", "A111", "A120", "A170", "C110", "C111", "C120", "C170", "C175", "C181", "C185", "C188", "C191", "C195", "C198", "C199", "C381", "C385", "C396", "C405", "C489", "C491", "C495", "C499", "C501", "C505", "C509", "C601", "C605", "C609", "C810", "C820", "C830", "C870", "C880", "C890", "D101", "D105", "D111", "D201", "D205", "D209", "D309", "D359", "D501", "D505", "D509", "D601", "D605", "D609", "F111", "F129", "F139", "F205", "F210", "F211", "F509", "F519", "F559", "F569", "I199", "I200", "M115", "M211", "M215", "M220", "M230", "M515", "M611", "M615", "M620", "M630", "P110", "P199" }.Contains(reg)) return 4;
            if (new HashSet<string> { "C481", "C485", "I299", "I300", "M225", "M625" }.Contains(reg)) return 5;
            if (reg == "I399") return 6;
            // Any code not listed falls back to depth 3. For example, "X123" gives 3.
            return 3;
        }
    }
}
