/*
 * Copies PIS and COFINS fields from matching rules into the rows of one child worksheet of an
 * Excel workbook, reached through dynamic COM calls. The child sheet and its parent sheet are each
 * read as one block starting at A1. Parent rows are indexed by id to yield a note value and an
 * entry/exit flag, and the rules of the requested type are indexed three ways. Each child row then
 * goes down a cascade of lookups, and the first rule found overwrites sheet-specific columns in
 * the in-memory array. That array is written back to the sheet in a single assignment at the end.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        /// <summary>
        /// Does nothing when the child sheet is missing, has only a header row, or no rule has Tipo
        /// equal to tipoRegra. A missing parent sheet only disables the note-number fallback.
        /// sheetName picks the output columns, while tipoRegra picks the rules and whether column 6
        /// is read.
        /// </summary>
        private static void ProcessarAbaFilha(dynamic wbAtivo, string sheetName, string parentSheetName, List<RegraNota> regras, string tipoRegra)
        {
            dynamic ws;
            // Indexing a sheet that does not exist throws through COM, and the catch turns that
            // into a silent return.
            try { ws = wbAtivo.Sheets[sheetName]; }
            catch { return; }

            if (ws == null) return;

            // UsedRange may start below row 1, so its first row is added to its count: a used
            // range at rows 3 to 12 gives 10 + 3 - 1 = 12. Reading from A1 keeps array indexes
            // equal to sheet row and column numbers.
            int lastRow = (int)(ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1);
            int lastCol = (int)(ws.UsedRange.Columns.Count + ws.UsedRange.Column - 1);
            // Row 1 is the header, so a sheet without data rows is left untouched.
            if (lastRow < 2) return;

            // Excel returns a multi-cell Value as a 1-based array, which is why the loops run from
            // 2 up to the row count inclusive.
            object[,] filhasData = ws.Range[ws.Cells[1, 1], ws.Cells[lastRow, lastCol]].Value;
            object[,] paiData = null;

            // Any failure reading the parent leaves paiData null and dictPai empty, so child rows
            // can still match by id but never by note number.
            try
            {
                dynamic wsPai = wbAtivo.Sheets[parentSheetName];
                int lastParentRow = (int)(wsPai.UsedRange.Rows.Count + wsPai.UsedRange.Row - 1);
                int lastParentCol = (int)(wsPai.UsedRange.Columns.Count + wsPai.UsedRange.Column - 1);
                paiData = wsPai.Range[wsPai.Cells[1, 1], wsPai.Cells[lastParentRow, lastParentCol]].Value;
            }
            catch { }

            // Each parent row is stored under both "idSped|idReg" and the bare idReg. On repeats
            // the composite key keeps the last row seen, while the bare key keeps the first.
            var dictPai = new Dictionary<string, (string EStr, string ES1)>();
            if (paiData != null)
            {
                for (int r = 2; r <= paiData.GetLength(0); r++)
                {
                    string idSped = paiData[r, 1]?.ToString()?.Trim() ?? "";
                    string idReg = paiData[r, 2]?.ToString()?.Trim() ?? "";
                    // Reg_D100 keeps the note value in column 12 and other parents in column 11,
                    // with the flag in column 5. Columns beyond the array width give "".
                    int idxES = (parentSheetName == "Reg_D100") ? 12 : 11;
                    string es0 = (paiData.GetLength(1) >= idxES) ? (paiData[r, idxES]?.ToString() ?? "") : "";
                    string es1 = (paiData.GetLength(1) >= 5) ? (paiData[r, 5]?.ToString() ?? "") : "";

                    // Rows without a register id are skipped, so an empty child cell can never
                    // find a parent.
                    if (!string.IsNullOrEmpty(idReg))
                    {
                        dictPai[idSped + "|" + idReg] = (es0, es1);
                        if (!dictPai.ContainsKey(idReg)) dictPai[idReg] = (es0, es1);
                    }
                }
            }

            var regrasFilha = regras.Where(x => x.Tipo == tipoRegra).ToList();
            if (regrasFilha.Count == 0) return;

            // Rules with both IdSped and IdRegistro go to the first index, and rules with only
            // IdRegistro go to the second. Any rule with an NF also goes to the third. On
            // duplicate keys the first rule in list order wins, and requiring non-empty ids keeps
            // blank child cells from matching.
            var indiceFilhaSped = new Dictionary<string, RegraNota>();
            var indiceFilhaId = new Dictionary<string, RegraNota>();
            var indiceFilhaNF = new Dictionary<string, RegraNota>();

            foreach (var r in regrasFilha)
            {
                if (!string.IsNullOrEmpty(r.IdSped) && !string.IsNullOrEmpty(r.IdRegistro))
                {
                    string k1 = r.IdSped + "|" + r.IdRegistro;
                    if (!indiceFilhaSped.ContainsKey(k1)) indiceFilhaSped[k1] = r;
                }
                else if (!string.IsNullOrEmpty(r.IdRegistro))
                {
                    if (!indiceFilhaId.ContainsKey(r.IdRegistro)) indiceFilhaId[r.IdRegistro] = r;
                }

                if (!string.IsNullOrEmpty(r.NF))
                {
                    // A rule without IdSped yields a key such as "|Entrada|123|X", which the
                    // second note lookup below targets.
                    string k2 = r.IdSped + "|" + r.EntradaSaida + "|" + r.NF + "|" + r.CodProduto;
                    if (!indiceFilhaNF.ContainsKey(k2)) indiceFilhaNF[k2] = r;
                }
            }

            for (int i = 2; i <= lastRow; i++)
            {
                string idSpedF = filhasData.GetLength(1) >= 1 ? filhasData[i, 1]?.ToString()?.Trim() ?? "" : "";
                string idRegPai = filhasData.GetLength(1) >= 2 ? filhasData[i, 2]?.ToString()?.Trim() ?? "" : "";
                string idItemF = filhasData.GetLength(1) >= 3 ? filhasData[i, 3]?.ToString()?.Trim() ?? "" : "";
                
                // Extrai Cod Nat (Coluna F)
                string codNatF = (tipoRegra == "C170" || tipoRegra == "A170") && filhasData.GetLength(1) >= 6 ? filhasData[i, 6]?.ToString() ?? "" : "";
                
                string nfPai = "";
                string simboloPai = "";

                // The parent is found through column 3, not column 2, first together with the SPED
                // id and then bare. An ES1 of "0" becomes "Entrada", and anything else, including
                // an empty cell, becomes "Saída", so a rule's EntradaSaida must use exactly these
                // words.
                if (dictPai.TryGetValue(idSpedF + "|" + idItemF, out var paiInfo) || dictPai.TryGetValue(idItemF, out paiInfo))
                {
                    nfPai = paiInfo.EStr;
                    simboloPai = paiInfo.ES1 == "0" ? "Entrada" : "Saída";
                }

                // Lookups run from most to least specific and stop at the first hit: SPED id with
                // column 2, SPED id with column 3, column 2 alone, column 3 alone, then note
                // number with and without the SPED id. The note steps run only when a parent with
                // a non-empty note value was found.
                RegraNota match = null;

                // Cascata
                if (indiceFilhaSped.TryGetValue(idSpedF + "|" + idRegPai, out var mCascata)) match = mCascata;
                else if (indiceFilhaSped.TryGetValue(idSpedF + "|" + idItemF, out mCascata)) match = mCascata;
                else if (indiceFilhaId.TryGetValue(idRegPai, out var mReg)) match = mReg;
                else if (indiceFilhaId.TryGetValue(idItemF, out mReg)) match = mReg;
                else if (!string.IsNullOrEmpty(nfPai))
                {
                    // codNatF fills the slot built from the rule's CodProduto. For other rule
                    // types it is "", so only rules with an empty CodProduto match.
                    string kNF1 = idSpedF + "|" + simboloPai + "|" + nfPai + "|" + codNatF;
                    if (indiceFilhaNF.TryGetValue(kNF1, out var matchNF)) match = matchNF;
                    else
                    {
                        // Uses the same key with an empty SPED id, reaching rules that were stored
                        // without IdSped.
                        string kNF2 = "|" + simboloPai + "|" + nfPai + "|" + codNatF;
                        if (indiceFilhaNF.TryGetValue(kNF2, out var matchNF2)) match = matchNF2;
                    }
                }

                // Each sheet has its own column layout, and every write is guarded by the array
                // width so a narrower sheet keeps its existing cells. Reg_D101 receives only PIS
                // fields and Reg_D105 only COFINS fields, with column 8 skipped in both. Any other
                // sheetName changes nothing even when a rule matched.
                if (match != null)
                {
                    if (sheetName == "Reg_C175")
                    {
                        if (filhasData.GetLength(1) >= 8) filhasData[i, 8] = match.CstPis;
                        if (filhasData.GetLength(1) >= 9) filhasData[i, 9] = match.BasePis;
                        if (filhasData.GetLength(1) >= 10) filhasData[i, 10] = match.AliquotaPis;
                        if (filhasData.GetLength(1) >= 13) filhasData[i, 13] = match.ValorPis;
                        
                        if (filhasData.GetLength(1) >= 14) filhasData[i, 14] = match.CstCofins;
                        if (filhasData.GetLength(1) >= 15) filhasData[i, 15] = match.BaseCofins;
                        if (filhasData.GetLength(1) >= 16) filhasData[i, 16] = match.AliquotaCofins;
                        if (filhasData.GetLength(1) >= 19) filhasData[i, 19] = match.ValorCofins;
                    }
                    else if (sheetName == "Reg_C170")
                    {
                        if (filhasData.GetLength(1) >= 28) filhasData[i, 28] = match.CstPis;
                        if (filhasData.GetLength(1) >= 29) filhasData[i, 29] = match.BasePis;
                        if (filhasData.GetLength(1) >= 30) filhasData[i, 30] = match.AliquotaPis;
                        if (filhasData.GetLength(1) >= 33) filhasData[i, 33] = match.ValorPis;
                        
                        if (filhasData.GetLength(1) >= 34) filhasData[i, 34] = match.CstCofins;
                        if (filhasData.GetLength(1) >= 35) filhasData[i, 35] = match.BaseCofins;
                        if (filhasData.GetLength(1) >= 36) filhasData[i, 36] = match.AliquotaCofins;
                        if (filhasData.GetLength(1) >= 39) filhasData[i, 39] = match.ValorCofins;
                    }
                    else if (sheetName == "Reg_A170")
                    {
                        if (filhasData.GetLength(1) >= 12) filhasData[i, 12] = match.CstPis;
                        if (filhasData.GetLength(1) >= 13) filhasData[i, 13] = match.BasePis;
                        if (filhasData.GetLength(1) >= 14) filhasData[i, 14] = match.AliquotaPis;
                        if (filhasData.GetLength(1) >= 15) filhasData[i, 15] = match.ValorPis;
                        
                        if (filhasData.GetLength(1) >= 16) filhasData[i, 16] = match.CstCofins;
                        if (filhasData.GetLength(1) >= 17) filhasData[i, 17] = match.BaseCofins;
                        if (filhasData.GetLength(1) >= 18) filhasData[i, 18] = match.AliquotaCofins;
                        if (filhasData.GetLength(1) >= 19) filhasData[i, 19] = match.ValorCofins;
                    }
                    else if (sheetName == "Reg_D101")
                    {
                        if (filhasData.GetLength(1) >= 7) filhasData[i, 7] = match.CstPis;
                        if (filhasData.GetLength(1) >= 9) filhasData[i, 9] = match.BasePis;
                        if (filhasData.GetLength(1) >= 10) filhasData[i, 10] = match.AliquotaPis;
                        if (filhasData.GetLength(1) >= 11) filhasData[i, 11] = match.ValorPis;
                    }
                    else if (sheetName == "Reg_D105")
                    {
                        if (filhasData.GetLength(1) >= 7) filhasData[i, 7] = match.CstCofins;
                        if (filhasData.GetLength(1) >= 9) filhasData[i, 9] = match.BaseCofins;
                        if (filhasData.GetLength(1) >= 10) filhasData[i, 10] = match.AliquotaCofins;
                        if (filhasData.GetLength(1) >= 11) filhasData[i, 11] = match.ValorCofins;
                    }
                }
            }

            // Writes back to the same range in one block, and unmatched rows go back with the
            // values they had.
            ws.Range[ws.Cells[1, 1], ws.Cells[lastRow, lastCol]].Value = filhasData;
        }
    }
}
