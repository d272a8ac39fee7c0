/*
 * Supports the Bloco 1 credit calculation on worksheet data. It reads credit rows from a sheet
 * into ItemCreditoBloco1 objects, spreads an amount to be deducted across earlier-period credits
 * in chronological order, and turns items back into 21-value rows for writing. It also sums totals
 * per credit code from a summary sheet, maps each SPED id to an MMyyyy period found in the
 * Reg_0000 sheet, and maps each SPED id to a Reg_1001 record id, creating missing ids by stepping
 * a counter the caller holds. The readers share one layout: row 1 is a header, data runs from row
 * 2, columns are addressed by 1-based index, and missing columns fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;

namespace LorleNia.Auditorias
{
    public static partial class ApuradorBloco1
    {
        // =====================================================================
        // LÓGICA DE APURAÇÃO (APÓS COLAR)
        // =====================================================================

        /// <summary>
        /// Processa créditos de períodos anteriores em ordem cronológica.
        /// Deduz o valor descontado do SdCredDispEfd de cada crédito, grava VlCredDescEfd
        /// e calcula o SldCredFim de cada item.
        /// </summary>
        private static void ProcessarCreditosAnteriores(List<ItemCreditoBloco1> anteriores, double valorDescontadoAnt)
        {
            // A null or empty list returns at once, so the deduction amount is not applied to
            // anything.
            if (anteriores == null || anteriores.Count == 0) return;

            // Ordena pelo período de apuração (MMyyyy) para ordem cronológica
            var ordenados = anteriores.OrderBy(x =>
            {
                // The sort key turns "MMyyyy" into yyyyMM so the year is compared before the
                // month: "052024" gives 202405 and sorts before "012025" (202501). Any value that
                // is not six parsable digits gets key 0 and sorts first. OrderBy is stable, so
                // equal keys keep their input order.
                string p = x.PerApuCred;
                if (p.Length == 6 && int.TryParse(p.Substring(2, 4), out int ano) && int.TryParse(p.Substring(0, 2), out int mes))
                    return ano * 100 + mes;
                return 0;
            }).ToList();

            // desconto is the amount still left to allocate. It only decreases as items absorb it,
            // so the oldest periods are used up first.
            double desconto = valorDescontadoAnt;

            foreach (var item in ordenados)
            {
                double disp = item.SdCredDispEfd;
                // A stored available balance of zero or less counts as absent. It is rebuilt as
                // the total credit minus the amounts already deducted, refunded or compensated in
                // earlier periods, floored at 0. The result is written back to the item so it is
                // also emitted later.
                if (disp <= 0)
                {
                    // Sem Reg_1011: calcula disponível a partir do crédito total
                    disp = Math.Max(0, item.VlTotCredApu - item.VlCredDescPaAnt 
                                       - item.VlCredPerPaAnt - item.VlCredDcompPaAnt);
                    item.SdCredDispEfd = disp;
                }

                double descontar = 0;
                // Greedy allocation: each item takes the smaller of the remaining amount and its
                // available balance. Example: 1500 spread over items with 1000 and 800 available
                // gives 1000, then 500, leaving 0. Every later item gets 0.
                if (desconto > 0)
                {
                    if (desconto >= disp)
                    {
                        descontar = disp;
                        desconto -= disp;
                    }
                    else
                    {
                        descontar = desconto;
                        desconto = 0;
                    }
                }

                // Items reached after the amount is used up get 0 here, which overwrites any value
                // they had before.
                item.VlCredDescEfd = descontar;
                // Final balance = available − deducted − refunded − compensated − transferred −
                // other, rounded to 2 decimals and floored at 0. Example: 800 − 500 − 100 − 0 − 0
                // − 0 = 200.
                item.SldCredFim = Math.Max(0, Math.Round(disp - descontar 
                                                          - item.VlCredPerEfd 
                                                          - item.VlCredDcompEfd 
                                                          - item.VlCredTrans 
                                                          - item.VlCredOut, 2));
            }
        }

        // =====================================================================
        // EXTRAÇÃO DE Reg_0100 E Reg_1010
        // =====================================================================

        /// <summary>
        /// Extrai o resumo M100 dos dados da planilha.
        /// Retorna uma lista: (codCred, tipoPagto, totAntes, totCredApurado, pisPago)
        /// </summary>
        private static List<(string NatRet, string CodProc, double Apu, double Ficha, double Saldo)> 
            ExtrairResumoM100(object[,] dados, string idSped)
        {
            // The tuple element names in the signature are what callers see. The values placed in
            // them are the credit code, the payment type, and the sums of columns 15, 17 and 18.
            var resultado = new List<(string, string, double, double, double)>();
            if (dados == null) return resultado;

            int rows = dados.GetLength(0);
            int cols = dados.GetLength(1);

            // Agrupa por codCred Reg_0100 coluna E (idx 5)
            var agrupado = new Dictionary<string, (string tipo, double totAntes, double totCred, double pis)>(StringComparer.OrdinalIgnoreCase);

            // Rows are read from index 2 through GetLength(0) inclusive. This treats the array as
            // 1-based, with row 1 as the header.
            for (int r = 2; r <= rows; r++)
            {
                string idSpedRow = cols >= 1 ? (dados[r, 1]?.ToString()?.Trim() ?? "") : "";
                // An empty idSped filter accepts every row. Otherwise only rows whose column 1
                // matches it, ignoring case, are summed.
                if (!string.IsNullOrEmpty(idSped) && !string.Equals(idSpedRow, idSped, StringComparison.OrdinalIgnoreCase))
                    continue;

                // "101" is used only when the cell is null. An empty-text cell yields "" and forms
                // its own group. Group keys compare without regard to case.
                string codCred = cols >= 5 ? (dados[r, 5]?.ToString()?.Trim() ?? "101") : "101";
                string tipoPagto = cols >= 6 ? (dados[r, 6]?.ToString()?.Trim() ?? "0") : "0";
                double totAntes = cols >= 15 ? ParseDoubleSafe(dados[r, 15]?.ToString()) : 0;
                double totCred = cols >= 17 ? ParseDoubleSafe(dados[r, 17]?.ToString()) : 0;
                double pis = cols >= 18 ? ParseDoubleSafe(dados[r, 18]?.ToString()) : 0;

                // The first row seen for a code sets its starting payment type.
                if (!agrupado.ContainsKey(codCred))
                {
                    agrupado[codCred] = (tipoPagto, 0, 0, 0);
                }

                var atual = agrupado[codCred];
                // Se houver pagamento à vista (tipoPagto == 1), prevalece sobre cumulatividade por haver múltiplos códigos na mesma origem
                string tipoFinal = tipoPagto == "1" ? "1" : atual.tipo;

                // Each running sum is rounded to 2 decimals after every addition. Once the type is
                // "1" it stays "1", because a later non-"1" row keeps atual.tipo.
                agrupado[codCred] = (
                    tipoFinal, 
                    Math.Round(atual.totAntes + totAntes, 2), 
                    Math.Round(atual.totCred + totCred, 2),
                    Math.Round(atual.pis + pis, 2));
            }

            // One result per distinct code. The order is whatever the dictionary enumerates;
            // nothing here sorts it.
            foreach (var kvp in agrupado)
            {
                resultado.Add((kvp.Key, kvp.Value.tipo, kvp.Value.totAntes, kvp.Value.totCred, kvp.Value.pis));
            }

            return resultado;
        }

        /// <summary>
        /// Lê a planilha Reg_1010 e retorna os itens já preenchidos.
        /// </summary>
        private static List<ItemCreditoBloco1> ColetarItensBloco1Existentes(dynamic wbAtivo, string sheetName)
        {
            var lista = new List<ItemCreditoBloco1>();
            // Any exception stops the reading, and the items collected so far are still returned.
            // A sheet that cannot be read gives an empty list.
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, sheetName);
                if (dados == null) return lista;

                int rows = dados.GetLength(0);
                int cols = dados.GetLength(1);

                // Linha 1 (idx 1) = cabeçalhos; dados começam na linha 2 (idx 2)
                for (int r = 2; r <= rows; r++)
                {
                    string idSped = cols >= 1 ? (dados[r, 1]?.ToString()?.Trim() ?? "") : "";
                    string idReg = cols >= 2 ? (dados[r, 2]?.ToString()?.Trim() ?? "") : "";
                    string idPai = cols >= 3 ? (dados[r, 3]?.ToString()?.Trim() ?? "") : "";
                    string regVal = cols >= 4 ? (dados[r, 4]?.ToString()?.Trim() ?? "") : "";
                    string perApu = cols >= 5 ? (dados[r, 5]?.ToString()?.Trim() ?? "") : "";
                    
                    // Rows without a period are skipped, so they never appear in the result.
                    if (string.IsNullOrEmpty(perApu)) continue;

                    // Normaliza perApuCred para 6 dígitos (ex: "52025")
                    perApu = perApu.Replace("/", "").Replace("-", "").Replace(".", "").Trim();
                    // Separators are removed before padding: "5/2025" becomes "52025", then
                    // "052025". Lengths other than 5 are kept as they are.
                    if (perApu.Length == 5) perApu = "0" + perApu;

                    string origCred = cols >= 6 ? (dados[r, 6]?.ToString()?.Trim() ?? "01") : "01";
                    // A one-character origin such as "1" becomes "01". A null cell gives the
                    // default "01".
                    if (origCred.Length == 1) origCred = "0" + origCred;

                    // Columns 7 to 21 map, in order, to the remaining fields; absent columns give
                    // "", "101" or 0. ConverterParaLinhaBloco1 emits the same field order, so a
                    // read followed by a write keeps each value in its position.
                    var item = new ItemCreditoBloco1
                    {
                        IdSped = idSped,
                        IdRegistro = idReg,
                        IdPai = idPai,
                        Reg = regVal,
                        PerApuCred = perApu,
                        OrigCred = origCred,
                        CnpjSuc = cols >= 7 ? (dados[r, 7]?.ToString()?.Trim() ?? "") : "",
                        CodCred = cols >= 8 ? (dados[r, 8]?.ToString()?.Trim() ?? "101") : "101",
                        VlCredApu = cols >= 9 ? ParseDoubleSafe(dados[r, 9]?.ToString()) : 0,
                        VlCredExtApu = cols >= 10 ? ParseDoubleSafe(dados[r, 10]?.ToString()) : 0,
                        VlTotCredApu = cols >= 11 ? ParseDoubleSafe(dados[r, 11]?.ToString()) : 0,
                        VlCredDescPaAnt = cols >= 12 ? ParseDoubleSafe(dados[r, 12]?.ToString()) : 0,
                        VlCredPerPaAnt = cols >= 13 ? ParseDoubleSafe(dados[r, 13]?.ToString()) : 0,
                        VlCredDcompPaAnt = cols >= 14 ? ParseDoubleSafe(dados[r, 14]?.ToString()) : 0,
                        SdCredDispEfd = cols >= 15 ? ParseDoubleSafe(dados[r, 15]?.ToString()) : 0,
                        VlCredDescEfd = cols >= 16 ? ParseDoubleSafe(dados[r, 16]?.ToString()) : 0,
                        VlCredPerEfd = cols >= 17 ? ParseDoubleSafe(dados[r, 17]?.ToString()) : 0,
                        VlCredDcompEfd = cols >= 18 ? ParseDoubleSafe(dados[r, 18]?.ToString()) : 0,
                        VlCredTrans = cols >= 19 ? ParseDoubleSafe(dados[r, 19]?.ToString()) : 0,
                        VlCredOut = cols >= 20 ? ParseDoubleSafe(dados[r, 20]?.ToString()) : 0,
                        SldCredFim = cols >= 21 ? ParseDoubleSafe(dados[r, 21]?.ToString()) : 0
                    };
                    lista.Add(item);
                }
            }
            catch { }
            return lista;
        }

        // =====================================================================
        // CONVERSÃO PARA OBJETO EXCEL (linha plana de 21 colunas)
        // =====================================================================

        private static object[] ConverterParaLinhaBloco1(ItemCreditoBloco1 item)
        {
            // Normaliza perApuCred para 6 dígitos
            string perApu = (item.PerApuCred ?? "").Trim();
            // Uses the same 5-to-6 padding as the reader, so an item holding "52025" is written as
            // "052025". Separators are not stripped here.
            if (perApu.Length == 5) perApu = "0" + perApu;

            string origCred = (item.OrigCred ?? "01").Trim();
            // A null OrigCred becomes "01", and single-character codes get a leading zero.
            if (origCred.Length == 1) origCred = "0" + origCred;

            // The 21 values follow the reader's column order. Amounts pass through FormatValor; a
            // null CnpjSuc becomes "" and a null CodCred becomes "101"; the ids and Reg pass
            // unchanged.
            return new object[]
            {
                item.IdSped,                                // C: ID_sped
                item.IdRegistro,                            // D: id_registro
                item.IdPai,                                 // E: id_pai
                item.Reg,                                   // F: reg
                perApu,                                     // G: perApuCred
                origCred,                                   // H: origCred
                item.CnpjSuc ?? "",                         // I: cnpjSuc
                item.CodCred ?? "101",                      // J: codCred
                FormatValor(item.VlCredApu),                // K: vlCredApu
                FormatValor(item.VlCredExtApu),             // L: vlCredExtApu
                FormatValor(item.VlTotCredApu),             // M: vlTotCredApu
                FormatValor(item.VlCredDescPaAnt),          // N: vlCredDescPaAnt
                FormatValor(item.VlCredPerPaAnt),           // O: vlCredPerPaAnt
                FormatValor(item.VlCredDcompPaAnt),         // P: vlCredDcompPaAnt
                FormatValor(item.SdCredDispEfd),            // Q: sdCredDispEfd
                FormatValor(item.VlCredDescEfd),            // R: vlCredDescEfd
                FormatValor(item.VlCredPerEfd),             // S: vlCredPerEfd
                FormatValor(item.VlCredDcompEfd),           // T: vlCredDcompEfd
                FormatValor(item.VlCredTrans),              // U: vlCredTrans
                FormatValor(item.VlCredOut),                // V: vlCredOut
                FormatValor(item.SldCredFim)                // W: sldCredFim
            };
        }

        // =====================================================================
        // OBTER PERÍODOS DO Reg_0000
        // =====================================================================

        private static Dictionary<string, string> ObterPeriodosReg0000(dynamic wbAtivo)
        {
            // Keys are SPED ids, compared without regard to case; values are MMyyyy. Ids whose
            // rows yield no period are left out.
            var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[,] dados = ObterDadosAba(wbAtivo, "Reg_0000");
                if (dados != null)
                {
                    int rows = dados.GetLength(0);
                    int cols = dados.GetLength(1);

                    // Determina a coluna de DT_INI pelo cabeçalho (linha 1)
                    int colDtIni = -1;
                    int colReg = -1;

                    // The header is scanned left to right and stops at the first DT_INI-like
                    // header, so a REG column is remembered only if it comes before it. Contains
                    // also covers the exact-match test, so a header such as "DT_INI_X" matches
                    // too.
                    for (int c = 1; c <= cols; c++)
                    {
                        string header = dados[1, c]?.ToString()?.Trim()?.ToUpperInvariant() ?? "";
                        if (header == "DT_INI" || header == "DATA_INI" || header.Contains("DT_INI"))
                        {
                            colDtIni = c;
                            break;
                        }
                        if (header == "REG") colReg = c;
                    }

                    // Fallback: sem cabeçalho DT_INI, usa 5 colunas após "Reg" ou uma coluna fixa
                    if (colDtIni == -1)
                    {
                        // Fallback order: the REG column + 5, else column 9 if it exists, else
                        // column 6, else -1 (none). Example: REG in column 2 gives column 7.
                        if (colReg != -1)
                            colDtIni = colReg + 5;
                        else
                            colDtIni = cols >= 9 ? 9 : (cols >= 6 ? 6 : -1);
                    }

                    // Rows without a SPED id are skipped. A repeated id overwrites the earlier
                    // one, so the last row wins.
                    for (int r = 2; r <= rows; r++)
                    {
                        string idSped = cols >= 1 ? (dados[r, 1]?.ToString()?.Trim() ?? "") : "";
                        if (string.IsNullOrEmpty(idSped)) continue;

                        string periodo = "";

                        // Tenta extrair da coluna DT_INI
                        if (colDtIni != -1 && cols >= colDtIni)
                        {
                            // The sources are tried in order: the chosen column, then a scan of
                            // nearby columns, then the id text. The first non-empty period is
                            // kept.
                            periodo = ConverterParaMMyyyy(dados[r, colDtIni]);
                        }

                        // Se não encontrou pela coluna exata, varre as colunas 6 a 12 em busca de uma data válida
                        if (string.IsNullOrEmpty(periodo))
                        {
                            // With 12 or more columns the scan covers columns 6 to 12. With fewer
                            // than 6 columns the range shrinks to the last column only.
                            for (int c = Math.Min(cols, 6); c <= Math.Min(cols, 12); c++)
                            {
                                periodo = ConverterParaMMyyyy(dados[r, c]);
                                if (!string.IsNullOrEmpty(periodo)) break;
                            }
                        }

                        // Se ainda não encontrou, tenta extrair pelo ID do SPED
                        if (string.IsNullOrEmpty(periodo))
                        {
                            periodo = ExtrairMMyyyyDeTexto(idSped);
                        }

                        if (!string.IsNullOrEmpty(periodo))
                        {
                            resultado[idSped] = periodo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, and the periods gathered before the failure are still
                // returned.
                Utils.Logger.LogError(ex, "Erro ao obter períodos do Reg_0000");
            }
            return resultado;
        }

        /// <summary>
        /// Converte um valor de célula para o formato MMyyyy (6 dígitos).
        /// Suporta datas do Excel, strings "DD/MM/AAAA", "AAAA-MM-DD", "DDMMAAAA", "MMAAAA", etc.
        /// </summary>
        private static string ConverterParaMMyyyy(object val)
        {
            // An empty return means "no period", which is how every caller here tests for failure.
            if (val == null) return "";

            // Se for um objeto DateTime do próprio Excel
            if (val is DateTime dt)
            {
                // A DateTime cell value gives the month and year directly.
                return dt.ToString("MM") + dt.ToString("yyyy");
            }

            string s = val.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(s)) return "";

            // Número serial do Excel (OADate)
            if (!s.StartsWith("0") && double.TryParse(s, out double rawVal) && rawVal > 35000 && rawVal < 70000)
            {
                // Text that parses as a number strictly between 35000 and 70000 and does not start
                // with "0" is read as an OLE date. Example: 45413 gives 1 May 2024, which becomes
                // "052024". The leading-zero check keeps "052025" from being taken as a date
                // serial, so it reaches the digit rules below. A failed conversion falls through
                // to the next rules.
                try
                {
                    DateTime dateFromSerial = DateTime.FromOADate(rawVal);
                    return dateFromSerial.ToString("MM") + dateFromSerial.ToString("yyyy");
                }
                catch { }
            }

            // Formato DD/MM/AAAA ou AAAA-MM-DD
            if (s.Contains("/") || s.Contains("-"))
            {
                // Slashes and hyphens both split the text, and empty pieces are dropped.
                var parts = s.Split(new[] { '/', '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    // Formato DD/MM/AAAA
                    if (parts[0].Length <= 2 && parts[1].Length <= 2 && parts[2].Length == 4)
                    {
                        // Day first: "1/5/2025" splits into "1", "5", "2025", and the month is
                        // padded to "05", giving "052025". A month outside 1–12 falls through to
                        // the next check.
                        string mes = parts[1].PadLeft(2, '0');
                        string ano = parts[2];
                        if (int.TryParse(mes, out int m) && m >= 1 && m <= 12)
                            return mes + ano;
                    }
                    // Formato AAAA/MM/DD ou AAAA-MM-DD
                    if (parts[0].Length == 4 && parts[1].Length <= 2 && parts[2].Length <= 2)
                    {
                        // Year first: "2025-05-01" gives month "05" and year "2025", so "052025".
                        string ano = parts[0];
                        string mes = parts[1].PadLeft(2, '0');
                        if (int.TryParse(mes, out int m) && m >= 1 && m <= 12)
                            return mes + ano;
                    }
                }
            }

            // Formato contínuo (DDMMAAAA, DMMAAAA, MMAAAA)
            string digits = new string(s.Where(char.IsDigit).ToArray());
            // Every non-digit has been removed, so the length decides the form. In every digit
            // form the month must be 1–12 and the year 2000–2099, or the value is rejected.
            if (digits.Length == 8)
            {
                // Tenta DDMMAAAA (ex: 01052025)
                string md = digits.Substring(2, 2);
                // Example: "01052025" gives month "05" and year "2025", so "052025".
                string aa = digits.Substring(4, 4);
                if (int.TryParse(md, out int mVal) && mVal >= 1 && mVal <= 12 && int.TryParse(aa, out int aVal) && aVal >= 2000 && aVal <= 2099)
                    return md + aa;
            }
            else if (digits.Length == 7)
            {
                // Tenta DMAAAAA (ex: 1052025) -> 01052025
                string normalized = "0" + digits;
                // Example: "1052025" is padded to "01052025", which gives month "05" and year
                // "2025".
                string md = normalized.Substring(2, 2);
                string aa = normalized.Substring(4, 4);
                if (int.TryParse(md, out int mVal) && mVal >= 1 && mVal <= 12 && int.TryParse(aa, out int aVal) && aVal >= 2000 && aVal <= 2099)
                    return md + aa;
            }
            else if (digits.Length == 6)
            {
                // Tenta MMAAAA (ex: 052025)
                string md = digits.Substring(0, 2);
                // Example: "052025" passes the checks and is returned unchanged.
                string aa = digits.Substring(2, 4);
                if (int.TryParse(md, out int mVal) && mVal >= 1 && mVal <= 12 && int.TryParse(aa, out int aVal) && aVal >= 2000 && aVal <= 2099)
                    return digits;
            }

            // Any other shape, or a month or year out of range, gives "".
            return "";
        }

        /// <summary>
        /// Extrai um padrão temporal MMyyyy de um texto plano (nome de arquivo ou ID SPED)
        /// ex: "EFD_ICMS_IPI_123_052025_01" → "052025"
        /// </summary>
        private static string ExtrairMMyyyyDeTexto(string texto)
        {
            // Null or blank text gives "".
            if (string.IsNullOrWhiteSpace(texto)) return "";

            // Separadores comuns no ID do SPED: underscore, hífen, espaço, barra
            var tokens = texto.Split(new[] { '_', '-', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens are tried left to right, and the first one that matches is returned. Letters
            // inside a token are dropped, so "P01052025" yields "01052025" and then "052025". Only
            // 8- and 6-digit tokens are tried.
            foreach (var token in tokens)
            {
                string digits = new string(token.Where(char.IsDigit).ToArray());
                if (digits.Length == 8)
                {
                    // Tenta DDMMAAAA
                    string md = digits.Substring(2, 2);
                    string aa = digits.Substring(4, 4);
                    if (int.TryParse(md, out int mVal) && mVal >= 1 && mVal <= 12 && int.TryParse(aa, out int aVal) && aVal >= 2000 && aVal <= 2099)
                        return md + aa;
                }
                else if (digits.Length == 6)
                {
                    // MMAAAA direto
                    string md = digits.Substring(0, 2);
                    string aa = digits.Substring(2, 4);
                    if (int.TryParse(md, out int mVal) && mVal >= 1 && mVal <= 12 && int.TryParse(aa, out int aVal) && aVal >= 2000 && aVal <= 2099)
                        return digits;
                }
            }
            return "";
        }

        // =====================================================================
        // OBTER/CRIAR Reg_1001
        // =====================================================================

        private static Dictionary<string, string> ObterOuCriar1001Dict(dynamic wbAtivo, HashSet<string> idsSped, ref int maxIdRegistro)
        {
            // Maps SPED id to Reg_1001 record id, comparing ids without regard to case.
            var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            // Lê Reg_1001 existentes (se já existir do fluxo normal)
            try
            {
                // Existing rows are read first; both the id and the record number must be
                // non-empty, and the last row wins for a repeated id. Any read failure is
                // swallowed, which leaves every id in idsSped to get a new number below.
                object[,] dados = ObterDadosAba(wbAtivo, "Reg_1001");
                if (dados != null)
                {
                    int rows = dados.GetLength(0);
                    for (int r = 2; r <= rows; r++)
                    {
                        string idSped = dados[r, 1]?.ToString()?.Trim() ?? "";
                        string idReg = (dados.GetLength(1) >= 2) ? (dados[r, 2]?.ToString()?.Trim() ?? "") : "";
                        if (!string.IsNullOrEmpty(idSped) && !string.IsNullOrEmpty(idReg))
                            resultado[idSped] = idReg;
                    }
                }
            }
            catch { }

            // Cria para os que não têm
            foreach (string sped in idsSped)
            {
                // Each id without a record gets the counter plus 10. Because the counter is passed
                // by ref, the caller sees the final value. Example: 340 with two missing ids gives
                // 350 and 360, and the counter ends at 360. Which id gets which number follows
                // HashSet enumeration order.
                if (!resultado.ContainsKey(sped))
                {
                    maxIdRegistro += 10;
                    resultado[sped] = maxIdRegistro.ToString();
                }
            }
            // The result can also hold ids read from the sheet that are not in idsSped.
            return resultado;
        }
    }
}
