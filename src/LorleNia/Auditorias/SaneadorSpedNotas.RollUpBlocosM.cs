/*
 * Adds up PIS and COFINS values per idSped and CST from the item sheets, keeping only CSTs 04 to
 * 09. It then rewrites the M400/M410 sheets from the PIS totals and the M800/M810 sheets from the
 * COFINS totals, together with a code-to-description map read from Reg_M001. Both nature data
 * extractions are taken before any totals are gathered or rewritten.
 */
namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        private static void FazerRollUpBlocosM(dynamic wbAtivo)
        {
            // Only these six CSTs are kept; the two summing lambdas silently drop any other CST.
            var targetCSTs = new System.Collections.Generic.HashSet<string> { "04", "05", "06", "07", "08", "09" };
            
            // Extracted before ReescreverBlocosM runs, so this reflects the M410 and M810 sheets
            // as they were before the rewrite.
            dynamic wsM400 = ExtrairNatRecMemoria(wbAtivo, "Reg_M400", "Reg_M410");
            dynamic wsM800 = ExtrairNatRecMemoria(wbAtivo, "Reg_M800", "Reg_M810");

            // Keyed by idSped, then by CST. For example, calls ("X","06",10) and ("X","06",5) give
            // sumPis["X"]["06"] = 15.
            var sumPis = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>>();
            var sumCofins = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>>();

            // Inner dictionaries and CST entries are created on first use, so the += never hits a
            // missing key.
            System.Action<string, string, double> somaPis = (idSped, cst, val) => {
                if (!targetCSTs.Contains(cst)) return;
                if (!sumPis.ContainsKey(idSped)) sumPis[idSped] = new System.Collections.Generic.Dictionary<string, double>();
                if (!sumPis[idSped].ContainsKey(cst)) sumPis[idSped][cst] = 0;
                sumPis[idSped][cst] += val;
            };

            System.Action<string, string, double> somaCofins = (idSped, cst, val) => {
                if (!targetCSTs.Contains(cst)) return;
                if (!sumCofins.ContainsKey(idSped)) sumCofins[idSped] = new System.Collections.Generic.Dictionary<string, double>();
                if (!sumCofins[idSped].ContainsKey(cst)) sumCofins[idSped][cst] = 0;
                sumCofins[idSped][cst] += val;
            };

            dynamic dictOperC100 = BuildIndOperDict(wbAtivo, "Reg_C100");
            dynamic dictOperA100 = BuildIndOperDict(wbAtivo, "Reg_A100");
            dynamic dictOperD100 = BuildIndOperDict(wbAtivo, "Reg_D100");

            // C170: Status(10), tpNota(28), Analitica(34)
            ProcessarItensM(wbAtivo, "Reg_C170", dictOperC100, 10, 28, 34, somaPis, somaCofins);
            
            // C175: Status(6), tpNota(8), Analitica(14)
            ProcessarItensM(wbAtivo, "Reg_C175", null, 6, 8, 14, somaPis, somaCofins);
            
            // A170: Status(8), tpNota(12), Analitica(16)
            ProcessarItensM(wbAtivo, "Reg_A170", dictOperA100, 8, 12, 16, somaPis, somaCofins);

            // D101: Status(6), tpNota(7)
            ProcessarItensM_BlocoD(wbAtivo, "Reg_D101", dictOperD100, 6, 7, somaPis);

            // D105: Status(6), tpNota(7)
            ProcessarItensM_BlocoD(wbAtivo, "Reg_D105", dictOperD100, 6, 7, somaCofins);

            // F100: Status(9), tpNota(10), Analitica(14)
            ProcessarItensM_F100(wbAtivo, "Reg_F100", 9, 10, 14, somaPis, somaCofins);

            var dictCampos = new System.Collections.Generic.Dictionary<string, string>();
            // Any failure here, such as a missing Reg_M001 sheet, is swallowed. dictCampos stays
            // empty or partial, and the rewrite below still runs.
            try {
                dynamic dictPlanilha = wbAtivo.Sheets["Reg_M001"];
                // Last used row is the first used row plus the row count minus one; a used range
                // starting at row 3 with 10 rows gives 12.
                int linhaMaxM = (int)(dictPlanilha.UsedRange.Row + dictPlanilha.UsedRange.Rows.Count - 1);
                object[,] chavesM = dictPlanilha.Range[dictPlanilha.Cells[1, 1], dictPlanilha.Cells[linhaMaxM, dictPlanilha.UsedRange.Columns.Count]].Value;
                // Row 1 is skipped as a header; column 1 holds the code and column 2 the
                // description.
                for (int r = 2; r <= linhaMaxM; r++) {
                    string codigo = chavesM.GetLength(1) >= 1 ? chavesM[r, 1]?.ToString() : "";
                    string descricao = chavesM.GetLength(1) >= 2 ? chavesM[r, 2]?.ToString() : "";
                    if (!string.IsNullOrEmpty(codigo) && !string.IsNullOrEmpty(descricao)) {
                        // A repeated code keeps the description from its last row.
                        dictCampos[codigo] = descricao;
                    }
                }
            } catch { }

            ReescreverBlocosM(wbAtivo, "Reg_M400", "Reg_M410", "M400", "M410", sumPis, wsM400, dictCampos);
            ReescreverBlocosM(wbAtivo, "Reg_M800", "Reg_M810", "M800", "M810", sumCofins, wsM800, dictCampos);
        }
    }
}
