/*
 * Reads worksheet tabs of an Excel workbook into lists of header-keyed row dictionaries, then
 * cross-checks document access keys between the XML-derived tabs (NF-e, CT-e) and the SPED record
 * tabs (C100/C190, D100/D190, 0000, 0150). LerDadosAba turns one tab's used range into those
 * dictionaries, and ProcessarXmlNaoEscriturado takes the lists it produced. That method first
 * builds key sets and lookup maps, then emits 15-column object arrays in two directions: XML
 * documents absent from SPED, and SPED documents with no imported XML. FormatarTexto, ParseValor
 * and ParseData shape each cell value before it is placed in an output row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;


namespace LorleNia.Auditorias
{
    public partial class CruzamentoSpedXml
    {
        /// <summary>
        /// Returns an empty list when no tab has that exact name, when the used range or its value
        /// is null, or when the range has fewer than two rows. Otherwise row 1 supplies the keys
        /// and every later row becomes one dictionary.
        /// </summary>
        public static List<Dictionary<string, string>> LerDadosAba(dynamic workbook, string nomeAba)
        {
            var dados = new List<Dictionary<string, string>>();
            dynamic ws = null;
            
            // Searches linearly and keeps the first worksheet whose name equals nomeAba exactly.
            // Without a match, ws stays null and the method returns the empty list.
            foreach (dynamic item in workbook.Worksheets)
            {
                if (item.Name == nomeAba) { ws = item; break; }
            }
            
            if (ws == null) return dados;

            dynamic usu = ws.UsedRange;
            if (usu == null) return dados;

            // Excel's Range.Value array is 1-based in both dimensions, which is why the header and
            // row loops below run from 1 to the upper bound inclusive.
            object[,] vals = (object[,])usu.Value;
            if (vals == null) return dados;

            int totalRows = vals.GetLength(0);
            int totalCols = vals.GetLength(1);

            // A sheet holding only a header row, or a single row, yields no data rows.
            if (totalRows < 2) return dados;
            
            // Ler Cabecalhos
            string[] cabecalhos = new string[totalCols];
            for (int c = 1; c <= totalCols; c++)
            {
                // Null header cells become empty strings, so their columns are dropped by the
                // check in the row loop.
                cabecalhos[c - 1] = vals[1, c]?.ToString() ?? "";
            }
            
            // Ler Linhas (Start at 2 because 1 is header)
            for (int r = 2; r <= totalRows; r++)
            {
                var rowDict = new Dictionary<string, string>();
                for (int c = 1; c <= totalCols; c++)
                {
                    string key = cabecalhos[c - 1];
                    // Columns with an empty header are not stored. If two columns share a header,
                    // the later column's value overwrites the earlier one in the same dictionary.
                    if (!string.IsNullOrEmpty(key))
                    {
                        rowDict[key] = vals[r, c]?.ToString() ?? "";
                    }
                }
                // Every sheet row is added, including fully blank ones. Such rows come out as
                // dictionaries of empty strings, and callers skip them through their own blank-key
                // checks.
                dados.Add(rowDict);
            }

            return dados;
        }

        /// <summary>
        /// Prefixes the single apostrophe that Excel treats as a text marker, so long digit strings
        /// such as 44-character access keys are not turned into numbers. Null or empty gives "",
        /// and "'123" stays unchanged while "123" becomes "'123".
        /// </summary>
        private static string FormatarTexto(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return "";
            if (valor.StartsWith("'")) return valor;
            return "'" + valor;
        }

        /// <summary>
        /// Blank input gives "". Otherwise every dot is replaced with a comma and the result is
        /// parsed with the current culture. Under a comma-decimal culture, "1234.56" becomes
        /// "1234,56" and then the double 1234.56. Text that does not parse is returned unchanged.
        /// </summary>
        private static object ParseValor(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "";
            double val;
            if (double.TryParse(valor.Replace(".", ","), out val))
            {
                return val;
            }
            return valor;
        }

        /// <summary>
        /// Dates are not converted. They pass through FormatarTexto and stay text with the
        /// apostrophe prefix.
        /// </summary>
        private static object ParseData(string valor)
        {
            return FormatarTexto(valor);
        }

        /// <summary>
        /// Output columns are document type, key, status, emission date, emitter or participant,
        /// operation type, value, NCM, product code, description, CFOP, ICMS base, rate, ICMS and
        /// ICMS ST. All maps and sets are built before the four reporting loops, because those
        /// loops only read them.
        /// </summary>
        private static List<object[]> ProcessarXmlNaoEscriturado(
            List<Dictionary<string, string>> nfe,
            List<Dictionary<string, string>> cte,
            List<Dictionary<string, string>> c100,
            List<Dictionary<string, string>> c190,
            List<Dictionary<string, string>> d100,
            List<Dictionary<string, string>> d190,
            List<Dictionary<string, string>> dados0000,
            List<Dictionary<string, string>> dados0150)
        {
            var naoEscrituradas = new List<object[]>();

            var chavesSped = new HashSet<string>();
            var chavesXml = new HashSet<string>();
            var meuCnpjSet = new HashSet<string>();

            var mapaParticipantes = new Dictionary<string, string>();

            // Groups C190 rows by their ID_Pai value, so the C100 loop can find a document's
            // children through its ID_Registro. C190 rows with a blank or missing ID_Pai are left
            // out.
            var mapC190 = new Dictionary<string, List<Dictionary<string, string>>>();
            foreach (var r in c190)
            {
                string pai = r.TryGetValue("ID_Pai", out var p) ? p : null;
                if (!string.IsNullOrWhiteSpace(pai))
                {
                    if (!mapC190.ContainsKey(pai)) mapC190[pai] = new List<Dictionary<string, string>>();
                    mapC190[pai].Add(r);
                }
            }

            // Builds the same parent grouping for D190, which the D100 loop reads.
            var mapD190 = new Dictionary<string, List<Dictionary<string, string>>>();
            foreach (var r in d190)
            {
                string pai = r.TryGetValue("ID_Pai", out var p) ? p : null;
                if (!string.IsNullOrWhiteSpace(pai))
                {
                    if (!mapD190.ContainsKey(pai)) mapD190[pai] = new List<Dictionary<string, string>>();
                    mapD190[pai].Add(r);
                }
            }
            
            // Maps each trimmed COD_PART to "CNPJ - NOME". It uses CPF when CNPJ is blank and only
            // NOME when both are blank, and a repeated code keeps the last row. For example, CNPJ
            // "123" with NOME "X" gives "123 - X".
            foreach (var r in dados0150)
            {
                if (r.TryGetValue("COD_PART", out var cod) && !string.IsNullOrWhiteSpace(cod))
                {
                    string likely = r.ContainsKey("CNPJ") ? r["CNPJ"] : "";
                    if (string.IsNullOrWhiteSpace(likely))
                        likely = r.ContainsKey("CPF") ? r["CPF"] : "";
                    string nome = r.ContainsKey("NOME") ? r["NOME"] : "";
                    mapaParticipantes[cod.Trim()] = string.IsNullOrWhiteSpace(likely) ? nome : likely + " - " + nome;
                }
            }

            // Normalises the declarant CNPJ to bare digits, the same way XML CNPJs are normalised
            // below, so set lookups compare like with like. For example, "12.345.678/0001-90"
            // becomes "12345678000190".
            foreach (var r in dados0000)
            {
                if (r.TryGetValue("CNPJ", out var cnpj) && !string.IsNullOrWhiteSpace(cnpj))
                {
                    meuCnpjSet.Add(cnpj.Replace(".", "").Replace("/", "").Replace("-", "").Replace("'", "").Trim());
                }
            }
            
            // NF-e and CT-e keys from SPED share one set, so an XML key of either kind counts as
            // escriturated if it appears in C100 or D100.
            foreach (var row in c100)
            {
                if (row.TryGetValue("CHV_NFE", out var ch) && !string.IsNullOrWhiteSpace(ch))
                    chavesSped.Add(ch.Trim());
            }
            foreach (var row in d100)
            {
                if (row.TryGetValue("CHV_CTE", out var ch) && !string.IsNullOrWhiteSpace(ch))
                    chavesSped.Add(ch.Trim());
            }

            // The XML key set is what the C100 and D100 loops test against to find SPED documents
            // without an imported XML.
            foreach (var row in nfe)
            {
                if (row.TryGetValue("Chave NFe", out var ch) && !string.IsNullOrWhiteSpace(ch))
                    chavesXml.Add(ch.Trim());
            }
            foreach (var row in cte)
            {
                if (row.TryGetValue("Chave CTe", out var ch) && !string.IsNullOrWhiteSpace(ch))
                    chavesXml.Add(ch.Trim());
            }

            // NF-e rows are not deduplicated by key. Every item row of a missing note produces its
            // own output row carrying that item's values.
            foreach (var row in nfe)
            {
                if (row.TryGetValue("Chave NFe", out var chave) && !string.IsNullOrWhiteSpace(chave))
                {
                    chave = chave.Trim();
                    // The dot, slash, hyphen and apostrophe stripping matches the meuCnpjSet
                    // normalisation; otherwise a formatted CNPJ would never be found in the set.
                    string xmlCnpjDest = (row.ContainsKey("Dest. CNPJ/CPF") ? row["Dest. CNPJ/CPF"] : "").Replace(".", "").Replace("/", "").Replace("-", "").Replace("'", "").Trim();
                    string xmlCnpjEmit = (row.ContainsKey("Emit. CNPJ/CPF") ? row["Emit. CNPJ/CPF"] : "").Replace(".", "").Replace("/", "").Replace("-", "").Replace("'", "").Trim();
                    string tipoNota = row.ContainsKey("Tipo NF") ? row["Tipo NF"].Replace("'", "").Trim() : "";

                    // Tipo NF counts as exit when it starts with "1" or contains "Saída", and as
                    // entry when it starts with "0" or contains "Entrada", ignoring case for the
                    // words.
                    bool isSaida = tipoNota == "1" || tipoNota.StartsWith("1") || (tipoNota.IndexOf("Saída", StringComparison.OrdinalIgnoreCase) >= 0);
                    bool isEntrada = tipoNota == "0" || tipoNota.StartsWith("0") || (tipoNota.IndexOf("Entrada", StringComparison.OrdinalIgnoreCase) >= 0);

                    // A note is ours in three cases, checked in this order: exit with our CNPJ as
                    // recipient, entry with our CNPJ as emitter, or exit with our CNPJ as emitter.
                    // Any other note is ignored even if its key is missing from SPED.
                    bool minhaNota = false;
                    if (isSaida && meuCnpjSet.Contains(xmlCnpjDest)) minhaNota = true;
                    else if (isEntrada && meuCnpjSet.Contains(xmlCnpjEmit)) minhaNota = true;
                    else if (isSaida && meuCnpjSet.Contains(xmlCnpjEmit)) minhaNota = true; 

                    if (minhaNota && !chavesSped.Contains(chave))
                    {
                        string emissao = row.ContainsKey("Emissão") ? row["Emissão"] : "";
                        string cnpjEmit = row.ContainsKey("Emit. CNPJ/CPF") ? row["Emit. CNPJ/CPF"] : "";
                        string tipo = "";
                        // Repeats the ownership checks in the same order to label the direction.
                        // An exit addressed to us becomes "Entrada", as does an entry note we
                        // emitted, and an exit we emitted becomes "Saída". For example, Tipo NF
                        // "1" with our CNPJ as recipient gives "Entrada".
                        if (isSaida && meuCnpjSet.Contains(xmlCnpjDest)) tipo = "Entrada";
                        else if (isEntrada && meuCnpjSet.Contains(xmlCnpjEmit)) tipo = "Entrada";
                        else if (isSaida && meuCnpjSet.Contains(xmlCnpjEmit)) tipo = "Saída";

                        string valor = row.ContainsKey("Item. vProd") ? row["Item. vProd"] : "";
                        string ncm = row.ContainsKey("Item. NCM") ? row["Item. NCM"] : "";
                        string prodCod = row.ContainsKey("Item. Código") ? row["Item. Código"] : "";
                        string desc = row.ContainsKey("Item. Descrição") ? row["Item. Descrição"] : "";
                        string cfop = row.ContainsKey("Item. CFOP") ? row["Item. CFOP"] : "";
                        string bc = row.ContainsKey("ICMS. vBC") ? row["ICMS. vBC"] : "";
                        string aliq = row.ContainsKey("ICMS. pICMS") ? row["ICMS. pICMS"] : "";
                        string vicms = row.ContainsKey("ICMS. vICMS") ? row["ICMS. vICMS"] : "";
                        string vicmsST = row.ContainsKey("ICMS. vICMSST") ? row["ICMS. vICMSST"] : "";
                        
                        string status = "XML Não Escriturado";
                        // A row with neither an item value nor a product code is labelled
                        // "Cancelada/Sem Itens" instead of the default status.
                        if (string.IsNullOrWhiteSpace(valor) && string.IsNullOrWhiteSpace(prodCod)) status = "Cancelada/Sem Itens";

                        naoEscrituradas.Add(new object[] 
                        {
                            "NF-e",
                            FormatarTexto(chave),
                            status,
                            ParseData(emissao),
                            FormatarTexto(cnpjEmit),
                            tipo,
                            ParseValor(valor),
                            FormatarTexto(ncm),
                            FormatarTexto(prodCod),
                            FormatarTexto(desc),
                            FormatarTexto(cfop),
                            ParseValor(bc),
                            ParseValor(aliq),
                            ParseValor(vicms),
                            ParseValor(vicmsST)
                        });
                    }
                }
            }

            // CT-e rows are deduplicated by trimmed key, so only the first row per key is
            // considered. Unlike NF-e, no CNPJ ownership filter applies: any CT-e key absent from
            // SPED is reported, with the operation type, NCM, code and description left as "".
            var processadasCTe = new HashSet<string>();
            foreach (var row in cte)
            {
                if (row.TryGetValue("Chave CTe", out var chave) && !string.IsNullOrWhiteSpace(chave))
                {
                    chave = chave.Trim();
                    if (processadasCTe.Contains(chave)) continue;
                    processadasCTe.Add(chave);
                    
                    if (!chavesSped.Contains(chave))
                    {
                        string emissao = row.ContainsKey("Emissão") ? row["Emissão"] : "";
                        string cnpjEmit = row.ContainsKey("Emit. CNPJ/CPF") ? row["Emit. CNPJ/CPF"] : "";
                        string valor = row.ContainsKey("Valor Prestação") ? row["Valor Prestação"] : "";
                        string cfop = row.ContainsKey("CFOP") ? row["CFOP"] : ""; 
                        string bc = row.ContainsKey("ICMS vBC") ? row["ICMS vBC"] : "";
                        string aliq = row.ContainsKey("ICMS pICMS") ? row["ICMS pICMS"] : "";
                        string vicms = row.ContainsKey("ICMS vICMS") ? row["ICMS vICMS"] : "";
                        
                        naoEscrituradas.Add(new object[]
                        {
                            "CT-e",
                            FormatarTexto(chave),
                            "XML Não Escriturado",
                            ParseData(emissao),
                            FormatarTexto(cnpjEmit),
                            "", 
                            ParseValor(valor),
                            "",
                            "",
                            "",
                            FormatarTexto(cfop),
                            ParseValor(bc),
                            ParseValor(aliq),
                            ParseValor(vicms),
                            ""
                        });
                    }
                }
            }

            // Percorrer SPED C100
            foreach (var row in c100)
            {
                // Reverse direction: the C100 key must be absent from the XML set and exactly 44
                // characters long. Keys of any other length are skipped.
                if (row.TryGetValue("CHV_NFE", out var chave) && !string.IsNullOrWhiteSpace(chave))
                {
                    chave = chave.Trim();
                    if (!chavesXml.Contains(chave) && chave.Length == 44)
                    {
                        string idReg = row.ContainsKey("ID_Registro") ? row["ID_Registro"] : "";
                        string emissao = row.ContainsKey("DT_DOC") ? row["DT_DOC"] : "";
                        string indOp = row.ContainsKey("IND_OPER") ? row["IND_OPER"] : "";
                        // IND_OPER "0" maps to "Entrada" and "1" to "Saída". Any other value
                        // leaves the operation type empty.
                        string tipOp = indOp == "0" ? "Entrada" : (indOp == "1" ? "Saída" : "");
                        string codPart = row.ContainsKey("COD_PART") ? row["COD_PART"].Trim() : "";
                        // Falls back to the raw participant code when no 0150 record has that
                        // code.
                        string linkName = mapaParticipantes.ContainsKey(codPart) ? mapaParticipantes[codPart] : codPart;
                        
                        // When the document has C190 children, one output row is written per child
                        // with that child's CFOP, rate and values. The document-level fallback row
                        // is then skipped.
                        if (!string.IsNullOrWhiteSpace(idReg) && mapC190.ContainsKey(idReg))
                        {
                            var itens = mapC190[idReg];
                            if (itens.Count > 0)
                            {
                                foreach (var item in itens)
                                {
                                    string cfop = item.ContainsKey("CFOP") ? item["CFOP"] : "";
                                    string aliq = item.ContainsKey("ALIQ_ICMS") ? item["ALIQ_ICMS"] : "";
                                    string voperacao = item.ContainsKey("VL_OPR") ? item["VL_OPR"] : "";
                                    string vbc = item.ContainsKey("VL_BC_ICMS") ? item["VL_BC_ICMS"] : "";
                                    string vicms = item.ContainsKey("VL_ICMS") ? item["VL_ICMS"] : "";
                                    string vicmsST = item.ContainsKey("VL_ICMS_ST") ? item["VL_ICMS_ST"] : "";

                                    naoEscrituradas.Add(new object[]
                                    {
                                        "NF-e",
                                        FormatarTexto(chave),
                                        "SPED Sem XML Importado",
                                        ParseData(emissao),
                                        FormatarTexto(linkName),
                                        tipOp,
                                        ParseValor(voperacao),
                                        "-", 
                                        "-",
                                        "-",
                                        FormatarTexto(cfop),
                                        ParseValor(vbc),
                                        ParseValor(aliq),
                                        ParseValor(vicms),
                                        ParseValor(vicmsST)
                                    });
                                }
                                // Continues the outer C100 loop, so a document with children never
                                // also gets the totals row built below.
                                continue;
                            }
                        }

                        // Without C190 children, the C100 totals fill the row, and the per-item
                        // columns, CFOP and rate are set to "-".
                        string valorDoc = row.ContainsKey("VL_DOC") ? row["VL_DOC"] : "";
                        string basePai = row.ContainsKey("VL_BC_ICMS") ? row["VL_BC_ICMS"] : "";
                        string vIcmsPai = row.ContainsKey("VL_ICMS") ? row["VL_ICMS"] : "";
                        string stPai = row.ContainsKey("VL_ICMS_ST") ? row["VL_ICMS_ST"] : "";

                        naoEscrituradas.Add(new object[]
                        {
                            "NF-e",
                            FormatarTexto(chave),
                            "SPED Sem XML Importado",
                            ParseData(emissao),
                            FormatarTexto(linkName),
                            tipOp,
                            ParseValor(valorDoc),
                            "-",
                            "-",
                            "-",
                            "-",
                            ParseValor(basePai),
                            "-",
                            ParseValor(vIcmsPai),
                            ParseValor(stPai)
                        });
                    }
                }
            }

            // Percorrer SPED D100
            foreach (var row in d100)
            {
                // Same reverse check for D100 CT-e keys: absent from the XML set and exactly 44
                // characters long.
                if (row.TryGetValue("CHV_CTE", out var chave) && !string.IsNullOrWhiteSpace(chave))
                {
                    chave = chave.Trim();
                    if (!chavesXml.Contains(chave) && chave.Length == 44)
                    {
                        string idReg = row.ContainsKey("ID_Registro") ? row["ID_Registro"] : "";
                        string emissao = row.ContainsKey("DT_DOC") ? row["DT_DOC"] : "";
                        string indOp = row.ContainsKey("IND_OPER") ? row["IND_OPER"] : "";
                        string tipOp = indOp == "0" ? "Entrada" : (indOp == "1" ? "Saída" : "");
                        string codPart = row.ContainsKey("COD_PART") ? row["COD_PART"].Trim() : "";
                        string linkName = mapaParticipantes.ContainsKey(codPart) ? mapaParticipantes[codPart] : codPart;

                        // D190 children replace the document row in the same way as C190, except
                        // that ICMS ST is always "-" because those records carry no ST value here.
                        if (!string.IsNullOrWhiteSpace(idReg) && mapD190.ContainsKey(idReg))
                        {
                            var itens = mapD190[idReg];
                            if (itens.Count > 0)
                            {
                                foreach (var item in itens)
                                {
                                    string cfop = item.ContainsKey("CFOP") ? item["CFOP"] : "";
                                    string aliq = item.ContainsKey("ALIQ_ICMS") ? item["ALIQ_ICMS"] : "";
                                    string voperacao = item.ContainsKey("VL_OPR") ? item["VL_OPR"] : "";
                                    string vbc = item.ContainsKey("VL_BC_ICMS") ? item["VL_BC_ICMS"] : "";
                                    string vicms = item.ContainsKey("VL_ICMS") ? item["VL_ICMS"] : "";

                                    naoEscrituradas.Add(new object[]
                                    {
                                        "CT-e",
                                        FormatarTexto(chave),
                                        "SPED Sem XML Importado",
                                        ParseData(emissao),
                                        FormatarTexto(linkName),
                                        tipOp,
                                        ParseValor(voperacao),
                                        "-", "-", "-",
                                        FormatarTexto(cfop),
                                        ParseValor(vbc),
                                        ParseValor(aliq),
                                        ParseValor(vicms),
                                        "-"
                                    });
                                }
                                continue;
                            }
                        }

                        // The D100 fallback row uses the document totals, with "-" in the item,
                        // CFOP, rate and ST columns.
                        string valorDoc = row.ContainsKey("VL_DOC") ? row["VL_DOC"] : "";
                        string basePai = row.ContainsKey("VL_BC_ICMS") ? row["VL_BC_ICMS"] : "";
                        string vIcmsPai = row.ContainsKey("VL_ICMS") ? row["VL_ICMS"] : "";

                        naoEscrituradas.Add(new object[]
                        {
                            "CT-e",
                            FormatarTexto(chave),
                            "SPED Sem XML Importado",
                            ParseData(emissao),
                            FormatarTexto(linkName),
                            tipOp,
                            ParseValor(valorDoc),
                            "-", "-", "-", "-",
                            ParseValor(basePai),
                            "-",
                            ParseValor(vIcmsPai),
                            "-"
                        });
                    }
                }
            }

            // Rows come out in loop order: NF-e from XML, CT-e from XML, C100 without XML, then
            // D100 without XML.
            return naoEscrituradas;
        }
    }
}
