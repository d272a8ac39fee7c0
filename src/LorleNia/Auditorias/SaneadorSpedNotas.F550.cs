/*
 * Rewrites the data rows of the workbook's "Reg_F550" sheet using the F550 rules. Each row is
 * matched to rules first by its first-column and second-column ids together, and otherwise by the
 * second-column id alone among rules with an empty IdSped. The first matched rule overwrites the
 * row's PIS and COFINS columns. Each further rule adds a copy of that row with its own values and
 * a fresh number in column 2, counted up from the highest such number on any "Reg_" sheet.
 * Unmatched rows stay unchanged, and the full list is written back from row 2.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Data.Sqlite;
using System.IO.Compression;

namespace LorleNia.Auditorias
{
    public static partial class SaneadorSpedNotas
    {
        // ==============================================================================
        // FUNÇÕES EXCLUSIVAS PARA O MÓDULO "SANEADOR PARA ESTOQUE" (F550, 0220, 0200)
        // ==============================================================================

        private static void ProcessarF550Saneamento(dynamic wbAtivo, List<RegraNota> regras)
        {
            // A missing sheet makes the Sheets indexer throw, and the catch treats that as nothing
            // to do.
            dynamic wsF550 = null;
            try { wsF550 = wbAtivo.Sheets["Reg_F550"]; } catch { return; }
            if (wsF550 == null) return;
            
            // Ler o range da aba Reg_F550
            dynamic rangeF550 = wsF550.UsedRange;
            // UsedRange may not start at A1, so the last row and column are its start plus its
            // count minus one; a range starting at row 1 with 40 rows gives a last row of 40.
            int lastRowF550 = rangeF550.Row + rangeF550.Rows.Count - 1;
            int colCountF550 = rangeF550.Column + rangeF550.Columns.Count - 1;
            
            if (lastRowF550 < 2) return; // Apenas cabeçalho
            
            // Ler todos os dados da aba Reg_F550
            dynamic rawF550 = wsF550.Range[
                wsF550.Cells[1, 1], 
                wsF550.Cells[lastRowF550, colCountF550]
            ].Value;
            
            // The values are read from A1, so rawF550 is 1-based and its row index equals the
            // sheet row. With at least two rows, Value comes back as a 2D array.
            int totalColunas = rawF550.GetLength(1);
            
            // Filtrar apenas regras do tipo F550
            List<RegraNota> regrasF550 = regras.Where(x => x.Tipo == "F550").ToList();
            // With no F550 rules the sheet is left exactly as it was.
            if (regrasF550.Count == 0) return;
            
            // Construir dicionário de regras por chave (IdSped|IdRegistro) e por IdRegistro
            var dictRegrasPorChave = regrasF550
                .Where(x => !string.IsNullOrEmpty(x.IdSped))
                .GroupBy(x => x.IdSped + "|" + x.IdRegistro)
                .ToDictionary(g => g.Key, g => g.ToList());
                
            // Rules with an empty IdSped act as the fallback keyed by record id only. GroupBy
            // keeps input order inside each group, so the earliest rule in the list is the one
            // applied to the original row.
            var dictRegrasPorReg = regrasF550
                .Where(x => string.IsNullOrEmpty(x.IdSped))
                .GroupBy(x => x.IdRegistro)
                .ToDictionary(g => g.Key, g => g.ToList());
            
            // Processar linhas e gerar novas linhas para múltiplas regras
            const long BASE_INICIO = 100000L;
            // Generated numbers start above this floor, so the first one is at least 100001 even
            // when every existing number is lower.
            long maxNumLinha = BASE_INICIO;
            
            // Encontrar o maior NumLinha existente nas abas que começam com Reg_
            try
            {
                // Every "Reg_" sheet is scanned so that the new numbers do not collide with one on
                // another sheet. Any failure here keeps whatever maximum was reached so far.
                foreach (dynamic ws in wbAtivo.Sheets)
                {
                    if (((string)(ws.Name?.ToString() ?? "")).StartsWith("Reg_"))
                    {
                        dynamic ru = ws.UsedRange;
                        int lr = ru.Row + ru.Rows.Count - 1;
                        if (lr >= 2)
                        {
                            // With a single data row, Value is a scalar rather than an array,
                            // which is why both shapes are handled below.
                            dynamic wr = ws.Range[ws.Cells[2, 2], ws.Cells[lr, 2]].Value;
                            long valUnico;
                            if (wr != null && !(wr is object[,]))
                            {
                                if (long.TryParse(((object)wr).ToString(), out valUnico) && valUnico > maxNumLinha)
                                    maxNumLinha = valUnico;
                            }
                            else if (wr != null)
                            {
                                for (int r = 1; r <= wr.GetLength(0); r++)
                                {
                                    long val;
                                    if (long.TryParse(wr[r, 1]?.ToString(), out val) && val > maxNumLinha)
                                        maxNumLinha = val;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            
            // Criar nova linha de dados
            List<object[]> linhasNovas = new List<object[]>();
            
            // The loop covers every data row below the header, and each one yields one or more
            // output rows.
            for (int fila = 2; fila <= lastRowF550; fila++)
            {
                // Obter chave para buscar regras
                string idSped = totalColunas < 1 ? "" : rawF550[fila, 1]?.ToString()?.Trim() ?? "";
                string idRegistro = totalColunas < 2 ? "" : rawF550[fila, 2]?.ToString()?.Trim() ?? "";
                
                // Array para nova linha
                object[] novaLinha = new object[totalColunas];
                // Copies the 1-based sheet row into a 0-based array.
                for (int col = 1; col <= totalColunas; col++)
                    novaLinha[col - 1] = rawF550[fila, col];
                
                // Buscar regras aplicáveis
                List<RegraNota> regrasAplicadas = null;
                // For ids "S1" and "R10" the key "S1|R10" is tried first. Only if no group has
                // that key is "R10" looked up among the rules without an IdSped.
                string chaveComposta = idSped + "|" + idRegistro;
                
                if (dictRegrasPorChave.TryGetValue(chaveComposta, out var regrasChave))
                    regrasAplicadas = regrasChave;
                else if (dictRegrasPorReg.TryGetValue(idRegistro, out var regrasReg))
                    regrasAplicadas = regrasReg;
                
                if (regrasAplicadas != null && regrasAplicadas.Count > 0)
                {
                    // Aplicar PRIMEIRA regra na linha original
                    RegraNota regra = regrasAplicadas[0];
                    
                    // Aplicar dados específicos para F550
                    // Col 6: CST_PIS, Col 8: Base_PIS, Col 9: Aliquota_PIS, Col 10: Valor_PIS
                    // Col 11: CST_COFINS, Col 13: Base_COFINS, Col 14: Aliquota_COFINS, Col 15: Valor_COFINS
                    
                    if (totalColunas >= 6)
                        novaLinha[5] = regra.CstPis;
                    // Each column is written only when the sheet is that wide. Columns 7 and 12
                    // keep the values read from the sheet.
                    if (totalColunas >= 8)
                        novaLinha[7] = regra.BasePis;
                    if (totalColunas >= 9)
                        novaLinha[8] = regra.AliquotaPis;
                    if (totalColunas >= 10)
                        novaLinha[9] = regra.ValorPis;
                    if (totalColunas >= 11)
                        novaLinha[10] = regra.CstCofins;
                    if (totalColunas >= 13)
                        novaLinha[12] = regra.BaseCofins;
                    if (totalColunas >= 14)
                        novaLinha[13] = regra.AliquotaCofins;
                    if (totalColunas >= 15)
                        novaLinha[14] = regra.ValorCofins;
                    
                    // The original row goes into the output before its copies, so the copies
                    // follow it directly.
                    linhasNovas.Add(novaLinha);
                    
                    // Criar linhas adicionais para as regras seguintes
                    for (int idx = 1; idx < regrasAplicadas.Count; idx++)
                    {
                        RegraNota regraAdicional = regrasAplicadas[idx];
                        // The clone starts from the row with the first rule already applied. The
                        // columns this rule does not set keep the original values.
                        linhasNovas.Add((object[])novaLinha.Clone());
                        
                        // Obter última linha gerada
                        object[] linhaGerada = linhasNovas[linhasNovas.Count - 1];
                        
                        // Aplicar dados da regra adicional
                        if (totalColunas >= 6)
                            linhaGerada[5] = regraAdicional.CstPis;
                        if (totalColunas >= 8)
                            linhaGerada[7] = regraAdicional.BasePis;
                        if (totalColunas >= 9)
                            linhaGerada[8] = regraAdicional.AliquotaPis;
                        if (totalColunas >= 10)
                            linhaGerada[9] = regraAdicional.ValorPis;
                        if (totalColunas >= 11)
                            linhaGerada[10] = regraAdicional.CstCofins;
                        if (totalColunas >= 13)
                            linhaGerada[12] = regraAdicional.BaseCofins;
                        if (totalColunas >= 14)
                            linhaGerada[13] = regraAdicional.AliquotaCofins;
                        if (totalColunas >= 15)
                            linhaGerada[14] = regraAdicional.ValorCofins;
                        
                        // Gerar novo NumLinha único
                        maxNumLinha++;
                        // Column 2 holds the line number; each copy takes the next value, for
                        // example 100001 and then 100002, stored as text.
                        linhaGerada[1] = maxNumLinha.ToString();
                    }
                }
                else
                {
                    // Sem regra, apenas adicionar original (sem modificar)
                    linhasNovas.Add(novaLinha);
                }
            }
            
            // Atualizar aba com todas as linhas (originais + novas geradas)
            int totalLinhasNovas = linhasNovas.Count;
            
            // Criar array 2D com todas as linhas
            object[,] dadosNovos = new object[totalLinhasNovas, totalColunas];
            // Every original row is kept, so the output has at least as many rows as before.
            // Writing from row 2 over that many rows pushes the extra copies past the old last
            // row, and the header in row 1 is not touched.
            for (int r = 0; r < totalLinhasNovas; r++)
                for (int c = 0; c < totalColunas; c++)
                    dadosNovos[r, c] = linhasNovas[r][c];
            
            // Escrever na aba a partir da linha 2
            wsF550.Range[
                wsF550.Cells[2, 1],
                wsF550.Cells[totalLinhasNovas + 1, totalColunas]
            ].Value = dadosNovos;
        }
    }
}
