/*
 * Reads a workbook of corrected note rows through Excel COM automation and turns each qualifying
 * row into a RegraNota holding the new CST, base, rate and value fields for PIS and COFINS.
 * LerGabarito opens the file read-only and chooses sheets by name, falling back to the first
 * sheet. On each sheet it finds a header row by looking for "Tipo" and "CST PIS", then maps
 * columns by header text, with fixed positions as the fallback. Rows are filtered by record type,
 * by origin and audit status, or by comparing new values against "Orig." columns. The workbook is
 * closed without saving in a finally block.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        /// <summary>
        /// Also reports through temAbaFaltam whether any sheet name starts with "Faltam_", even
        /// though such sheets are never read. Returns an empty list when no sheet or row qualifies.
        /// </summary>
        private static List<RegraNota> LerGabarito(dynamic excelApp, string path, out bool temAbaFaltam)
        {
            var regras = new List<RegraNota>();
            temAbaFaltam = false;
            dynamic wbGab = null;
            try
            {
                wbGab = excelApp.Workbooks.Open(path, ReadOnly: true);
                var abasRegras = new List<object>();
                // Case-insensitive, so "SAÍDAS" matches too. Both accented and unaccented
                // spellings of "Saídas" are listed.
                var allowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Entradas", "Saídas", "Saidas", "Outras Operações", "Outros Ajustes" };
                foreach (dynamic ws in (System.Collections.IEnumerable)wbGab.Worksheets)
                {
                    string sName = (string)(ws.Name?.ToString() ?? "");
                    if (sName.StartsWith("Faltam_", StringComparison.OrdinalIgnoreCase))
                        temAbaFaltam = true;
                    if (allowedNames.Contains(sName))
                        abasRegras.Add(ws);
                }
                // With no named rule sheet, the first sheet is used, unless it is itself a
                // "Faltam_" sheet.
                if (abasRegras.Count == 0 && wbGab.Worksheets.Count >= 1)
                {
                    var first = wbGab.Worksheets[1];
                    if (!((string)(first.Name?.ToString() ?? "")).StartsWith("Faltam_", StringComparison.OrdinalIgnoreCase))
                        abasRegras.Add(first);
                }
                foreach (dynamic ws in abasRegras)
                {
                    // UsedRange may not start at row 1, so its offset is added to get the last
                    // absolute row. For example, a used range starting at row 3 with 10 rows gives
                    // rows = 12. The array is read from A1 so its indices match sheet coordinates.
                    int rows = (int)(ws.UsedRange.Rows.Count + ws.UsedRange.Row - 1);
                    int lastCol = (int)(ws.UsedRange.Columns.Count + ws.UsedRange.Column - 1);
                    // A sheet needs a header plus at least one data row, and at least 10 columns,
                    // the same count as the positional fallback for "Cod Produto/Serv".
                    if (rows < 2 || lastCol < 10)
                        continue;
                    object[,] vals = (object[,])ws.Range[ws.Cells[1, 1], ws.Cells[rows, lastCol]].Value;
                    if (vals == null)
                        continue;
                    int headerRow = -1;
                    var colMap = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Only the first 10 rows are searched for the header.
                    int scan = Math.Min(10, rows);
                    for (int hr = 1; hr <= scan; hr++)
                    {
                        var tmp = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        for (int c = 1; c <= lastCol; c++)
                        {
                            string h = vals[hr, c]?.ToString()?.Trim() ?? "";
                            // With duplicate header texts, the leftmost column wins.
                            if (!string.IsNullOrEmpty(h) && !tmp.ContainsKey(h)) tmp[h] = c;
                        }
                        if (tmp.ContainsKey("Tipo") && tmp.ContainsKey("CST PIS"))
                        {
                            headerRow = hr;
                            colMap = tmp;
                            break;
                        }
                    }
                    // With no header found, data is assumed to start at row 2 and every column
                    // comes from the fixed positions.
                    int dataStart = headerRow > 0 ? headerRow + 1 : 2;
                    int GetColIdx(string name, int fallback)
                    {
                        // The fallback also applies when a header row was found but lacks this
                        // name. Callers then read the positional column.
                        return headerRow > 0 && colMap.TryGetValue(name, out int v) ? v : fallback;
                    }
                    int GetColIdxOpt(string name)
                    {
                        // -1 marks an absent optional column. ReadCell turns it into an empty
                        // string, and the status and comparison branches test > 0 before use.
                        return headerRow > 0 && colMap.TryGetValue(name, out int v) ? v : -1;
                    }
                    int colT = GetColIdx("Tipo", 1);
                    int colIdSped = GetColIdxOpt("ID_SPED");
                    int colIdReg = GetColIdx("ID_Registro", 2);
                    int colES = GetColIdx("Entrada/Saida", 3);
                    int colNF = GetColIdx("NF", 5);
                    int colCod = GetColIdx("Cod Produto/Serv", 10);
                    int colCP = GetColIdx("CST PIS", 23);
                    int colCC = GetColIdx("CST COFINS", 24);
                    int colBP = GetColIdx("Base PIS", 25);
                    int colBC = GetColIdx("Base COFINS", 26);
                    int colAP = GetColIdx("Aliquota PIS", 27);
                    int colVP = GetColIdx("Valor PIS", 28);
                    int colAC = GetColIdx("Aliquota COFINS", 29);
                    int colVC = GetColIdx("Valor COFINS", 30);
                    int colRoad = GetColIdxOpt("Status Auditoria");
                    int colOriD = GetColIdxOpt("Origem Dado");
                    int colCPO = GetColIdxOpt("CST PIS Orig.");
                    int colCCO = GetColIdxOpt("CST COFINS Orig.");
                    int colBPO = GetColIdxOpt("Base PIS Orig.");
                    int colBCO = GetColIdxOpt("Base COFINS Orig.");
                    int colAPO = GetColIdxOpt("Aliquota PIS Orig.");
                    int colVPO = GetColIdxOpt("Valor PIS Orig.");
                    int colACO = GetColIdxOpt("Aliquota COFINS Orig.");
                    int colVCO = GetColIdxOpt("Valor COFINS Orig.");
                    string ReadCell(int r, int c)
                    {
                        // Indices outside 1..lastCol yield an empty string. Apostrophes are
                        // stripped from every value, including the ones inside text.
                        if (c <= 0 || c > lastCol) return "";
                        return vals[r, c]?.ToString()?.Trim().Replace("'", "") ?? "";
                    }
                    for (int r = dataStart; r <= rows; r++)
                    {
                        string tipo = ReadCell(r, colT);
                        // Only these five record types become rules. Header repeats and blank rows
                        // fall out here.
                        if (tipo != "C170" && tipo != "C175" && tipo != "A170" && tipo != "D100" && tipo != "F550")
                            continue;
                        if (colOriD > 0)
                        {
                            // Rows whose origin mentions "Omissão" are skipped regardless of any
                            // status column.
                            string od = ReadCell(r, colOriD);
                            if (od.IndexOf("Omissão", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;
                        }
                        string newCP = ReadCell(r, colCP);
                        string newCC = ReadCell(r, colCC);
                        string newBP = ReadCell(r, colBP);
                        string newBC = ReadCell(r, colBC);
                        string newAP = ReadCell(r, colAP);
                        string newAC = ReadCell(r, colAC);
                        string newVP = ReadCell(r, colVP);
                        string newVC = ReadCell(r, colVC);
                        // When the status column exists, it alone decides. Rows marked exactly
                        // "SEM ALTERAÇÃO" or containing "OMISSÃO" are dropped, and every other
                        // status is kept. When neither this column nor the original-value columns
                        // exist, every row of a valid type is kept.
                        if (colRoad > 0)
                        {
                            string rd = ReadCell(r, colRoad);
                            if (rd.Equals("SEM ALTERAÇÃO", StringComparison.OrdinalIgnoreCase)) continue;
                            if (rd.IndexOf("OMISSÃO", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        }
                        else if (colCPO > 0 && colVPO > 0)
                        {
                            // Comparison runs only if "CST PIS Orig." and "Valor PIS Orig." are
                            // both present. The other original columns may still be missing and
                            // then read as empty strings.
                            string orgCP = ReadCell(r, colCPO);
                            string orgCC = ReadCell(r, colCCO);
                            string orgBP = ReadCell(r, colBPO);
                            string orgBC = ReadCell(r, colBCO);
                            string orgAP = ReadCell(r, colAPO);
                            string orgAC = ReadCell(r, colACO);
                            string orgVP = ReadCell(r, colVPO);
                            string orgVC = ReadCell(r, colVCO);
                            // CSTs are compared as text, so "1" against "01" counts as a change.
                            // Amounts use a 0.005 tolerance and rates 0.0005. For example, a base
                            // of 100.00 against 100.004 differs by 0.004 and is treated as
                            // unchanged.
                            bool changed = (newCP != orgCP || newCC != orgCC ||
                                           Math.Abs(ParseDoubleSafe(newBP) - ParseDoubleSafe(orgBP)) > 0.005 ||
                                           Math.Abs(ParseDoubleSafe(newBC) - ParseDoubleSafe(orgBC)) > 0.005 ||
                                           Math.Abs(ParseDoubleSafe(newAP) - ParseDoubleSafe(orgAP)) > 0.0005 ||
                                           Math.Abs(ParseDoubleSafe(newAC) - ParseDoubleSafe(orgAC)) > 0.0005 ||
                                           Math.Abs(ParseDoubleSafe(newVP) - ParseDoubleSafe(orgVP)) > 0.005 ||
                                           Math.Abs(ParseDoubleSafe(newVC) - ParseDoubleSafe(orgVC)) > 0.005);
                            if (!changed) continue;
                        }
                        // IdSped is empty when the sheet has no ID_SPED column. The stored fields
                        // are the new values, kept as trimmed text.
                        regras.Add(new RegraNota()
                        {
                            Tipo = tipo,
                            IdSped = ReadCell(r, colIdSped),
                            IdRegistro = ReadCell(r, colIdReg),
                            EntradaSaida = ReadCell(r, colES),
                            NF = ReadCell(r, colNF),
                            CodProduto = ReadCell(r, colCod),
                            CstPis = newCP,
                            CstCofins = newCC,
                            BasePis = newBP,
                            BaseCofins = newBC,
                            AliquotaPis = newAP,
                            AliquotaCofins = newAC,
                            ValorPis = newVP,
                            ValorCofins = newVC
                        });
                    }
                }
            }
            finally
            {
                // Runs even when reading throws, so the workbook is not left open. Passing false
                // discards any changes.
                if (wbGab != null) wbGab.Close(false);
            }
            return regras;
        }
    }

    /// <summary>
    /// A plain holder of cell text for one corrected record. No numeric parsing or validation is
    /// applied to its fields.
    /// </summary>
    public class RegraNota
    {
        public string Tipo, IdSped, IdRegistro, EntradaSaida, NF, CodProduto, CstPis, CstCofins, BasePis, BaseCofins, AliquotaPis, AliquotaCofins, ValorPis, ValorCofins;
    }
}
