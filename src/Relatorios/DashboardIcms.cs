using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ExcelDna.Integration;
using System.Text.Json;
using LorleNia.Utils;

namespace LorleNia.Relatorios {
    /// <summary>
    /// Holds no static fields. All aggregation state lives in locals of GerarDashboard, so each
    /// call starts from scratch and two calls never share totals.
    /// </summary>
    public static class DashboardIcms {
        /// <summary>
        /// Runs the whole pipeline. Exceptions thrown anywhere from the workbook read to the file
        /// write end in the outer catch. It returns early only when no workbook is active or the
        /// Reg_C100 tab is missing. Every other tab is optional and contributes nothing when
        /// absent.
        /// </summary>
        public static void GerarDashboard() {
            try {
                // The Excel application object is used through dynamic, so ActiveWorkbook and any
                // member used on it are resolved at run time. A missing member raises an exception
                // that the outer catch handles.
                var wb = ((dynamic)ExcelDnaUtil.Application).ActiveWorkbook;
                // No active workbook means there is nothing to read. The user gets a warning and
                // no file is written.
                if (wb == null) { MessageBox.Show("Nenhuma planilha aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                
                // Each tab arrives as a 2-D array. The loops below index it from 1, treat row 1 as
                // the header and start data at row 2. A null result is handled everywhere as a tab
                // that is not present.
                object[,] data0000 = ObterDadosAba(wb, "Reg_0000");
                object[,] data0150 = ObterDadosAba(wb, "Reg_0150");
                object[,] data0200 = ObterDadosAba(wb, "Reg_0200");
                object[,] dataC100 = ObterDadosAba(wb, "Reg_C100");
                object[,] dataC170 = ObterDadosAba(wb, "Reg_C170");
                object[,] dataC190 = ObterDadosAba(wb, "Reg_C190");
                object[,] dataE110 = ObterDadosAba(wb, "Reg_E110");

                // Keyed by the text in column 1 of each register row, which identifies the file,
                // with "Geral" used when that cell is empty. Each tab's loop creates the entry on
                // first sight of a key and adds to it. A key that appears only in, say, Reg_E110
                // still gets its own dashboard entry with zero sales and purchases.
                var masterData = new Dictionary<string, DashboardSpedData>();

                // Reg_C100 is the only mandatory tab. It drives the note count, the purchase and
                // sales totals and the note-to-operation map used by Reg_C170, so the dashboard is
                // abandoned without it.
                if (dataC100 == null) {
                    MessageBox.Show("Não encontrei a aba Reg_C100 para gerar o Dashboard.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                DateTime? globalIni = null, globalFin = null;

                // Header rows of each file. Columns 7 to 10 are read as start date, end date,
                // company name and CNPJ. When several rows share one file key, the last row's
                // values overwrite the earlier ones.
                if (data0000 != null) {
                    for(int row = 2; row <= data0000.GetLength(0); row++) {
                        // Every column read is guarded by a GetLength(1) check, so a narrower tab
                        // yields defaults instead of an index exception. A null cell becomes
                        // "Geral" for the key and an empty string for the other fields.
                        string spedActive = data0000.GetLength(1) >= 1 ? data0000[row, 1]?.ToString() ?? "Geral" : "Geral";
                        if(!masterData.ContainsKey(spedActive)) masterData[spedActive] = new DashboardSpedData();
                        
                        string dtIniRow = data0000.GetLength(1) >= 7 ? data0000[row, 7]?.ToString() ?? "" : "";
                        string dtFimRow = data0000.GetLength(1) >= 8 ? data0000[row, 8]?.ToString() ?? "" : "";
                        string empRow = data0000.GetLength(1) >= 9 ? data0000[row, 9]?.ToString() ?? "" : "";
                        string cnpjRow = data0000.GetLength(1) >= 10 ? data0000[row, 10]?.ToString() ?? "" : "";

                        if (string.IsNullOrWhiteSpace(cnpjRow) && data0000.GetLength(1) >= 9) {
                            cnpjRow = data0000[row, 9]?.ToString() ?? "";
                        }

                        // These four stored fields feed the selector label and the comparison
                        // slide's axis labels and table rows in the page. An empty CNPJ makes the
                        // selector fall back to the raw key.
                        masterData[spedActive].NomeEmpresa = empRow;
                        masterData[spedActive].Cnpj = FormatCNPJ(cnpjRow);
                        // FormatDate only reshapes values with exactly eight digits. Anything else
                        // is stored as the cell held it, so the displayed period keeps the
                        // spreadsheet's own format in that case.
                        masterData[spedActive].PeriodoInicial = FormatDate(dtIniRow);
                        masterData[spedActive].PeriodoFinal = FormatDate(dtFimRow);

                        // The digits are extracted again, separately from FormatDate, because the
                        // global range needs a real DateTime to compare. A value with any other
                        // digit count is left out of the range without raising an error.
                        string dtIniDigits = new string(dtIniRow.Where(char.IsDigit).ToArray());
                        string dtFimDigits = new string(dtFimRow.Where(char.IsDigit).ToArray());

                        // Exactly eight digits are parsed as ddMMyyyy. An impossible day or month
                        // fails TryParseExact and the row is skipped for the range. Keeping the
                        // minimum start here and the maximum end below makes the consolidated
                        // period span every file, even when files cover non-adjacent months.
                        if (dtIniDigits.Length == 8 && DateTime.TryParseExact(dtIniDigits, "ddMMyyyy", null, DateTimeStyles.None, out DateTime dIni)) {
                            if (!globalIni.HasValue || dIni < globalIni.Value) globalIni = dIni;
                        }
                        if (dtFimDigits.Length == 8 && DateTime.TryParseExact(dtFimDigits, "ddMMyyyy", null, DateTimeStyles.None, out DateTime dFin)) {
                            if (!globalFin.HasValue || dFin > globalFin.Value) globalFin = dFin;
                        }
                    }
                }

                // Participant lookups keyed by file key + "_" + participant code, so the same code
                // in two files can map to different names and states. A later row with the same
                // composite key overwrites the earlier one.
                var spedEmpDict = new Dictionary<string, string>();
                var spedUfDict = new Dictionary<string, string>();

                if(data0150 != null) {
                    for(int row = 2; row <= data0150.GetLength(0); row++) {
                        string sAct = data0150.GetLength(1) >= 1 ? data0150[row, 1]?.ToString() ?? "Geral" : "Geral";
                        string codPart = data0150.GetLength(1) >= 5 ? data0150[row, 5]?.ToString() ?? "" : "";
                        string nomePart = data0150.GetLength(1) >= 6 ? data0150[row, 6]?.ToString() ?? "" : "";
                        // Column 11 is read as the municipality code. GetUfByIbge uses only its
                        // first two characters to derive the state abbreviation.
                        string ibgeRow = data0150.GetLength(1) >= 11 ? data0150[row, 11]?.ToString() ?? "" : "";
                        string ufRow = GetUfByIbge(ibgeRow);

                        // Rows without a participant code are skipped. Their key would be just the
                        // file key plus "_", and it could only match notes whose participant cell
                        // is empty.
                        if (!string.IsNullOrEmpty(codPart)) {
                            spedEmpDict[sAct + "_" + codPart] = nomePart;
                            spedUfDict[sAct + "_" + codPart] = ufRow;
                        }
                    }
                }

                // Product descriptions from Reg_0200, keyed the same way (file key + "_" + item
                // code). They are used only to label the purchases-by-product ranking built from
                // Reg_C170.
                var spedProdDict = new Dictionary<string, string>();
                 if(data0200 != null) {
                    for(int row = 2; row <= data0200.GetLength(0); row++) {
                        string sAct = data0200.GetLength(1) >= 1 ? data0200[row, 1]?.ToString() ?? "Geral" : "Geral";
                        string code = data0200.GetLength(1) >= 5 ? data0200[row, 5]?.ToString() ?? "" : "";
                        string desc = data0200.GetLength(1) >= 6 ? data0200[row, 6]?.ToString() ?? "" : "";
                        if (!string.IsNullOrEmpty(code)) {
                            spedProdDict[sAct + "_" + code] = desc;
                        }
                    }
                }

                // Maps file key + "_" + note key to the C100 operation indicator. The Reg_C170
                // loop reads it to decide whether an item belongs to a purchase, so this loop must
                // run before that one. A later C100 row with the same composite key replaces the
                // indicator.
                var c100Ind = new Dictionary<string, string>();
                for(int row = 2; row <= dataC100.GetLength(0); row++) {
                    string sAct = dataC100.GetLength(1) >= 1 ? dataC100[row, 1]?.ToString() ?? "Geral" : "Geral";
                    if(!masterData.ContainsKey(sAct)) masterData[sAct] = new DashboardSpedData();
                    
                    // Every C100 row counts as one note, whatever its operation indicator. The
                    // note total can therefore include rows that add nothing to purchases or
                    // sales.
                    masterData[sAct].VolumeNotas++;

                    // Column 2 holds the note key that Reg_C170 rows match through their own
                    // column 3. Column 5 is the operation indicator and column 7 the participant
                    // code.
                    string chave = dataC100[row, 2]?.ToString() ?? "";
                    string indOper = dataC100.GetLength(1) >= 5 ? dataC100[row, 5]?.ToString() ?? "" : "";
                    string partCod = dataC100.GetLength(1) >= 7 ? dataC100[row, 7]?.ToString() ?? "" : "";
                    // Column 15 is the note value, and ParseDouble turns its text into the amount
                    // added below. A tab narrower than 15 columns passes "0".
                    double v = ParseDouble(dataC100.GetLength(1) >= 15 ? dataC100[row, 15]?.ToString() : "0");

                    // Recorded for every note, including indicators other than 0 and 1. Items of
                    // such notes then carry that indicator and are ignored by the product ranking.
                    c100Ind[sAct + "_" + chave] = indOper;
                    string kEmp = sAct + "_" + partCod;
                    // The partner label falls back from the Reg_0150 name to the raw participant
                    // code, and to "NÃO IDENTIFICADO" when the result is empty. For example, code
                    // P01 missing from Reg_0150 is shown as P01. Totals are grouped by this label,
                    // so two codes sharing one name add into a single bar.
                    string parNome = spedEmpDict.ContainsKey(kEmp) ? spedEmpDict[kEmp] : partCod;
                    if(string.IsNullOrEmpty(parNome)) parNome = "NÃO IDENTIFICADO";

                    // The state falls back to "NI" both when the participant is unknown and when
                    // GetUfByIbge already returned "NI". All notes whose state cannot be derived
                    // collect in one NI bucket.
                    string ufPart = spedUfDict.ContainsKey(kEmp) ? spedUfDict[kEmp] : "";
                    if(string.IsNullOrEmpty(ufPart)) ufPart = "NI";

                    // Indicator "0" is treated as a purchase and "1" as a sale. Any other value,
                    // including an empty cell, adds to neither total, although the note was
                    // already counted above.
                    if(indOper == "0") {
                        masterData[sAct].ComprasTotal += v;
                        // Get-or-create, then add: the first sight of a partner seeds 0 so the +=
                        // that follows does not throw on a missing key. The same pattern repeats
                        // for every per-category dictionary in this method.
                        if(!masterData[sAct].ComprasPorFornecedor.ContainsKey(parNome)) masterData[sAct].ComprasPorFornecedor[parNome] = 0;
                        masterData[sAct].ComprasPorFornecedor[parNome] += v;

                        // The state ranking receives the same note value, so a purchase counts
                        // once under its supplier and once under that supplier's state.
                        if(!masterData[sAct].ComprasPorUf.ContainsKey(ufPart)) masterData[sAct].ComprasPorUf[ufPart] = 0;
                        masterData[sAct].ComprasPorUf[ufPart] += v;
                    } else if(indOper == "1") {
                        // Sales mirror the purchase branch. The value goes to the revenue total,
                        // the client ranking and the client's state ranking.
                        masterData[sAct].FaturamentoTotal += v;
                        if(!masterData[sAct].VendasPorCliente.ContainsKey(parNome)) masterData[sAct].VendasPorCliente[parNome] = 0;
                        masterData[sAct].VendasPorCliente[parNome] += v;

                        if(!masterData[sAct].VendasPorUf.ContainsKey(ufPart)) masterData[sAct].VendasPorUf[ufPart] = 0;
                        masterData[sAct].VendasPorUf[ufPart] += v;
                    }
                }

                // Item lines feed only the purchases-by-product ranking. An item inherits its
                // operation from its parent note through c100Ind, so an item whose note key has no
                // matching C100 row gets the indicator "" and is ignored.
                if(dataC170 != null) {
                    for(int row = 2; row <= dataC170.GetLength(0); row++) {
                        string sAct = dataC170.GetLength(1) >= 1 ? dataC170[row, 1]?.ToString() ?? "Geral" : "Geral";
                        if(!masterData.ContainsKey(sAct)) masterData[sAct] = new DashboardSpedData();

                        // Column 3 is read as the parent note key, column 6 as the item code and
                        // column 10 as the item value.
                        string chave = dataC170[row, 3]?.ToString() ?? "";
                        string codItem = dataC170.GetLength(1) >= 7 ? dataC170[row, 6]?.ToString() ?? "" : "";
                        double vi = ParseDouble(dataC170.GetLength(1) >= 11 ? dataC170[row, 10]?.ToString() : "0");

                        string kInd = sAct + "_" + chave;
                        string indOp = c100Ind.ContainsKey(kInd) ? c100Ind[kInd] : "";
                        string prodCode = sAct + "_" + codItem;
                        // The item label comes from Reg_0200 when found, otherwise the raw item
                        // code, otherwise "NÃO IDENTIFICADO". As with partners, items are grouped
                        // by label, so different codes with the same description are summed
                        // together.
                        string nomeProd = spedProdDict.ContainsKey(prodCode) ? spedProdDict[prodCode] : codItem;
                        if(string.IsNullOrEmpty(nomeProd)) nomeProd = "NÃO IDENTIFICADO";

                        if(indOp == "0") {
                            // Only items of purchase notes (indicator "0") are ranked. Sales items
                            // are read but not aggregated anywhere.
                            if(!masterData[sAct].ComprasPorProduto.ContainsKey(nomeProd)) masterData[sAct].ComprasPorProduto[nomeProd] = 0;
                            masterData[sAct].ComprasPorProduto[nomeProd] += vi;
                        }
                    }
                }

                // Reg_C190 summary lines add their operation value (column 8) to the CST ranking
                // (column 5) and to one of the two CFOP rankings (column 6). The same amount
                // therefore appears once in each of the two views.
                if(dataC190 != null) {
                    for(int row = 2; row <= dataC190.GetLength(0); row++) {
                        string sAct = dataC190.GetLength(1) >= 1 ? dataC190[row, 1]?.ToString() ?? "Geral" : "Geral";
                        if(!masterData.ContainsKey(sAct)) masterData[sAct] = new DashboardSpedData();
                        
                        string cst = dataC190.GetLength(1) >= 5 ? dataC190[row, 5]?.ToString() ?? "" : "";
                        string cfop = dataC190.GetLength(1) >= 6 ? dataC190[row, 6]?.ToString() ?? "" : "";
                        double vOp = ParseDouble(dataC190.GetLength(1) >= 8 ? dataC190[row, 8]?.ToString() : "0");

                        // A blank CST or CFOP cell is skipped for that ranking only. The row can
                        // still count toward the other ranking.
                        if(!string.IsNullOrEmpty(cst)) {
                            if(!masterData[sAct].OperacoesCst.ContainsKey(cst)) masterData[sAct].OperacoesCst[cst] = 0;
                            masterData[sAct].OperacoesCst[cst] += vOp;
                        }
                        if(!string.IsNullOrEmpty(cfop)) {
                            // A CFOP starting with 5, 6 or 7 is counted as outbound. Every other
                            // value, including codes starting with 1, 2 or 3 and any text that is
                            // not a code, goes to the inbound ranking. For example, 5102 is
                            // outbound and 1102 is inbound.
                            bool isSaida = cfop.StartsWith("5") || cfop.StartsWith("6") || cfop.StartsWith("7");
                            if(isSaida) {
                                if(!masterData[sAct].OperacoesCfopSaida.ContainsKey(cfop)) masterData[sAct].OperacoesCfopSaida[cfop] = 0;
                                masterData[sAct].OperacoesCfopSaida[cfop] += vOp;
                            } else {
                                if(!masterData[sAct].OperacoesCfopEntrada.ContainsKey(cfop)) masterData[sAct].OperacoesCfopEntrada[cfop] = 0;
                                masterData[sAct].OperacoesCfopEntrada[cfop] += vOp;
                            }
                        }
                    }
                }

                // Reg_E110 carries each file's tax assessment. Its two amount columns are located
                // by header text first, so the tab still works when its column order differs from
                // the default positions.
                if(dataE110 != null) {
                    int colIcmsRecolher = -1;
                    int colSaldoCredor = -1;

                    for(int c = 1; c <= dataE110.GetLength(1); c++) {
                        // Headers are compared after ToUpperInvariant and Trim, so case and
                        // surrounding spaces do not matter. When several headers match, the last
                        // one scanned wins, because c keeps overwriting the index. The else-if
                        // means a header matching both patterns counts only as the amount to pay.
                        string head = dataE110[1, c]?.ToString()?.ToUpperInvariant()?.Trim() ?? "";
                        if(head.Contains("ICMS_RECOLHER") || head == "VL_ICMS_RECOLHER") { colIcmsRecolher = c; }
                        else if(head.Contains("SLD_CREDOR_TRA") || head.Contains("CREDOR_TRANSPORTAR") || head == "VL_SLD_CREDOR_TRA") { colSaldoCredor = c; }
                    }

                    // Fallback positions apply only when no header matched: column 16 for the
                    // amount to pay and column 17 for the credit balance, and only if the tab is
                    // that wide. Otherwise the index stays -1 and the reads below yield 0.
                    if(colIcmsRecolher == -1 && dataE110.GetLength(1) >= 16) colIcmsRecolher = 16;
                    if(colSaldoCredor == -1 && dataE110.GetLength(1) >= 17) colSaldoCredor = 17;

                    // Amounts from every E110 row of a key are summed, so a key with several
                    // assessment rows gets their combined total.
                    for(int row = 2; row <= dataE110.GetLength(0); row++) {
                        string sAct = dataE110.GetLength(1) >= 1 ? dataE110[row, 1]?.ToString() ?? "Geral" : "Geral";
                        if(!masterData.ContainsKey(sAct)) masterData[sAct] = new DashboardSpedData();

                        // The range check keeps an index of -1 or one past the last column from
                        // being read. Such rows contribute 0.0 to both amounts.
                        double icmsR = (colIcmsRecolher > 0 && colIcmsRecolher <= dataE110.GetLength(1)) ? ParseDouble(dataE110[row, colIcmsRecolher]?.ToString()) : 0.0;
                        double saldoC = (colSaldoCredor > 0 && colSaldoCredor <= dataE110.GetLength(1)) ? ParseDouble(dataE110[row, colSaldoCredor]?.ToString()) : 0.0;
                        
                        masterData[sAct].ImpostoARecolher += icmsR;
                        masterData[sAct].SaldoCredor += saldoC;
                        // The net result per row counts a positive amount to pay as positive, else
                        // a positive credit balance as negative, else 0. For example, icmsR 1500
                        // with saldoC 0 adds 1500, icmsR 0 with saldoC 800 adds -800, and icmsR
                        // 1500 with saldoC 800 adds 1500. The page's comparison chart plots this
                        // figure.
                        masterData[sAct].SaldoLiquido += (icmsR > 0 ? icmsR : (saldoC > 0 ? -saldoC : 0.0));
                    }
                }

                var dadosFinais = new Dictionary<string, DashboardSpedData>(masterData);
                if(masterData.Count > 1) {
                    var todos = new DashboardSpedData();
                    // Name and CNPJ come from the first entry that has them, so the consolidated
                    // view shows one file's identity. "Consolidado Geral" is used only when no
                    // entry has a name.
                    todos.NomeEmpresa = masterData.Values.FirstOrDefault(x => !string.IsNullOrEmpty(x.NomeEmpresa))?.NomeEmpresa ?? "Consolidado Geral";
                    todos.Cnpj = masterData.Values.FirstOrDefault(x => !string.IsNullOrEmpty(x.Cnpj))?.Cnpj ?? "";
                    // The period uses the global minimum and maximum parsed from Reg_0000. If no
                    // date parsed, it falls back to the first entry's start and the last entry's
                    // end as stored text, in dictionary enumeration order.
                    todos.PeriodoInicial = globalIni.HasValue ? globalIni.Value.ToString("dd/MM/yyyy") : masterData.Values.FirstOrDefault()?.PeriodoInicial ?? "";
                    todos.PeriodoFinal = globalFin.HasValue ? globalFin.Value.ToString("dd/MM/yyyy") : masterData.Values.LastOrDefault()?.PeriodoFinal ?? "";

                    // Scalar totals are summed and each category dictionary is merged key by key.
                    // A partner, CFOP or state that appears in several files gets one combined
                    // value before the top-N cut below.
                    foreach(var item in masterData.Values) {
                        todos.FaturamentoTotal += item.FaturamentoTotal;
                        todos.ComprasTotal += item.ComprasTotal;
                        todos.ImpostoARecolher += item.ImpostoARecolher;
                        todos.SaldoCredor += item.SaldoCredor;
                        todos.SaldoLiquido += item.SaldoLiquido;
                        todos.VolumeNotas += item.VolumeNotas;
                        MergeDict(todos.ComprasPorFornecedor, item.ComprasPorFornecedor);
                        MergeDict(todos.VendasPorCliente, item.VendasPorCliente);
                        MergeDict(todos.ComprasPorProduto, item.ComprasPorProduto);
                        MergeDict(todos.OperacoesCst, item.OperacoesCst);
                        MergeDict(todos.OperacoesCfopSaida, item.OperacoesCfopSaida);
                        MergeDict(todos.OperacoesCfopEntrada, item.OperacoesCfopEntrada);
                        MergeDict(todos.VendasPorUf, item.VendasPorUf);
                        MergeDict(todos.ComprasPorUf, item.ComprasPorUf);
                    }
                    dadosFinais["TODOS"] = todos;
                }

                // Per-key payload objects for the browser, typed dynamic so anonymous objects can
                // be stored. JsonSerializer writes their property names exactly as declared, and
                // those are the names the embedded script reads (data.faturamento, data.clientesTr
                // and so on). Renaming a property here requires the same change in the script.
                var dataByFile = new Dictionary<string, dynamic>();

                foreach(var kvp in dadosFinais) {
                    var sAct = kvp.Value;
                    // Each ranking is sorted by value, highest first, then cut: ten entries for
                    // clients, suppliers and products, five for CST, CFOP and states. These counts
                    // match the Top 10 and Top 5 titles in the HTML. Entries past the cut are
                    // dropped, not grouped into an extra bar.
                    var clientesTop = sAct.VendasPorCliente.OrderByDescending(x => x.Value).Take(10).ToList();
                    var fornecedoresTop = sAct.ComprasPorFornecedor.OrderByDescending(x => x.Value).Take(10).ToList();
                    var prodEntTop = sAct.ComprasPorProduto.OrderByDescending(x => x.Value).Take(10).ToList();
                    var cstTop = sAct.OperacoesCst.OrderByDescending(x => x.Value).Take(5).ToList();
                    var cfopSaidaTop = sAct.OperacoesCfopSaida.OrderByDescending(x => x.Value).Take(5).ToList();
                    var cfopEntradaTop = sAct.OperacoesCfopEntrada.OrderByDescending(x => x.Value).Take(5).ToList();
                    var ufSaidaTop = sAct.VendasPorUf.OrderByDescending(x => x.Value).Take(5).ToList();
                    var ufEntradaTop = sAct.ComprasPorUf.OrderByDescending(x => x.Value).Take(5).ToList();

                    // Each ranking is sent three ways: labels and values as lists for Chart.js,
                    // plus a prebuilt string of table rows. Amounts are formatted as pt-BR
                    // currency (C2) in C#, while the fields ending in Num keep the raw doubles
                    // that the script compares and plots. Row keys are HTML-encoded because the
                    // script inserts these strings with innerHTML.
                    dataByFile[kvp.Key] = new {
                        nome = sAct.NomeEmpresa,
                        cnpj = sAct.Cnpj,
                        periodoIni = sAct.PeriodoInicial,
                        periodoFin = sAct.PeriodoFinal,
                        impostoRecolherNum = sAct.ImpostoARecolher,
                        icmsRecolherNum = sAct.ImpostoARecolher,
                        saldoCredorNum = sAct.SaldoCredor,
                        saldoLiquidoNum = sAct.SaldoLiquido,
                        faturamentoNum = sAct.FaturamentoTotal,
                        comprasNum = sAct.ComprasTotal,
                        impostoRecolher = sAct.ImpostoARecolher.ToString("C2", new CultureInfo("pt-BR")),
                        icmsRecolher = sAct.ImpostoARecolher.ToString("C2", new CultureInfo("pt-BR")),
                        saldoCredor = sAct.SaldoCredor.ToString("C2", new CultureInfo("pt-BR")),
                        saldoLiquido = sAct.SaldoLiquido.ToString("C2", new CultureInfo("pt-BR")),
                        faturamento = sAct.FaturamentoTotal.ToString("C2", new CultureInfo("pt-BR")),
                        compras = sAct.ComprasTotal.ToString("C2", new CultureInfo("pt-BR")),
                        notas = sAct.VolumeNotas.ToString("N0", new CultureInfo("pt-BR")),
                        
                        clientesLabels = clientesTop.Select(x => x.Key).ToList(), clientesData = clientesTop.Select(x => x.Value).ToList(), clientesTr = string.Join("", clientesTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        fornecedoresLabels = fornecedoresTop.Select(x => x.Key).ToList(), fornecedoresData = fornecedoresTop.Select(x => x.Value).ToList(), fornecedoresTr = string.Join("", fornecedoresTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        produtosEntradaLabels = prodEntTop.Select(x => x.Key).ToList(), produtosEntradaData = prodEntTop.Select(x => x.Value).ToList(), produtosEntradaTr = string.Join("", prodEntTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        cstLabels = cstTop.Select(x => x.Key).ToList(), cstData = cstTop.Select(x => x.Value).ToList(), cstTr = string.Join("", cstTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        cfopSaidaLabels = cfopSaidaTop.Select(x => x.Key).ToList(), cfopSaidaData = cfopSaidaTop.Select(x => x.Value).ToList(), cfopSaidaTr = string.Join("", cfopSaidaTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        cfopEntradaLabels = cfopEntradaTop.Select(x => x.Key).ToList(), cfopEntradaData = cfopEntradaTop.Select(x => x.Value).ToList(), cfopEntradaTr = string.Join("", cfopEntradaTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        ufSaidaLabels = ufSaidaTop.Select(x => x.Key).ToList(), ufSaidaData = ufSaidaTop.Select(x => x.Value).ToList(), ufSaidaTr = string.Join("", ufSaidaTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>")),
                        ufEntradaLabels = ufEntradaTop.Select(x => x.Key).ToList(), ufEntradaData = ufEntradaTop.Select(x => x.Value).ToList(), ufEntradaTr = string.Join("", ufEntradaTop.Select(x => $"<tr><td>{WebUtility.HtmlEncode(x.Key)}</td><td>{x.Value.ToString("C2", new CultureInfo("pt-BR"))}</td></tr>"))
                    };
                }

                string jsonPayload = JsonSerializer.Serialize(dataByFile);
                var speds = masterData.Keys.ToList();
                if(masterData.Count > 1) speds.Insert(0, "TODOS");
                string spedsJson = JsonSerializer.Serialize(speds);

                // Interpolated verbatim string: only {jsonPayload} and {spedsJson} are
                // substitutions. Every brace in the CSS and JavaScript is therefore doubled, and
                // every double quote is written twice. For example, escapeHtml's /""/g reaches the
                // browser as a regex matching a single double quote. An undoubled brace added here
                // becomes a C# interpolation hole. The page loads Chart.js and fonts from public
                // CDNs, so the charts need that script to load. Its tax card shows the amount to
                // pay when positive, else the credit balance, else R$ 0,00.
                string html = $@"<!DOCTYPE html>
<html lang='pt-BR'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>LorleNia - Dashboard SPED Fiscal</title>
    <script src='https://cdn.jsdelivr.net/npm/chart.js'></script>
    <link href='https://fonts.googleapis.com/css2?family=Segoe+UI:wght@300;400;500;600;700;800&family=Inter:wght@400;500;600;700;800&display=swap' rel='stylesheet'>
    <style>
        :root {{
            --bg-color: #071915;
            --card-bg: #0B251F;
            --card-elevated: #11382F;
            --text-main: #F8FAFC;
            --text-muted: #94A3B8;
            --accent: #00E599;
            --accent-glow: rgba(0, 229, 153, 0.35);
            --mint-soft: #E6FBF3;
            --border-color: #16463A;
            --border-hover: rgba(0, 229, 153, 0.45);
            --shadow: 0 14px 28px -4px rgba(0, 0, 0, 0.55), 0 6px 12px -2px rgba(0, 0, 0, 0.35);
        }}
        * {{ box-sizing: border-box; margin: 0; padding: 0; font-family: 'Segoe UI', 'Inter', -apple-system, sans-serif; }}
        body {{ background-color: var(--bg-color); color: var(--text-main); min-height: 100vh; overflow-x: hidden; }}
        
        .slide {{ display: none; min-height: 100vh; flex-direction: column; padding: 3rem 2.5rem; }}
        .slide.active {{ display: flex; animation: fadeIn 0.4s ease-in-out; }}
        
        @keyframes fadeIn {{ from {{ opacity: 0; transform: translateY(10px); }} to {{ opacity: 1; transform: translateY(0); }} }}
        @keyframes slideUpFade {{ to {{ opacity: 1; transform: translateY(0); }} }}
        
        .slide.active .card-main, .slide.active .chart-card, .slide.active .table-card {{
            animation: slideUpFade 0.6s ease-out forwards;
            opacity: 0;
            transform: translateY(20px);
        }}
        
        #progress-container {{ position: fixed; top: 0; left: 0; width: 100%; height: 4px; background: rgba(11,37,31,0.9); z-index: 50; }}
        #progress-bar {{ height: 100%; background: linear-gradient(90deg, #00E599, #10B981); box-shadow: 0 0 10px #00E599; transition: width 0.3s ease; }}
        
        #controles {{ position: fixed; bottom: 1.5rem; right: 2rem; z-index: 50; display: flex; gap: 0.75rem; align-items: center; }}
        .btn-nav {{ background: #00E599; color: #0B251F; font-weight: 700; padding: 0.65rem 1.4rem; border-radius: 10px; cursor: pointer; border: none; font-size: 0.95rem; transition: all 0.2s ease; box-shadow: 0 4px 14px rgba(0, 229, 153, 0.35); }}
        .btn-nav:hover {{ background: #00ffaa; transform: translateY(-2px); box-shadow: 0 6px 20px rgba(0, 229, 153, 0.5); }}
        .btn-nav:active {{ transform: translateY(0); }}
        .contador {{ background: #0B251F; color: #F8FAFC; padding: 0.65rem 1.1rem; border-radius: 10px; font-weight: 700; border: 1px solid var(--border-color); box-shadow: var(--shadow); font-size: 0.9rem; }}
        
        .header {{ text-align: center; margin-bottom: 2.5rem; position: relative; }}
        .brand-badge {{ display: inline-flex; align-items: center; gap: 0.5rem; background: rgba(0, 229, 153, 0.12); color: #00E599; border: 1px solid rgba(0, 229, 153, 0.35); padding: 0.35rem 1.1rem; border-radius: 9999px; font-size: 0.8rem; font-weight: 700; letter-spacing: 0.12em; text-transform: uppercase; margin-bottom: 0.8rem; }}
        .header h1 {{ font-size: 2.6rem; font-weight: 800; background: linear-gradient(135deg, #00E599 0%, #E6FBF3 60%, #FFFFFF 100%); -webkit-background-clip: text; -webkit-text-fill-color: transparent; letter-spacing: -0.02em; }}
        .header p {{ color: var(--text-muted); margin-top: 0.4rem; font-size: 1.1rem; font-weight: 300; margin-bottom: 1.5rem; }}
        
        .selector-container {{ display: flex; justify-content: center; align-items: center; gap: 1rem; margin-top: 1.5rem; }}
        .selector-container select {{ padding: 0.85rem 1.6rem; font-size: 1.05rem; border-radius: 12px; background: #0B251F; color: var(--text-main); border: 1px solid var(--border-color); outline: none; cursor: pointer; transition: all 0.3s ease; min-width: 440px; box-shadow: var(--shadow); font-weight: 600; }}
        .selector-container select:hover, .selector-container select:focus {{ border-color: var(--accent); box-shadow: 0 0 15px var(--accent-glow); }}
        .selector-container select option {{ background: #0B251F; color: var(--text-main); font-size: 1rem; padding: 0.5rem; }}

        .summary-container {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(260px, 1fr)); gap: 1.5rem; width: 100%; max-width: 100%; margin: 0 auto; flex-grow: 1; align-content: center; }}
        .card-main {{ background: linear-gradient(145deg, #0B251F, #081E19); border-radius: 20px; padding: 2.2rem 1.6rem; box-shadow: var(--shadow); text-align: center; border: 1px solid var(--border-color); position: relative; overflow: hidden; display: flex; flex-direction: column; justify-content: center; transition: all 0.3s ease; }}
        .card-main:hover {{ transform: translateY(-4px); border-color: var(--border-hover); }}
        .card-main:nth-child(1) {{ animation-delay: 0.1s; }}
        .card-main:nth-child(2) {{ animation-delay: 0.2s; }}
        .card-main:nth-child(3) {{ animation-delay: 0.3s; }}
        .card-main:nth-child(4) {{ animation-delay: 0.4s; }}
        .card-main::before {{ content: ''; position: absolute; top: 0; left: 0; width: 100%; height: 3px; background: transparent; transition: background 0.3s; }}
        .card-main.card-saidas::before {{ background: linear-gradient(90deg, #38BDF8, #0EA5E9); }}
        .card-main.card-entradas::before {{ background: linear-gradient(90deg, #10B981, #059669); }}
        .card-main.card-imposto::before {{ background: linear-gradient(90deg, #00E599, #059669); }}
        .card-main.card-notas::before {{ background: linear-gradient(90deg, #06B6D4, #0891B2); }}
        .card-main.highlight {{ background: linear-gradient(145deg, #0E332B, #071C17); border-color: rgba(0, 229, 153, 0.45); }}
        .card-main h3 {{ font-size: 0.85rem; color: var(--text-muted); font-weight: 600; text-transform: uppercase; letter-spacing: 0.08em; margin-bottom: 0.75rem; }}
        .card-main .value {{ font-size: 2.3rem; font-weight: 800; color: #F8FAFC; text-shadow: 0 2px 10px rgba(0,0,0,0.5); letter-spacing: -0.02em; }}
        .card-main .subvalue {{ font-size: 0.85rem; margin-top: 0.5rem; color: var(--text-muted); font-weight: 500; }}
        
        .charts-grid {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(400px, 1fr)); gap: 2rem; width: 100%; max-width: 100%; margin: 0 auto; }}
        .charts-grid-vertical {{ display: flex; flex-direction: column; gap: 2rem; width: 100%; max-width: 100%; margin: 0 auto; }}
        .canvas-wrapper-tall {{ position: relative; flex-grow: 1; width: 100%; height: 380px; margin-top: 1rem; }}
        .chart-card {{ background: #0B251F; border-radius: 20px; padding: 1.8rem; box-shadow: var(--shadow); border: 1px solid var(--border-color); display: flex; flex-direction: column; transition: transform 0.3s ease, box-shadow 0.3s ease, border-color 0.3s ease; }}
        .chart-card:nth-child(1) {{ animation-delay: 0.1s; }}
        .chart-card:nth-child(2) {{ animation-delay: 0.15s; }}
        .chart-card:nth-child(3) {{ animation-delay: 0.2s; }}
        .chart-card:nth-child(4) {{ animation-delay: 0.25s; }}
        .chart-card:nth-child(5) {{ animation-delay: 0.3s; }}
        .chart-card:nth-child(6) {{ animation-delay: 0.35s; }}
        .chart-card:nth-child(7) {{ animation-delay: 0.4s; }}
        .chart-card:nth-child(8) {{ animation-delay: 0.45s; }}
        .chart-card:hover {{ transform: translateY(-4px); box-shadow: 0 20px 25px -5px rgba(0, 0, 0, 0.6); border-color: var(--border-hover); }}
        .chart-card h2 {{ font-size: 1.2rem; color: var(--text-main); margin-bottom: 0.5rem; font-weight: 600; display: flex; align-items: center; gap: 0.6rem; }}
        .chart-card h2::before {{ content: ''; display: inline-block; width: 10px; height: 10px; border-radius: 50%; }}
        
        .cc-green h2::before {{ background-color: #00E599; box-shadow: 0 0 10px #00E599; }}
        .cc-emerald h2::before {{ background-color: #10B981; box-shadow: 0 0 10px #10B981; }}
        .cc-cyan h2::before {{ background-color: #06B6D4; box-shadow: 0 0 10px #06B6D4; }}
        .cc-mint h2::before {{ background-color: #34D399; box-shadow: 0 0 10px #34D399; }}
        .cc-blue h2::before {{ background-color: #38BDF8; box-shadow: 0 0 10px #38BDF8; }}
        .cc-teal h2::before {{ background-color: #14B8A6; box-shadow: 0 0 10px #14B8A6; }}
        .cc-amber h2::before {{ background-color: #F59E0B; box-shadow: 0 0 10px #F59E0B; }}
        .cc-sky h2::before {{ background-color: #0EA5E9; box-shadow: 0 0 10px #0EA5E9; }}
        
        .canvas-wrapper {{ position: relative; flex-grow: 1; width: 100%; height: 320px; margin-top: 1rem; }}
        
        .tables-grid {{ display: grid; grid-template-columns: repeat(auto-fit, minmax(400px, 1fr)); gap: 2rem; width: 100%; max-width: 100%; margin: 0 auto; }}
        .table-card {{ background: #0B251F; border-radius: 20px; padding: 1.8rem; box-shadow: var(--shadow); border: 1px solid var(--border-color); }}
        .table-card:nth-child(1) {{ animation-delay: 0.1s; }}
        .table-card:nth-child(2) {{ animation-delay: 0.15s; }}
        .table-card:nth-child(3) {{ animation-delay: 0.2s; }}
        .table-card:nth-child(4) {{ animation-delay: 0.25s; }}
        .table-card:nth-child(5) {{ animation-delay: 0.3s; }}
        .table-card:nth-child(6) {{ animation-delay: 0.35s; }}
        .table-card:nth-child(7) {{ animation-delay: 0.4s; }}
        .table-card:nth-child(8) {{ animation-delay: 0.45s; }}
        .table-card h2 {{ font-size: 1.2rem; color: var(--text-main); margin-bottom: 1.2rem; font-weight: 600; text-align: center; }}
        table {{ width: 100%; border-collapse: collapse; margin-top: 0.5rem; color: var(--text-main); }}
        th, td {{ padding: 11px 14px; text-align: left; border-bottom: 1px solid var(--border-color); font-size: 0.92rem; }}
        th {{ font-weight: 600; color: var(--text-muted); text-transform: uppercase; letter-spacing: 0.05em; font-size: 0.8rem; background: rgba(7, 25, 21, 0.4); }}
        tbody tr:hover {{ background-color: rgba(0, 229, 153, 0.04); }}
        td:last-child, th:last-child {{ text-align: right; color: #00E599; font-weight: 600; }}
        
        @media print {{
            .slide {{ display: flex !important; page-break-after: always; padding: 0; min-height: auto; }}
            #controles, #progress-container {{ display: none !important; }}
            body {{ -webkit-print-color-adjust: exact; background: #fff !important; color: #000 !important; }}
            .card-main, .chart-card, .table-card {{ page-break-inside: avoid; background: #fff !important; border: 1px solid #ccc !important; }}
        }}
    </style>
</head>
<body>
    <div id='progress-container'>
        <div id='progress-bar' style='width: 0%;'></div>
    </div>

    <div id='controles'>
        <span class='contador' id='contador'>1 / 4</span>
        <button class='btn-nav' onclick='mudarSlide(-1)'>← Anterior</button>
        <button class='btn-nav' onclick='mudarSlide(1)'>Próximo →</button>
    </div>

    <!-- SLIDE 1: RESUMO -->
    <div class='slide active'>
        <div class='header'>
            <div class='brand-badge'>LORLENIA</div>
            <h1>Dashboard Executivo Fiscal</h1>
            <p>Visão Estratégica & Apuração do SPED ICMS/IPI</p>
            <div class='selector-container'>
                <select id='spedSelector'></select>
            </div>
        </div>
        
        <div class='summary-container'>
            <div class='card-main card-saidas'>
                <h3>Total Saídas (Faturamento)</h3>
                <div class='value' id='faturamentoValue'>R$ 0,00</div>
                <div class='subvalue'>Operações Próprias e Transferências</div>
            </div>
            <div class='card-main card-entradas'>
                <h3>Total Entradas (Compras)</h3>
                <div class='value' id='comprasValue'>R$ 0,00</div>
                <div class='subvalue'>Insumos, Mercadorias e Ativos</div>
            </div>
            <div class='card-main highlight card-imposto' id='cardImpostoContainer'>
                <h3 id='impostoCardTitle'>ICMS a Recolher no Período</h3>
                <div class='value' id='impostoValue'>R$ 0,00</div>
                <div class='subvalue' id='impostoSubValue'>Valor Apurado no Registro E110</div>
            </div>
            <div class='card-main card-notas'>
                <h3>Volume de Documentos Fiscais</h3>
                <div class='value' id='notasValue'>0</div>
                <div class='subvalue' id='notasSubValue'>Total de Notas Escrituradas (C100)</div>
            </div>
        </div>
    </div>

    <!-- SLIDE 2: GRÁFICOS -->
    <div class='slide'>
        <h2 style='text-align: center; margin-bottom: 2rem; color: #f8fafc; font-size: 2rem;'>Análise Gráfica Detalhada</h2>
        <div class='charts-grid'>
            <div class='chart-card cc-green'>
                <h2>Top 10 Clientes (Saídas)</h2>
                <div class='canvas-wrapper'><canvas id='chartClientes'></canvas></div>
            </div>
            <div class='chart-card cc-emerald'>
                <h2>Top 10 Fornecedores (Entradas)</h2>
                <div class='canvas-wrapper'><canvas id='chartFornecedores'></canvas></div>
            </div>
            <div class='chart-card cc-cyan'>
                <h2>Top 5 CSTs (Operações)</h2>
                <div class='canvas-wrapper'><canvas id='chartCst'></canvas></div>
            </div>
            <div class='chart-card cc-mint'>
                <h2>Top 10 Produtos (Entradas)</h2>
                <div class='canvas-wrapper'><canvas id='chartProdutosEntrada'></canvas></div>
            </div>
            <div class='chart-card cc-blue'>
                <h2>Top 5 CFOPs (Saídas)</h2>
                <div class='canvas-wrapper'><canvas id='chartCfopSaida'></canvas></div>
            </div>
            <div class='chart-card cc-teal'>
                <h2>Top 5 CFOPs (Entradas)</h2>
                <div class='canvas-wrapper'><canvas id='chartCfopEntrada'></canvas></div>
            </div>
            <div class='chart-card cc-amber'>
                <h2>Top 5 Estados (Saídas)</h2>
                <div class='canvas-wrapper'><canvas id='chartUfSaida'></canvas></div>
            </div>
            <div class='chart-card cc-sky'>
                <h2>Top 5 Estados (Entradas)</h2>
                <div class='canvas-wrapper'><canvas id='chartUfEntrada'></canvas></div>
            </div>
        </div>
    </div>

    <!-- SLIDE 3: TABELAS -->
    <div class='slide'>
        <h2 style='text-align: center; margin-bottom: 2rem; color: #f8fafc; font-size: 2rem;'>Detalhamento em Tabelas Analíticas</h2>
        <div class='tables-grid'>
            <div class='table-card'>
                <h2>Top 10 Clientes (Saídas)</h2>
                <table>
                    <thead><tr><th>Cliente</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyClientes'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 10 Fornecedores (Entradas)</h2>
                <table>
                    <thead><tr><th>Fornecedor</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyFornecedores'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 5 CSTs (Operações)</h2>
                <table>
                    <thead><tr><th>CST</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyCst'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 10 Produtos (Entradas)</h2>
                <table>
                    <thead><tr><th>Produto</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyProdutosEntrada'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 5 CFOPs (Saídas)</h2>
                <table>
                    <thead><tr><th>CFOP</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyCfopSaida'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 5 CFOPs (Entradas)</h2>
                <table>
                    <thead><tr><th>CFOP</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyCfopEntrada'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 5 Estados (Saídas)</h2>
                <table>
                    <thead><tr><th>UF</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyUfSaida'></tbody>
                </table>
            </div>
            <div class='table-card'>
                <h2>Top 5 Estados (Entradas)</h2>
                <table>
                    <thead><tr><th>UF</th><th>Valor (R$)</th></tr></thead>
                    <tbody id='tbodyUfEntrada'></tbody>
                </table>
            </div>
        </div>
    </div>

    <!-- SLIDE 4: COMPARATIVO GERAL -->
    <div class='slide'>
        <h2 style='text-align: center; margin-bottom: 2rem; color: #f8fafc; font-size: 2rem;'>Comparativo Consolidado de Períodos</h2>
        <div class='charts-grid-vertical'>
            <div class='chart-card cc-emerald' style='grid-column: 1 / -1;'>
                <h2>Evolução das Entradas (Compras)</h2>
                <div class='canvas-wrapper-tall'><canvas id='chartComparativoEntradas'></canvas></div>
            </div>
            <div class='chart-card cc-green' style='grid-column: 1 / -1;'>
                <h2>Evolução das Saídas (Faturamento)</h2>
                <div class='canvas-wrapper-tall'><canvas id='chartComparativoSaidas'></canvas></div>
            </div>
            <div class='chart-card cc-blue' style='grid-column: 1 / -1;'>
                <h2>Evolução do ICMS: A Recolher vs. Saldo Credor</h2>
                <div class='canvas-wrapper-tall'><canvas id='chartComparativoIcms'></canvas></div>
            </div>
        </div>
        <div class='tables-grid' style='margin-top: 2rem;'>
            <div class='table-card' style='grid-column: 1 / -1;'>
                <h2>Resumo Consolidado</h2>
                <table>
                    <thead><tr><th>Arquivo/Período</th><th>Total Entradas (R$)</th><th>Total Saídas (R$)</th><th>Resultado da Apuração ICMS</th></tr></thead>
                    <tbody id='tbodyComparativo'></tbody>
                </table>
            </div>
        </div>
    </div>

    <script>
        const dashboardData = {jsonPayload};
        const arquivos = {spedsJson};
        
        let slideAtual = 0;
        const slides = document.querySelectorAll('.slide');
        const contador = document.getElementById('contador');
        const progressBar = document.getElementById('progress-bar');

        function atualizarSlide() {{
            slides.forEach((s, idx) => {{
                if (idx === slideAtual) {{
                    s.classList.add('active');
                    setTimeout(() => {{
                        s.querySelectorAll('canvas').forEach(canvas => {{
                            const chart = Chart.getChart(canvas);
                            if (chart) chart.resize();
                        }});
                    }}, 50);
                }} else {{
                    s.classList.remove('active');
                }}
            }});
            
            if (contador) contador.innerText = `${{slideAtual + 1}} / ${{slides.length}}`;
            if (progressBar) progressBar.style.width = ((slideAtual) / (slides.length - 1)) * 100 + '%';
        }}

        function mudarSlide(direcao) {{
            slideAtual += direcao;
            if (slideAtual < 0) slideAtual = 0;
            if (slideAtual >= slides.length) slideAtual = slides.length - 1;
            atualizarSlide();
        }}

        document.addEventListener('keydown', function(event) {{
            if (event.key === 'ArrowRight' || event.key === ' ') {{
                mudarSlide(1);
            }} else if (event.key === 'ArrowLeft') {{
                mudarSlide(-1);
            }}
        }});

        let chartClientesInst = null;
        let chartFornecedoresInst = null;
        let chartCstInst = null;
        let chartProdutosEntradaInst = null;
        let chartCfopSaidaInst = null;
        let chartCfopEntradaInst = null;
        let chartUfSaidaInst = null;
        let chartUfEntradaInst = null;
        let chartComparativoIcmsInst = null;
        let chartComparativoEntradasInst = null;
        let chartComparativoSaidasInst = null;

        Chart.defaults.color = '#94A3B8';
        Chart.defaults.font.family = 'Segoe UI, Inter, sans-serif';
        Chart.defaults.borderColor = '#16463A';
        
        const formatter = new Intl.NumberFormat('pt-BR', {{ style: 'currency', currency: 'BRL' }});
        
        function createGradient(ctx, colorStart, colorEnd) {{
            const gradient = ctx.createLinearGradient(0, 0, 400, 0);
            gradient.addColorStop(0, colorStart);
            gradient.addColorStop(1, colorEnd);
            return gradient;
        }}

        const createOptions = (isCurrency = true) => ({{
            indexAxis: 'y',
            responsive: true,
            maintainAspectRatio: false,
            plugins: {{
                legend: {{ display: false }},
                tooltip: {{
                    backgroundColor: 'rgba(7, 25, 21, 0.95)',
                    titleFont: {{ size: 13, family: 'Segoe UI', weight: '600' }},
                    bodyFont: {{ size: 14, family: 'Segoe UI', weight: '400' }},
                    padding: 12,
                    cornerRadius: 8,
                    borderColor: '#16463A',
                    borderWidth: 1,
                    displayColors: false,
                    callbacks: {{
                        label: function(context) {{
                            return isCurrency ? ' ' + formatter.format(context.raw) : ' ' + context.raw;
                        }}
                    }}
                }}
            }},
            scales: {{
                x: {{ 
                    beginAtZero: true, 
                    grid: {{ color: 'rgba(22, 70, 58, 0.45)', drawBorder: false, borderDash: [4, 4] }},
                    ticks: {{ 
                        font: {{ size: 11 }},
                        color: '#94A3B8',
                        callback: function(value) {{ 
                            if (!isCurrency) return value;
                            if (value >= 1000000) return 'R$ ' + (value/1000000).toFixed(1) + 'M';
                            if (value >= 1000) return 'R$ ' + (value/1000).toFixed(0) + 'k';
                            return 'R$ ' + value;
                        }} 
                    }} 
                }},
                y: {{
                    grid: {{ display: false }},
                    ticks: {{
                        font: {{ size: 11 }},
                        color: '#CBD5E1',
                        autoSkip: false,
                        callback: function(value) {{
                            let label = this.getLabelForValue(value);
                            return label.length > 20 ? label.substr(0, 20) + '...' : label;
                        }}
                    }}
                }}
            }},
            animation: {{ duration: 800, easing: 'easeOutQuart' }}
        }});

        function initDashboard() {{
            const select = document.getElementById('spedSelector');
            arquivos.forEach(arq => {{
                let opt = document.createElement('option');
                opt.value = arq;
                
                let label = arq;
                if (arq === 'TODOS') {{
                    const data = dashboardData['TODOS'];
                    let totalSpeds = arquivos.length - 1;
                    let perStr = (data && data.periodoIni && data.periodoFin) ? ' (' + data.periodoIni + ' a ' + data.periodoFin + ')' : '';
                    label = '🌟 TODOS OS ARQUIVOS (Consolidado Geral - ' + totalSpeds + ' SPEDs)' + perStr;
                }} else {{
                    const data = dashboardData[arq];
                    if (data && data.cnpj && data.nome) {{
                        label = data.cnpj + ' - ' + data.nome;
                        if (data.periodoIni) {{
                            label += ' | Período: ' + data.periodoIni + (data.periodoFin ? ' a ' + data.periodoFin : '');
                        }}
                    }}
                }}
                
                opt.textContent = label;
                select.appendChild(opt);
            }});

            select.addEventListener('change', (e) => loadData(e.target.value));

            if(arquivos.length > 0) loadData(arquivos[0]);
            atualizarSlide();
        }}

        function loadData(arquivo) {{
            const data = dashboardData[arquivo];
            if(!data) return;

            document.getElementById('faturamentoValue').innerText = data.faturamento;
            document.getElementById('comprasValue').innerText = data.compras;
            document.getElementById('notasValue').innerText = data.notas;

            const notasSub = document.getElementById('notasSubValue');
            if (notasSub) {{
                notasSub.innerText = (arquivo === 'TODOS') 
                    ? 'Total Consolidado em Todos os SPEDs' 
                    : 'Total de Notas Escrituradas (C100)';
            }}

            const impostoCardTitle = document.getElementById('impostoCardTitle');
            const impostoValElem = document.getElementById('impostoValue');
            const impostoSubValElem = document.getElementById('impostoSubValue');

            if (data.impostoRecolherNum > 0) {{
                if (impostoCardTitle) impostoCardTitle.innerText = 'ICMS a Recolher no Período';
                impostoValElem.innerText = data.impostoRecolher;
                impostoValElem.style.color = '#00E599';
                if (impostoSubValElem) {{
                    impostoSubValElem.innerText = data.saldoCredorNum > 0 
                        ? 'Saldo Credor Apurado: ' + data.saldoCredor 
                        : (arquivo === 'TODOS' ? 'Soma dos Débitos Apurados nos SPEDs' : 'Débito Apurado no Registro E110');
                }}
            }} else if (data.saldoCredorNum > 0) {{
                if (impostoCardTitle) impostoCardTitle.innerText = 'Saldo Credor de ICMS (a Transportar)';
                impostoValElem.innerText = data.saldoCredor;
                impostoValElem.style.color = '#38BDF8';
                if (impostoSubValElem) {{
                    impostoSubValElem.innerText = 'Sem imposto a recolher no período';
                }}
            }} else {{
                if (impostoCardTitle) impostoCardTitle.innerText = 'ICMS a Recolher no Período';
                impostoValElem.innerText = 'R$ 0,00';
                impostoValElem.style.color = '#F8FAFC';
                if (impostoSubValElem) impostoSubValElem.innerText = 'Apuração sem débitos ou créditos';
            }}

            document.getElementById('tbodyClientes').innerHTML = data.clientesTr;
            document.getElementById('tbodyFornecedores').innerHTML = data.fornecedoresTr;
            document.getElementById('tbodyCst').innerHTML = data.cstTr;
            document.getElementById('tbodyProdutosEntrada').innerHTML = data.produtosEntradaTr;
            document.getElementById('tbodyCfopSaida').innerHTML = data.cfopSaidaTr;
            document.getElementById('tbodyCfopEntrada').innerHTML = data.cfopEntradaTr;
            document.getElementById('tbodyUfSaida').innerHTML = data.ufSaidaTr;
            document.getElementById('tbodyUfEntrada').innerHTML = data.ufEntradaTr;

            updateChart('chartClientes', chartClientesInst, data.clientesLabels, data.clientesData, ['#00B377', '#00E599'], (inst) => chartClientesInst = inst);
            updateChart('chartFornecedores', chartFornecedoresInst, data.fornecedoresLabels, data.fornecedoresData, ['#059669', '#10B981'], (inst) => chartFornecedoresInst = inst);
            updateChart('chartCst', chartCstInst, data.cstLabels, data.cstData, ['#0891B2', '#06B6D4'], (inst) => chartCstInst = inst);
            updateChart('chartProdutosEntrada', chartProdutosEntradaInst, data.produtosEntradaLabels, data.produtosEntradaData, ['#047857', '#34D399'], (inst) => chartProdutosEntradaInst = inst);
            updateChart('chartCfopSaida', chartCfopSaidaInst, data.cfopSaidaLabels, data.cfopSaidaData, ['#0284C7', '#38BDF8'], (inst) => chartCfopSaidaInst = inst);
            updateChart('chartCfopEntrada', chartCfopEntradaInst, data.cfopEntradaLabels, data.cfopEntradaData, ['#0D9488', '#14B8A6'], (inst) => chartCfopEntradaInst = inst);
            updateChart('chartUfSaida', chartUfSaidaInst, data.ufSaidaLabels, data.ufSaidaData, ['#009E69', '#00E599'], (inst) => chartUfSaidaInst = inst);
            updateChart('chartUfEntrada', chartUfEntradaInst, data.ufEntradaLabels, data.ufEntradaData, ['#0F766E', '#2DD4BF'], (inst) => chartUfEntradaInst = inst);
        }}

        function updateChart(canvasId, chartInst, labels, dataArr, colors, setInst) {{
            const canvas = document.getElementById(canvasId);
            const ctx = canvas.getContext('2d');
            
            if(chartInst) chartInst.destroy();

            const newInst = new Chart(ctx, {{
                type: 'bar',
                data: {{
                    labels: labels,
                    datasets: [{{ 
                        data: dataArr, 
                        backgroundColor: createGradient(ctx, colors[0], colors[1]),
                        borderRadius: 6,
                        barPercentage: 0.7
                    }}]
                }},
                options: createOptions()
            }});
            
            setInst(newInst);
        }}

        function escapeHtml(s) {{
            return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;').replace(/'/g, '&#39;');
        }}

        function initComparativo() {{
            let labels = [];
            let icmsData = [];
            let fatData = [];
            let compData = [];
            let tbodyHtml = '';

            const arqsIndividuais = arquivos.filter(a => a !== 'TODOS');

            arqsIndividuais.forEach(arq => {{
                let d = dashboardData[arq];
                if (!d) return;
                let cnpjStr = d.cnpj || 'SPED ' + arq;
                let perStr = d.periodoIni ? (d.periodoFin ? d.periodoIni + ' a ' + d.periodoFin : d.periodoIni) : '';
                let label = [cnpjStr, perStr];
                labels.push(label);
                
                let strLabel = cnpjStr + (perStr ? ' - ' + perStr : '');
                
                icmsData.push(d.saldoLiquidoNum || 0);
                fatData.push(d.faturamentoNum || 0);
                compData.push(d.comprasNum || 0);

                let resultadoIcmsTexto = '';
                if (d.impostoRecolherNum > 0) {{
                    resultadoIcmsTexto = '<span style=""color:#00E599; font-weight:600;"">' + d.impostoRecolher + ' (A Recolher)</span>';
                }} else if (d.saldoCredorNum > 0) {{
                    resultadoIcmsTexto = '<span style=""color:#38BDF8; font-weight:600;"">' + d.saldoCredor + ' (Saldo Credor)</span>';
                }} else {{
                    resultadoIcmsTexto = '<span style=""color:#94A3B8;"">R$ 0,00</span>';
                }}

                tbodyHtml += '<tr><td>' + escapeHtml(strLabel) + '</td><td>' + formatter.format(d.comprasNum || 0) + '</td><td>' + formatter.format(d.faturamentoNum || 0) + '</td><td>' + resultadoIcmsTexto + '</td></tr>';
            }});

            if (dashboardData['TODOS'] && arqsIndividuais.length > 1) {{
                let tot = dashboardData['TODOS'];
                let totResTexto = '';
                if (tot.impostoRecolherNum > 0) {{
                    totResTexto = '<span style=""color:#00E599; font-weight:700;"">' + tot.impostoRecolher + ' (A Recolher)</span>';
                }} else if (tot.saldoCredorNum > 0) {{
                    totResTexto = '<span style=""color:#38BDF8; font-weight:700;"">' + tot.saldoCredor + ' (Saldo Credor)</span>';
                }} else {{
                    totResTexto = '<span>R$ 0,00</span>';
                }}
                tbodyHtml += '<tr style=""background: rgba(0, 229, 153, 0.08); font-weight: 700; border-top: 2px solid #00E599;""><td>TOTAL CONSOLIDADO (' + arqsIndividuais.length + ' SPEDs)</td><td>' + formatter.format(tot.comprasNum || 0) + '</td><td>' + formatter.format(tot.faturamentoNum || 0) + '</td><td>' + totResTexto + '</td></tr>';
            }}

            document.getElementById('tbodyComparativo').innerHTML = tbodyHtml;

            const baseOptions = Object.assign({{}}, createOptions(), {{ 
                indexAxis: 'x', 
                plugins: {{ legend: {{ display: false }} }},
                scales: {{ 
                    x: {{ grid: {{ display: false }}, ticks: {{ color: '#94A3B8', font: {{ size: 10 }} }} }},
                    y: {{ grid: {{ color: 'rgba(22, 70, 58, 0.45)', borderDash: [4, 4] }}, ticks: {{ color: '#CBD5E1' }} }}
                }}
            }});

            function createAreaGradient(ctx, colorBase) {{
                const gradient = ctx.createLinearGradient(0, 0, 0, 400);
                gradient.addColorStop(0, colorBase.replace('1)', '0.35)'));
                gradient.addColorStop(1, colorBase.replace('1)', '0.0)'));
                return gradient;
            }}

            // Chart Entradas (Emerald green area)
            const ctxEnt = document.getElementById('chartComparativoEntradas').getContext('2d');
            if(chartComparativoEntradasInst) chartComparativoEntradasInst.destroy();
            chartComparativoEntradasInst = new Chart(ctxEnt, {{
                type: 'line',
                data: {{
                    labels: labels,
                    datasets: [{{ 
                        label: 'Entradas', 
                        data: compData, 
                        borderColor: '#10B981', 
                        backgroundColor: createAreaGradient(ctxEnt, 'rgba(16, 185, 129, 1)'),
                        borderWidth: 3, 
                        tension: 0.35, 
                        pointBackgroundColor: '#10B981', 
                        pointRadius: 4, 
                        fill: true 
                    }}]
                }},
                options: baseOptions
            }});

            // Chart Saídas (Agile Green area)
            const ctxSai = document.getElementById('chartComparativoSaidas').getContext('2d');
            if(chartComparativoSaidasInst) chartComparativoSaidasInst.destroy();
            chartComparativoSaidasInst = new Chart(ctxSai, {{
                type: 'line',
                data: {{
                    labels: labels,
                    datasets: [{{ 
                        label: 'Saídas', 
                        data: fatData, 
                        borderColor: '#00E599', 
                        backgroundColor: createAreaGradient(ctxSai, 'rgba(0, 229, 153, 1)'),
                        borderWidth: 3, 
                        tension: 0.35, 
                        pointBackgroundColor: '#00E599', 
                        pointRadius: 4, 
                        fill: true 
                    }}]
                }},
                options: baseOptions
            }});

            // Chart ICMS (Sky Blue area)
            const ctxIcms = document.getElementById('chartComparativoIcms').getContext('2d');
            if(chartComparativoIcmsInst) chartComparativoIcmsInst.destroy();
            chartComparativoIcmsInst = new Chart(ctxIcms, {{
                type: 'line',
                data: {{
                    labels: labels,
                    datasets: [{{ 
                        label: 'Resultado ICMS', 
                        data: icmsData, 
                        borderColor: '#38BDF8', 
                        backgroundColor: createAreaGradient(ctxIcms, 'rgba(56, 189, 248, 1)'),
                        borderWidth: 3, 
                        tension: 0.35, 
                        pointBackgroundColor: '#38BDF8', 
                        pointRadius: 4, 
                        fill: true 
                    }}]
                }},
                options: baseOptions
            }});
        }}
        
        window.onload = function() {{ initDashboard(); initComparativo(); }};
    </script>
</body>
</html>";

                // Written to the user's temp folder, with the current time to the second in the
                // file name. UTF-8 matches the page's meta charset, so accented labels and the
                // currency symbol display as intended.
                string filePath = Path.Combine(Path.GetTempPath(), "Dashboard_LorleNia_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".html");
                File.WriteAllText(filePath, html, System.Text.Encoding.UTF8);
                
                // UseShellExecute hands the .html path to the operating system's default handler
                // for that file type. If the launch fails, the error is logged and the path is
                // shown, so the user can still open the file. This inner catch keeps a launch
                // failure from reaching the outer error message.
                try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
                catch (Exception exNav) {
                    Logger.LogError(exNav, "Dashboard ICMS gerado, mas o navegador não abriu.");
                    MessageBox.Show("Dashboard ICMS gerado em:\n" + filePath, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch(Exception ex) {
                // Catches anything from the workbook read through the file write. The exception is
                // logged and its message is shown to the user, and no dashboard is opened.
                Logger.LogError(ex, "Erro no Dashboard ICMS (13.4).");
                MessageBox.Show("Ocorreu um erro ao gerar o Dashboard ICMS: " + ex.Message, "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds each source value into the destination under the same key, inserting keys that are
        /// missing. For example, dest {SP: 100} merged with {SP: 50, RJ: 20} becomes {SP: 150, RJ:
        /// 20}. A null source is ignored, while the destination must already exist.
        /// </summary>
        private static void MergeDict(Dictionary<string, double> dest, Dictionary<string, double> src) {
            if (src == null) return;
            foreach (var kv in src) {
                if (dest.TryGetValue(kv.Key, out double val)) dest[kv.Key] = val + kv.Value;
                else dest[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Keeps only the digits, left-pads them to 14 with zeros and inserts the CNPJ punctuation.
        /// For example, the 13 digits 1122233344455 become 01.122.233/3444-55. Because padding
        /// never shortens, only input with more than 14 digits fails the length check and is
        /// returned unchanged. Blank input returns an empty string, and text with no digits becomes
        /// 00.000.000/0000-00.
        /// </summary>
        private static string FormatCNPJ(string cnpj) {
            if (string.IsNullOrWhiteSpace(cnpj)) return "";
            string digits = new string(cnpj.Where(char.IsDigit).ToArray());
            digits = digits.PadLeft(14, '0');
            if (digits.Length == 14) {
                return $"{digits.Substring(0, 2)}.{digits.Substring(2, 3)}.{digits.Substring(5, 3)}/{digits.Substring(8, 4)}-{digits.Substring(12, 2)}";
            }
            return cnpj;
        }

        /// <summary>
        /// Reformats exactly eight digits as dd/MM/yyyy without checking that they form a valid
        /// date. Compact ddMMyyyy text and text with separators such as dd-MM-yyyy both end up as
        /// dd/MM/yyyy. Any other digit count returns the original text, and blank input returns an
        /// empty string.
        /// </summary>
        private static string FormatDate(string dateStr) {
            if (string.IsNullOrWhiteSpace(dateStr)) return "";
            string digits = new string(dateStr.Where(char.IsDigit).ToArray());
            if (digits.Length == 8) {
                return $"{digits.Substring(0, 2)}/{digits.Substring(2, 2)}/{digits.Substring(4, 4)}";
            }
            return dateStr;
        }



        /// <summary>
        /// Derives the state abbreviation from the first two characters of an IBGE municipality
        /// code, which hold the state code. For example, a code starting with 35 gives SP and one
        /// starting with 33 gives RJ. Blank input, input shorter than two characters and unknown
        /// prefixes all return "NI", the same bucket used for unmatched partners.
        /// </summary>
        private static string GetUfByIbge(string codMun) {
            if (string.IsNullOrWhiteSpace(codMun) || codMun.Length < 2) return "NI";
            string uf = codMun.Substring(0, 2);
            return uf switch {
                "12" => "AC", "27" => "AL", "16" => "AP", "13" => "AM", "29" => "BA",
                "23" => "CE", "53" => "DF", "32" => "ES", "52" => "GO", "21" => "MA",
                "51" => "MT", "50" => "MS", "31" => "MG", "15" => "PA", "25" => "PB",
                "41" => "PR", "26" => "PE", "22" => "PI", "33" => "RJ", "24" => "RN",
                "43" => "RS", "11" => "RO", "14" => "RR", "42" => "SC", "35" => "SP",
                "28" => "SE", "17" => "TO", _ => "NI"
            };
        }


    }
}
