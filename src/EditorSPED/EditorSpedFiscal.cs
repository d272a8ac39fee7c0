/*
 * Assigns each EFD ICMS/IPI record code its hierarchy level and sends import and export to the
 * shared SPED Contribuições routines, passing true to select the ICMS/IPI variant. Levels come
 * from fixed code lists checked in a set order, so a code's level depends on which test matches
 * first.
 */
using System.Collections.Generic;

namespace LorleNia.EditorSPED
{
    /// <summary>Editor do SPED Fiscal (EFD ICMS/IPI): usa o mesmo editor do SPED Contribuições, com o 0000,
    /// os níveis de registro e o layout (Layout_SPED_Fiscal.txt) da EFD ICMS/IPI.</summary>
    public class EditorSpedFiscal
    {
        internal static void ExecutarImportacao() => EditorSpedContribuicao.ExecutarImportacao(true);

        internal static void ExecutarExportacao() => EditorSpedContribuicao.ExecutarExportacao(true);

        /// <summary>
        /// Needs a non-null code, because EndsWith is called on it. Any code that no rule below
        /// matches falls through to level 2.
        /// </summary>
        internal static int ObterNivelRegistro(string reg)
        {
            if (reg == "0000" || reg == "9999") return 0;
            // Block opening and closing records are caught by their suffix before the lists are
            // checked. For example, "C001" and "0990" both return 1.
            if (reg.EndsWith("001") || reg.EndsWith("990")) return 1;
            // Children of level-2 records. For example, "C170" returns 3, while "C100" is in no
            // list and returns 2 from the fallback.
            if (new HashSet<string> { "0175", "0205", "0206", "0210", "0220", "0221", "0305", "B025", "B035", "B510", "C101", "C105", "C110", "C120", "C130", "C140", "C160", "C165", "C170", "C185", "C186", "C190", "C195", "C310", "C320", "C330", "C370", "C380", "C390", "C405", "C510", "C590", "C595", "C601", "C610", "C690", "C790", "C810", "C850", "C855", "C870", "C890", "C895", "D101", "D110", "D130", "D140", "D150", "D160", "D170", "D180", "D190", "D195", "D301", "D310", "D355", "D410", "D420", "D510", "D530", "D590", "D610", "D690", "D696", "D730", "D735", "D760", "E110", "E210", "E310", "E510", "E520", "G125", "H010", "K200", "K210", "K220", "K230", "K250", "K260", "K270", "K280", "K290", "K300", "1105", "1210", "1255", "1310", "1360", "1370", "1391", "1510", "1710", "1910", "1975" }.Contains(reg)) return 3;
            if (new HashSet<string> { "C111", "C112", "C113", "C114", "C115", "C116", "C141", "C171", "C172", "C173", "C174", "C175", "C176", "C177", "C178", "C179", "C180", "C181", "C191", "C197", "C321", "C410", "C420", "C460", "C490", "C591", "C597", "C791", "C815", "C857", "C880", "C897", "D120", "D161", "D162", "D197", "D360", "D365", "D390", "D411", "D697", "D731", "D737", "D761", "E111", "E115", "E116", "E220", "E250", "E311", "E316", "E530", "G126", "G130", "H020", "H030", "K215", "K235", "K255", "K265", "K275", "K291", "K292", "K301", "K302", "1110", "1320", "1920" }.Contains(reg)) return 4;
            if (new HashSet<string> { "C425", "C430", "C465", "C470", "C480", "D370", "E112", "E113", "E230", "E240", "E312", "E313", "E531", "G140", "1921", "1925", "1926" }.Contains(reg)) return 5;
            // Only these two codes sit at the deepest level, below the 1921 group listed at level
            // 5.
            if (reg == "1922" || reg == "1923") return 6;
            return 2;
        }
    }
}
