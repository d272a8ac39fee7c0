/*
 * Reads the rows of an Excel worksheet, accessed late-bound through dynamic, into a list of
 * ItemXmlFiscal records for a PIS/COFINS audit. The whole used range is fetched in one Value2
 * call, so every later read comes from an in-memory array. Row 1 is treated as headers. Each field
 * finds its column by trying several alternative header spellings in priority order. Rows with a
 * canceled, denied or voided status are dropped, as are rows with neither an access key nor a
 * number, and every kept item is stamped with the isSaida flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        // Ler itens da planilha
        private static List<ItemXmlFiscal> ExtrairItensDaPlanilha(dynamic ws, bool isSaida)
        {
            // The list is built fresh on each call and returned even when no data row survives, so
            // callers get an empty list rather than null.
            var items = new List<ItemXmlFiscal>();
            
            // -4162 = xlUp, -4159 = xlToLeft
            int lastRow = ws.Cells[ws.Rows.Count, 1].End[-4162].Row;
            // The last row is measured in column 1 only, so data rows with column 1 blank at the
            // bottom of the sheet are not read. With fewer than two rows there is only a header,
            // and returning here also guarantees the range below spans at least two cells.
            if (lastRow < 2) return items;
            // The last column is measured on the header row, so columns without a header are
            // outside the range.
            int lastCol = ws.Cells[1, ws.Columns.Count].End[-4159].Column;
            
            // Because the range has more than one cell, Value2 returns a 1-based two-dimensional
            // array rather than a scalar. Value2 gives dates as serial numbers, not DateTime
            // values.
            object[,] arr = (object[,])ws.Range[ws.Cells[1, 1], ws.Cells[lastRow, lastCol]].Value2;
            int arrRows = arr.GetLength(0);
            int arrCols = arr.GetLength(1);
            
            // Lookups ignore case, and headers pass through NormalizarNome first, so spelling
            // variants that normalize to the same text share one key.
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 1; c <= arrCols; c++)
            {
                string header = NormalizarNome(arr[1, c]?.ToString());
                // Blank headers are skipped, and when two columns normalize to the same header the
                // leftmost one keeps the key.
                if (!string.IsNullOrEmpty(header) && !colMap.ContainsKey(header)) colMap[header] = c;
            }

            // Candidates are normalized the same way as the headers. The first candidate found
            // wins, so list order sets priority.
            int vl(string[] nomes) 
            {
                foreach (var n in nomes) 
                    if (colMap.TryGetValue(NormalizarNome(n), out int idx)) return idx;
                // 0 means the column is absent. It is safe as a sentinel because real indexes
                // start at 1, and every read below tests for a value greater than 0 first.
                return 0;
            }

            int colChave = vl(new[] { "CHAVE NFE", "CHAVE ACESSO", "CHAVE" });
            int colTipo = vl(new[] { "TIPO NF", "TIPO" });
            int colNumero = vl(new[] { "NUMERO", "NUMERO NF", "NF" });
            int colEmissao = vl(new[] { "EMISSAO", "DATA EMISSAO", "DATA" });
            // When a sheet has both destination and emitter CNPJ columns, the destination column
            // is chosen because its names come first.
            int colCnpj = vl(new[] { "DEST. CNPJ/CPF", "DEST CNPJ", "EMIT. CNPJ/CPF", "CNPJ/CPF", "CNPJ RESPONSA" });
            int colUf = vl(new[] { "DEST. UF", "DEST UF", "EMIT. UF", "EMIT UF", "UF" });
            int colStatus = vl(new[] { "SITUACAO NF", "STATUS DA NFE", "STATUS" });
            int colItemSeq = vl(new[] { "ITEM. SEQUENCIAL", "ITEM", "SEQUENCIAL" });
            int colItemCodigo = vl(new[] { "ITEM. CODIGO", "COD PRODUTO/SERV", "COD PRODUTO", "CODIGO" });
            int colItemEAN = vl(new[] { "ITEM. EAN", "COD BARRA", "EAN" });
            int colItemDesc = vl(new[] { "ITEM. DESCRICAO", "DESCRICAO PROD/SERV", "DESCRICAO" });
            int colItemNcm = vl(new[] { "ITEM. NCM", "NCM" });
            int colItemCfop = vl(new[] { "ITEM. CFOP", "CFOP" });
            int colItemUcom = vl(new[] { "ITEM. UCOM", "UCOM", "UNIDADE" });
            int colItemQcom = vl(new[] { "ITEM. QCOM", "QTD", "QUANTIDADE" });
            int colItemVunit = vl(new[] { "ITEM. VUNCOM", "VL UNIT", "VALOR UNITARIO" });
            // The specific item-value header is tried before the generic "VALOR", which would
            // otherwise match an unrelated value column.
            int colItemVprod = vl(new[] { "ITEM. VPROD", "VALOR", "VL ITEM", "VALOR TOTAL" });
            int colItemVdesc = vl(new[] { "ITEM. VDESC", "VL DESC", "DESCONTO" });
            int colItemVfrete = vl(new[] { "ITEM. VFRETE", "VL FRETE", "FRETE" });
            int colVicms = vl(new[] { "ICMS. VICMS", "VALOR ICMS", "VL ICMS" });
            int colVicmsst = vl(new[] { "ICMS. VICMSST", "VALOR ICMS ST", "VL ICMS ST" });
            int colVicmsStRet = vl(new[] { "ICMS. VICMSSTRET", "VALOR ICMS STRET", "VL ICMS ST RET", "ICMS ST RET" });
            int colVicmsUfdest = vl(new[] { "ICMS. VICMSUFDEST", "VALOR ICMS UF DEST", "VL DIFAL", "DIFAL", "ICMS UF DEST" });
            int colPisCst = vl(new[] { "PIS. CST", "CST PIS" });
            int colPisAliq = vl(new[] { "PIS. PPIS", "ALIQ PIS (%)", "ALIQUOTA PIS", "ALIQ PIS" });
            int colPisVpis = vl(new[] { "PIS. VPIS", "VL PIS", "VALOR PIS" });
            int colCofinsCst = vl(new[] { "COFINS. CST", "CST COFINS" });
            int colCofinsAliq = vl(new[] { "COFINS. PCOFINS", "ALIQ COFINS (%)", "ALIQUOTA COFINS", "ALIQ COFINS" });
            int colCofinsVcofins = vl(new[] { "COFINS. VCOFINS", "VL COFINS", "VALOR COFINS" });

            // Row 1 is the header row, so data starts at row 2.
            for (int i = 2; i <= arrRows; i++)
            {
                // When the status column is missing the status is empty, and the item later
                // defaults to "Autorizada".
                string status = colStatus > 0 ? (arr[i, colStatus]?.ToString()?.Trim() ?? "") : "";
                if (!string.IsNullOrEmpty(status))
                {
                    string st = NormalizarNome(status);
                    // The stems are matched as substrings of the normalized status, so any wording
                    // containing them, such as a longer cancellation phrase, is skipped.
                    if (st.Contains("CANCEL") || st.Contains("DENEG") || st.Contains("INUTIL")) continue;
                }

                string chaveStr = colChave > 0 ? (arr[i, colChave]?.ToString()?.Trim() ?? "") : "";
                // A row is kept if it has a key, or has no key but has a number. This drops blank
                // or trailing rows that carry neither.
                if (string.IsNullOrEmpty(chaveStr))
                {
                    string numLocal = colNumero > 0 ? (arr[i, colNumero]?.ToString()?.Trim() ?? "") : "";
                    if (string.IsNullOrEmpty(numLocal)) continue;
                }

                // The date is null when the column is missing or the value is not parsed.
                DateTime? dtEmissao = colEmissao > 0 ? ParseDataSafe(arr[i, colEmissao]) : null;

                // Missing text columns give "" and missing numeric columns give 0.0, so an absent
                // column cannot be told apart from a zero value. NCM keeps only digits, so
                // "8471.30.12" becomes "84713012".
                var it = new ItemXmlFiscal
                {
                    IsSaida = isSaida,
                    Chave = chaveStr,
                    Tipo = colTipo > 0 ? (arr[i, colTipo]?.ToString()?.Trim() ?? "") : "",
                    Numero = colNumero > 0 ? (arr[i, colNumero]?.ToString()?.Trim() ?? "") : "",
                    DataEmissao = dtEmissao,
                    CnpjCpf = colCnpj > 0 ? (arr[i, colCnpj]?.ToString()?.Trim() ?? "") : "",
                    Uf = colUf > 0 ? (arr[i, colUf]?.ToString()?.Trim() ?? "") : "",
                    Status = string.IsNullOrEmpty(status) ? "Autorizada" : status,
                    Item = colItemSeq > 0 ? (arr[i, colItemSeq]?.ToString()?.Trim() ?? "") : "",
                    Codigo = colItemCodigo > 0 ? (arr[i, colItemCodigo]?.ToString()?.Trim() ?? "") : "",
                    EAN = colItemEAN > 0 ? (arr[i, colItemEAN]?.ToString()?.Trim() ?? "") : "",
                    Descricao = colItemDesc > 0 ? (arr[i, colItemDesc]?.ToString()?.Trim() ?? "") : "",
                    Ncm = colItemNcm > 0 ? System.Text.RegularExpressions.Regex.Replace(arr[i, colItemNcm]?.ToString() ?? "", @"[^\d]", "") : "",
                    Cfop = colItemCfop > 0 ? (arr[i, colItemCfop]?.ToString()?.Trim() ?? "") : "",
                    UCom = colItemUcom > 0 ? (arr[i, colItemUcom]?.ToString()?.Trim() ?? "") : "",
                    
                    Qtd = colItemQcom > 0 ? ParseDouble(arr[i, colItemQcom]) : 0.0,
                    VlUnit = colItemVunit > 0 ? ParseDouble(arr[i, colItemVunit]) : 0.0,
                    VlItem = colItemVprod > 0 ? ParseDouble(arr[i, colItemVprod]) : 0.0,
                    VlDesc = colItemVdesc > 0 ? ParseDouble(arr[i, colItemVdesc]) : 0.0,
                    VlFrete = colItemVfrete > 0 ? ParseDouble(arr[i, colItemVfrete]) : 0.0,
                    VlIcms = colVicms > 0 ? ParseDouble(arr[i, colVicms]) : 0.0,
                    VlIcmsSt = colVicmsst > 0 ? ParseDouble(arr[i, colVicmsst]) : 0.0,
                    VlIcmsStRet = colVicmsStRet > 0 ? ParseDouble(arr[i, colVicmsStRet]) : 0.0,
                    VlDifal = colVicmsUfdest > 0 ? ParseDouble(arr[i, colVicmsUfdest]) : 0.0,
                    
                    CstPisOriginal = colPisCst > 0 ? FormatarCst(arr[i, colPisCst]?.ToString()) : "",
                    AliqPisOriginal = colPisAliq > 0 ? ParseAliquota(arr[i, colPisAliq]?.ToString()) : 0.0,
                    VlPisOriginal = colPisVpis > 0 ? ParseDouble(arr[i, colPisVpis]) : 0.0,
                    CstCofinsOriginal = colCofinsCst > 0 ? FormatarCst(arr[i, colCofinsCst]?.ToString()) : "",
                    AliqCofinsOriginal = colCofinsAliq > 0 ? ParseAliquota(arr[i, colCofinsAliq]?.ToString()) : 0.0,
                    VlCofinsOriginal = colCofinsVcofins > 0 ? ParseDouble(arr[i, colCofinsVcofins]) : 0.0
                };

                if (dtEmissao.HasValue)
                {
                    // A date in March of year Y gives "03/Y". The "/" is written as the current
                    // culture's date separator.
                    it.MesAno = dtEmissao.Value.ToString("MM/yyyy");
                    it.PrimeiroDiaMes = new DateTime(dtEmissao.Value.Year, dtEmissao.Value.Month, 1);
                }
                else
                {
                    // Undated items get an empty month label and a null first day instead of a
                    // default date.
                    it.MesAno = "";
                    it.PrimeiroDiaMes = null;
                }
                
                items.Add(it);
            }

            return items;
        }
    }
}
