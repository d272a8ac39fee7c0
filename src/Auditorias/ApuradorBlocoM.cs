/*
 * Reads register worksheets from the active workbook (D101/D105, C501/C505 and F100) and turns
 * qualifying rows into ItemTributo entries in caller-supplied credit and debit lists. Each method
 * fetches a sheet as a 2D array through ObterDadosAba, walks its data rows, and adds every
 * non-empty row id to the shared idsSped set before any filtering. A row becomes an entry only
 * when its CST is in the given set and its base is above zero. Results are written only into the
 * lists and set passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
        public static partial class ApuradorBlocoM
        {
            // ==============================================================
            // PROCESSADORES INTERNOS DE ABAS DETALHADAS
            // ==============================================================
            private static void ProcessarD101_D105(dynamic wbAtivo, Dictionary<string, string> d100Ind, HashSet<string> cstCred, List<ItemTributo> credP, List<ItemTributo> credC, HashSet<string> idsSped)
            {
                // A null array skips this register entirely and processing moves on to D105.
                object[,] vD101 = ObterDadosAba(wbAtivo, "Reg_D101");
                if (vD101 != null)
                {
                    int rowsD = vD101.GetLength(0);
                    int colsD = vD101.GetLength(1);
                    // Starts at 2 because the array is 1-based and row 1 holds the sheet header.
                    for (int i = 2; i <= rowsD; i++)
                    {
                        // Every cell read checks the column count first, so a narrower sheet
                        // yields defaults instead of an index exception.
                        string idSped = colsD >= 1 ? vD101[i, 1]?.ToString()?.Trim() ?? "" : "";
                        string chvD100 = colsD >= 3 ? vD101[i, 3]?.ToString()?.Trim() ?? "" : "";
                        if (string.IsNullOrEmpty(idSped)) continue;
                        // The id is recorded before the indicator filter, so idsSped also holds
                        // ids of rows that are excluded below.
                        idsSped.Add(idSped);
                        // Keeps only rows whose D100 key maps to "0"; a key absent from d100Ind
                        // counts as "0" and is kept. For example, if d100Ind["K"] is "1", a row
                        // pointing to K is skipped.
                        if ((d100Ind.ContainsKey(chvD100) ? d100Ind[chvD100] : "0") != "0") continue;

                        string cst = colsD >= 7 ? vD101[i, 7]?.ToString()?.Trim() ?? "" : "";
                        // The default "07" applies only when the column is missing or the cell is
                        // null; an empty cell gives "", because trimming an empty string does not
                        // produce null.
                        string natBcCred = colsD >= 8 ? vD101[i, 8]?.ToString()?.Trim() ?? "07" : "07";
                        double bc = colsD >= 9 ? ParseDoubleSafe(vD101[i, 9]?.ToString()) : 0;
                        double aliq = colsD >= 10 ? ParseDoubleSafe(vD101[i, 10]?.ToString()) : 0;
                        double vl = colsD >= 11 ? ParseDoubleSafe(vD101[i, 11]?.ToString()) : 0;

                        // A base of exactly 0 is dropped. ValorTributo is stored as read from the
                        // sheet, not recomputed as base times rate.
                        if (cstCred.Contains(cst) && bc > 0)
                            credP.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cst, Aliquota = aliq, BaseCalculo = bc, ValorTributo = vl });
                    }
                }

                // D105 uses the same column layout and filters as D101 but feeds the C credit list
                // instead of the P list.
                object[,] vD105 = ObterDadosAba(wbAtivo, "Reg_D105");
                if (vD105 != null)
                {
                    int rowsD = vD105.GetLength(0);
                    int colsD = vD105.GetLength(1);
                    for (int i = 2; i <= rowsD; i++)
                    {
                        string idSped = colsD >= 1 ? vD105[i, 1]?.ToString()?.Trim() ?? "" : "";
                        string chvD100 = colsD >= 3 ? vD105[i, 3]?.ToString()?.Trim() ?? "" : "";
                        if (string.IsNullOrEmpty(idSped)) continue;
                        idsSped.Add(idSped);
                        if ((d100Ind.ContainsKey(chvD100) ? d100Ind[chvD100] : "0") != "0") continue;

                        string cst = colsD >= 7 ? vD105[i, 7]?.ToString()?.Trim() ?? "" : "";
                        string natBcCred = colsD >= 8 ? vD105[i, 8]?.ToString()?.Trim() ?? "07" : "07";
                        double bc = colsD >= 9 ? ParseDoubleSafe(vD105[i, 9]?.ToString()) : 0;
                        double aliq = colsD >= 10 ? ParseDoubleSafe(vD105[i, 10]?.ToString()) : 0;
                        double vl = colsD >= 11 ? ParseDoubleSafe(vD105[i, 11]?.ToString()) : 0;

                        if (cstCred.Contains(cst) && bc > 0)
                            credC.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cst, Aliquota = aliq, BaseCalculo = bc, ValorTributo = vl });
                    }
                }
            }

            /// <summary>
            /// C501 rows feed the P list and C505 rows feed the C list. Unlike the D registers,
            /// there is no parent-indicator filter. The columns also sit differently: CST is in
            /// column 5, the credit nature is in column 7 (default "04"), and base, rate and value
            /// are in columns 8 to 10.
            /// </summary>
            private static void ProcessarC501_C505(dynamic wbAtivo, HashSet<string> cstCred, List<ItemTributo> credP, List<ItemTributo> credC, HashSet<string> idsSped)
            {
                object[,] vC501 = ObterDadosAba(wbAtivo, "Reg_C501");
                if (vC501 != null)
                {
                    int rows = vC501.GetLength(0);
                    int cols = vC501.GetLength(1);
                    for (int i = 2; i <= rows; i++)
                    {
                        string idSped = cols >= 1 ? vC501[i, 1]?.ToString()?.Trim() ?? "" : "";
                        if (string.IsNullOrEmpty(idSped)) continue;
                        idsSped.Add(idSped);
                        string cst = cols >= 5 ? vC501[i, 5]?.ToString()?.Trim() ?? "" : "";
                        // Column 6 is never read; the nature code skips from column 5 to column 7.
                        string natBcCred = cols >= 7 ? vC501[i, 7]?.ToString()?.Trim() ?? "04" : "04";
                        double bc = cols >= 8 ? ParseDoubleSafe(vC501[i, 8]?.ToString()) : 0;
                        double aliq = cols >= 9 ? ParseDoubleSafe(vC501[i, 9]?.ToString()) : 0;
                        double vl = cols >= 10 ? ParseDoubleSafe(vC501[i, 10]?.ToString()) : 0;

                        if (cstCred.Contains(cst) && bc > 0)
                            credP.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cst, Aliquota = aliq, BaseCalculo = bc, ValorTributo = vl });
                    }
                }

                object[,] vC505 = ObterDadosAba(wbAtivo, "Reg_C505");
                if (vC505 != null)
                {
                    int rows = vC505.GetLength(0);
                    int cols = vC505.GetLength(1);
                    for (int i = 2; i <= rows; i++)
                    {
                        string idSped = cols >= 1 ? vC505[i, 1]?.ToString()?.Trim() ?? "" : "";
                        if (string.IsNullOrEmpty(idSped)) continue;
                        idsSped.Add(idSped);
                        string cst = cols >= 5 ? vC505[i, 5]?.ToString()?.Trim() ?? "" : "";
                        string natBcCred = cols >= 7 ? vC505[i, 7]?.ToString()?.Trim() ?? "04" : "04";
                        double bc = cols >= 8 ? ParseDoubleSafe(vC505[i, 8]?.ToString()) : 0;
                        double aliq = cols >= 9 ? ParseDoubleSafe(vC505[i, 9]?.ToString()) : 0;
                        double vl = cols >= 10 ? ParseDoubleSafe(vC505[i, 10]?.ToString()) : 0;

                        if (cstCred.Contains(cst) && bc > 0)
                            credC.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cst, Aliquota = aliq, BaseCalculo = bc, ValorTributo = vl });
                    }
                }
            }

            /// <summary>
            /// A single F100 row can produce up to two entries, one on the P side and one on the C
            /// side, each with its own CST, base, rate and value columns. The operation indicator
            /// in column 5 decides whether those entries are credits or debits.
            /// </summary>
            private static void ProcessarF100(dynamic wbAtivo, HashSet<string> cstCred, HashSet<string> cstDeb, List<ItemTributo> credP, List<ItemTributo> credC, List<ItemTributo> debP, List<ItemTributo> debC, HashSet<string> idsSped)
            {
                object[,] vF100 = ObterDadosAba(wbAtivo, "Reg_F100");
                if (vF100 == null) return;

                int rows = vF100.GetLength(0);
                int cols = vF100.GetLength(1);
                for (int i = 2; i <= rows; i++)
                {
                    string idSped = cols >= 1 ? vF100[i, 1]?.ToString()?.Trim() ?? "" : "";
                    if (string.IsNullOrEmpty(idSped)) continue;
                    idsSped.Add(idSped);
                    
                    // When the column is missing or the cell is null, the indicator becomes "0",
                    // so such rows are treated as credits.
                    string indOper = cols >= 5 ? vF100[i, 5]?.ToString()?.Trim() ?? "0" : "0";
                    double recBruta = cols >= 9 ? ParseDoubleSafe(vF100[i, 9]?.ToString()) : 0;
                    
                    string cstPisV = cols >= 10 ? vF100[i, 10]?.ToString()?.Trim() ?? "" : "";
                    double bcPisV = cols >= 11 ? ParseDoubleSafe(vF100[i, 11]?.ToString()) : 0;
                    double pPisV = cols >= 12 ? ParseDoubleSafe(vF100[i, 12]?.ToString()) : 0;
                    double vlPisV = cols >= 13 ? ParseDoubleSafe(vF100[i, 13]?.ToString()) : 0;

                    string cstCofV = cols >= 14 ? vF100[i, 14]?.ToString()?.Trim() ?? "" : "";
                    double bcCofV = cols >= 15 ? ParseDoubleSafe(vF100[i, 15]?.ToString()) : 0;
                    double pCofV = cols >= 16 ? ParseDoubleSafe(vF100[i, 16]?.ToString()) : 0;
                    double vlCofV = cols >= 17 ? ParseDoubleSafe(vF100[i, 17]?.ToString()) : 0;

                    // The nature code is read for every row but only attached to credit entries;
                    // debit entries leave NatBcCred unset.
                    string natBcCred = cols >= 18 ? vF100[i, 18]?.ToString()?.Trim() ?? "05" : "05";

                    // "0" and "2" both lead to credits and "1" leads to debits. Any other
                    // indicator value still leaves the id in idsSped but adds no entry.
                    if (indOper == "0" || indOper == "2")
                    {
                        // PIS and COFINS are tested independently. A row with a PIS base of 100
                        // and a COFINS base of 0 adds only to credP.
                        if (cstCred.Contains(cstPisV) && bcPisV > 0)
                            credP.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cstPisV, Aliquota = pPisV, BaseCalculo = bcPisV, ValorTributo = vlPisV });
                        
                        if (cstCred.Contains(cstCofV) && bcCofV > 0)
                            credC.Add(new ItemTributo { IdSped = idSped, NatBcCred = natBcCred, Cst = cstCofV, Aliquota = pCofV, BaseCalculo = bcCofV, ValorTributo = vlCofV });
                    }
                    else if (indOper == "1")
                    {
                        // Debits use cstDeb rather than cstCred and carry the row's gross revenue
                        // from column 9. The same ReceitaBruta value is copied into both the P and
                        // C debit entries.
                        if (cstDeb.Contains(cstPisV) && bcPisV > 0)
                            debP.Add(new ItemTributo { IdSped = idSped, Cst = cstPisV, Aliquota = pPisV, ReceitaBruta = recBruta, BaseCalculo = bcPisV, ValorTributo = vlPisV });
                        
                        if (cstDeb.Contains(cstCofV) && bcCofV > 0)
                            debC.Add(new ItemTributo { IdSped = idSped, Cst = cstCofV, Aliquota = pCofV, ReceitaBruta = recBruta, BaseCalculo = bcCofV, ValorTributo = vlCofV });
                    }
                }
            }
        }
}
