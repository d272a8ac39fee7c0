/*
 * Appends NF-e / NFC-e XML data to an Excel workbook that already holds SPED records in sheets
 * named Reg_XXXX, with ExecutarInjecaoXml driving every step. After the user picks options and a
 * folder, it reads the company id and a set of 14-digit numbers from Reg_0000, looks up parent ids
 * in the opening-record sheets, and scans every Reg_ sheet for existing keys and the highest
 * numeric ID_Registro. All XMLs are read once to collect cancelled access keys, then again to
 * build participant, unit, product, document and item rows in memory, each new row taking an id 10
 * above a running maximum. Only after every file is processed are the row lists written, creating
 * any missing sheet with a header row. The XElement helpers match elements by local name, so XML
 * namespaces do not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using LorleNia.FuncUteis;

namespace LorleNia.ImportadorXML
{
    /// <summary>
    /// Holds no state of its own: everything shared between steps, such as the key sets and the
    /// running maxId, is passed explicitly.
    /// </summary>
    internal static class InjetorXmlSped
    {
        /// <summary>
        /// Runs the whole import inside one try, so any unexpected error is logged and shown rather
        /// than propagating to Excel. It returns early, with a message where shown, when there is
        /// no workbook, no Reg_0000 sheet, no options, no folder or no XML file.
        /// </summary>
        public static void ExecutarInjecaoXml()
        {
            try
            {
                // Excel is driven through late-bound dynamic COM calls throughout.
                dynamic app = ExcelDnaUtil.Application;
                dynamic workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    MessageBox.Show("Nenhuma pasta de trabalho aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Reg_0000 is required because the company id and the numbers used to classify
                // notes come from it.
                dynamic sheet0000 = FindSheet(workbook, "Reg_0000");
                if (sheet0000 == null)
                {
                    MessageBox.Show("A aba 'Reg_0000' não foi encontrada. Importe o SPED Fiscal ou SPED Contribuições antes de injetar XMLs.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Null means the dialog was cancelled or the period typed was rejected.
                var opcoes = MostrarDialogoOpcoes();
                if (opcoes == null) return;

                string pasta = Dialogos.SelecionarPasta("Selecione a pasta com os XMLs de NF-e / NFC-e");
                if (string.IsNullOrEmpty(pasta)) return;

                // Subfolders are searched too, so event XMLs stored anywhere under the folder feed
                // the cancellation pass.
                string[] xmls = Directory.GetFiles(pasta, "*.xml", SearchOption.AllDirectories);
                if (xmls.Length == 0)
                {
                    MessageBox.Show("Nenhum arquivo XML encontrado na pasta selecionada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var (idEmpSped, cnpjsDoContrib, isContribuicoes) = LerDados0000((object)workbook, (object)sheet0000);
                // isContribuicoes picks the sheets that hold the parent ids: Reg_0140 and Reg_C010
                // for the Contribuições layout, otherwise Reg_0001 and Reg_C001; "10" is the
                // fallback when no id is found.
                string prefixoParticipante = isContribuicoes ? "Reg_0140" : "Reg_0001";
                string idPaiParticipante = ObterIdPai(workbook, prefixoParticipante, idEmpSped) ?? "10";

                string prefixoDocumento = isContribuicoes ? "Reg_C010" : "Reg_C001";
                string idPaiC100 = ObterIdPai(workbook, prefixoDocumento, idEmpSped) ?? "10";

                // Case-insensitive sets of keys already in the sheets, extended as rows are built,
                // so a participant, unit, product or access key is added at most once per run.
                var c0150Chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var c0190Chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var c0200Chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cab200Chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Running id counter: it starts at 100 and is raised to the largest numeric
                // ID_Registro in any Reg_ sheet, so new ids land above existing ones.
                int maxId = 100;

                CarregarExistentes(workbook, c0150Chaves, c0190Chaves, c0200Chaves, cab200Chaves, ref maxId);
                // Needs the full file list up front because a cancellation event can sit in a
                // different file from the note it cancels.
                var chavesCanceladas = ObterChavesCanceladas(xmls);

                // Rows are collected here and written only at the end, so the sheets are not
                // touched while files are still being read.
                var novosC0150 = new List<string[]>();
                var novosC0190 = new List<string[]>();
                var novosC0200 = new List<string[]>();
                var novosC100 = new List<string[]>();
                var novosC170 = new List<string[]>();

                int notasInjetadas = 0, ignCanceladas = 0, ignDuplicadas = 0;

                foreach (string xmlPath in xmls)
                {
                    try
                    {
                        var doc = XDocument.Load(xmlPath);
                        // Files without infNFe, such as event XMLs, are skipped here.
                        var infNFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
                        if (infNFe == null) continue;

                        // By default a note needs a protNFe element; the dialog option lets XMLs
                        // without it through.
                        if (!opcoes.AceitarSemProtocolo)
                        {
                            var protNFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "protNFe");
                            if (protNFe == null) continue;
                        }

                        // The access key is the Id attribute with its "NFe" prefix removed; it is
                        // checked against both the cancelled set and the keys already in Reg_C100.
                        string chaveNFe = (infNFe.Attribute("Id")?.Value ?? "").Replace("NFe", "").Trim();
                        if (string.IsNullOrEmpty(chaveNFe)) continue;

                        if (chavesCanceladas.Contains(chaveNFe)) { ignCanceladas++; continue; }
                        if (cab200Chaves.Contains(chaveNFe)) { ignDuplicadas++; continue; }

                        var ide = Elem(infNFe, "ide");
                        var emit = Elem(infNFe, "emit");
                        var dest = Elem(infNFe, "dest");
                        var tot = Elem(infNFe, "total");
                        var vTot = tot != null ? Elem(tot, "ICMSTot") : null;

                        // The C100 row is built from ide, emit and total/ICMSTot, so a note
                        // missing any of them is skipped.
                        if (ide == null || emit == null || vTot == null) continue;

                        // dhEmi carries time and offset and dEmi is the fallback; both start with
                        // yyyy-MM-dd, which is all FormatarDataSped reads.
                        string dhEmi = Val(ide, "dhEmi");
                        if (string.IsNullOrEmpty(dhEmi)) dhEmi = Val(ide, "dEmi");
                        string dtSped = FormatarDataSped(dhEmi);

                        // With a period filter, dtSped (ddMMyyyy) minus its first two characters
                        // gives MMyyyy for comparison; a note whose date did not parse has an
                        // empty dtSped and is always skipped while a filter is set.
                        if (!string.IsNullOrEmpty(opcoes.PeriodoMMAAAA) && (dtSped.Length == 8 ? dtSped.Substring(2, 6) : "") != opcoes.PeriodoMMAAAA) continue;

                        // The emitter's CPF is used when it has no CNPJ.
                        string cnpjEmit = OnlyDigits(Val(emit, "CNPJ"));
                        if (string.IsNullOrEmpty(cnpjEmit)) cnpjEmit = OnlyDigits(Val(emit, "CPF"));
                        string tpNF = Val(ide, "tpNF");

                        // Notes are classified by whether the emitter's digits match one of the
                        // 14-digit numbers read from Reg_0000: if so the indicator is "0", codSit
                        // follows tpNF and the participant is the recipient; otherwise it is "1",
                        // codSit is "0" and the participant is the emitter.
                        bool isEntrada = cnpjsDoContrib.Contains(cnpjEmit);
                        string indOper = isEntrada ? "0" : "1";
                        string codSit = isEntrada ? (tpNF == "0" ? "0" : "1") : "0";

                        // parte can be null, for example a note without dest; codPart then stays
                        // empty and no 0150 row is made.
                        var parte = isEntrada ? dest : emit;
                        string codPart = "";

                        if (parte != null)
                        {
                            string docParte = OnlyDigits(Val(parte, "CNPJ"));
                            if (string.IsNullOrEmpty(docParte)) docParte = OnlyDigits(Val(parte, "CPF"));
                            codPart = docParte;

                            // Each new participant gets one 0150 row keyed by its digits-only CNPJ
                            // or CPF; the CNPJ column is filled when a CNPJ exists, otherwise the
                            // CPF column.
                            if (!string.IsNullOrEmpty(codPart) && !c0150Chaves.Contains(codPart))
                            {
                                c0150Chaves.Add(codPart);
                                // The assignment expression both advances maxId and yields the new
                                // value; with maxId at 250 this row gets 260.
                                int idSplit = maxId += 10;
                                var endPart = Elem(parte, isEntrada ? "enderDest" : "enderEmit");

                                novosC0150.Add(new[] { idEmpSped, idSplit.ToString(), idPaiParticipante, "0150", codPart,
                                    Val(parte, "xNome"), "01058",
                                    !string.IsNullOrEmpty(OnlyDigits(Val(parte, "CNPJ"))) ? OnlyDigits(Val(parte, "CNPJ")) : "",
                                    string.IsNullOrEmpty(OnlyDigits(Val(parte, "CNPJ"))) ? OnlyDigits(Val(parte, "CPF")) : "",
                                    Val(parte, "IE"), endPart != null ? Val(endPart, "cMun") : "",
                                    "", endPart != null ? Val(endPart, "xLgr") : "", endPart != null ? Val(endPart, "nro") : "",
                                    endPart != null ? Val(endPart, "xCpl") : "", endPart != null ? Val(endPart, "xBairro") : "" });
                            }
                        }

                        // Each note takes the next id after any participant id: from 250, a new
                        // participant gets 260 and the C100 row 270, which then becomes the ID_Pai
                        // of its C170 rows.
                        maxId += 10;
                        string idC100 = maxId.ToString();
                        // Recording the key now makes a later XML with the same key count as a
                        // duplicate.
                        cab200Chaves.Add(chaveNFe);

                        // Totals pass through FmtNum, so missing values become "0,00"; both date
                        // columns receive the emission date.
                        novosC100.Add(new[] { idEmpSped, idC100, idPaiC100, "C100", codSit, indOper, codPart,
                            Val(ide, "mod"), "00", Val(ide, "serie"), Val(ide, "nNF"), chaveNFe, dtSped, dtSped,
                            FmtNum(Val(vTot, "vNF")), "0", FmtNum(Val(vTot, "vDesc")), "0,00", FmtNum(Val(vTot, "vProd")),
                            Val(Elem(infNFe, "transp"), "modFrete"), FmtNum(Val(vTot, "vFrete")), FmtNum(Val(vTot, "vSeg")),
                            FmtNum(Val(vTot, "vOutro")), FmtNum(Val(vTot, "vBC")), FmtNum(Val(vTot, "vICMS")),
                            FmtNum(Val(vTot, "vBCST")), FmtNum(Val(vTot, "vST")), FmtNum(Val(vTot, "vIPI")),
                            FmtNum(Val(vTot, "vPIS")), FmtNum(Val(vTot, "vCOFINS")), "0,00", "0,00" });
                        notasInjetadas++;

                        // Item rows are built when the emitter is not among the Reg_0000 numbers,
                        // or for every note when InjetarC170Proprio is set.
                        if (!isEntrada || opcoes.InjetarC170Proprio)
                        {
                            // Only direct det children of infNFe are read, and items without prod
                            // are skipped.
                            var dets = infNFe.Elements().Where(e => e.Name.LocalName == "det");
                            foreach (var det in dets)
                            {
                                var prod = Elem(det, "prod");
                                var imposto = Elem(det, "imposto");
                                if (prod == null) continue;

                                string nItem = det.Attribute("nItem")?.Value ?? "";
                                string cProd = Val(prod, "cProd");
                                string xProd = Val(prod, "xProd");
                                string uCom = Val(prod, "uCom");
                                string ncm = Val(prod, "NCM");
                                string cest = Val(prod, "CEST");
                                string cfop = Val(prod, "CFOP");

                                // New units and products are registered under the participant
                                // parent id, one row per unseen uCom or cProd.
                                if (opcoes.CadastrarItensAusentes)
                                {
                                    if (!string.IsNullOrEmpty(uCom) && !c0190Chaves.Contains(uCom)) { c0190Chaves.Add(uCom); int idSplit = maxId += 10; novosC0190.Add(new[] { idEmpSped, idSplit.ToString(), idPaiParticipante, "0190", uCom, uCom }); }
                                    // COD_GEN is the first two NCM digits, or empty when the NCM
                                    // is shorter than two characters.
                                    if (!string.IsNullOrEmpty(cProd) && !c0200Chaves.Contains(cProd)) { c0200Chaves.Add(cProd); int idSplit = maxId += 10; novosC0200.Add(new[] { idEmpSped, idSplit.ToString(), idPaiParticipante, "0200", cProd, xProd, Val(prod, "cEAN"), "", uCom, "00", ncm, "", ncm.Length >= 2 ? ncm.Substring(0, 2) : "", "", "", cest }); }
                                }

                                // Each extractor returns an empty CST and "0,00" values when its
                                // tax group is absent.
                                var (cstIcms, vBCI, aliqI, vICMSI, vBCST, aliqST, vICMSST) = ExtrairIcms(imposto);
                                var (cstIpi, vBCIpi, aliqIpi, vIPI) = ExtrairIpi(imposto);
                                var (cstPis, vBCPis, aliqPis, vPIS) = ExtrairPisCofins(imposto, "PIS");
                                var (cstCof, vBCCof, aliqCof, vCOF) = ExtrairPisCofins(imposto, "COFINS");

                                // ID_Pai of each item row is idC100, tying the items to the note
                                // row built above.
                                int idLinha = maxId += 10;
                                novosC170.Add(new[] { idEmpSped, idLinha.ToString(), idC100, "C170", nItem, cProd, xProd,
                                    FmtNum(Val(prod, "qCom")), uCom, FmtNum(Val(prod, "vProd")), FmtNum(Val(prod, "vDesc")), "0",
                                    cstIcms, cfop, "", vBCI, aliqI, vICMSI, vBCST, aliqST, vICMSST, "0",
                                    cstIpi, "", vBCIpi, aliqIpi, vIPI, cstPis, vBCPis, aliqPis, "", "", vPIS,
                                    cstCof, vBCCof, aliqCof, "", "", vCOF, "", "0,00" });
                            }
                        }
                    }
                    catch { }
                }

                // Nothing is written when no note got through; the counters show the cancelled and
                // duplicate skips only.
                if (notasInjetadas == 0)
                {
                    MessageBox.Show($"Nenhuma nota nova foi injetada.\n(Canceladas ignoradas: {ignCanceladas} | Já existentes no C100: {ignDuplicadas})", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Screen updating is turned off while writing and restored in finally, even if a
                // write throws.
                bool oldScreenUpdating = app.ScreenUpdating;
                app.ScreenUpdating = false;

                try
                {
                    // AnexarNaAba does nothing for an empty list, so a sheet is created only when
                    // it receives rows; each header array has the same width as the rows of its
                    // list.
                    AnexarNaAba(workbook, "Reg_0150", novosC0150, new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_PART", "NOME", "COD_PAIS", "CNPJ", "CPF", "IE", "COD_MUN", "SUFRAMA", "END", "NUM", "COMPL", "BAIRRO" });
                    AnexarNaAba(workbook, "Reg_0190", novosC0190, new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "UNID", "DESCR" });
                    AnexarNaAba(workbook, "Reg_0200", novosC0200, new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "COD_ITEM", "DESCR_ITEM", "COD_BARRA", "COD_ANT_ITEM", "UNID_INV", "TIPO_ITEM", "COD_NCM", "EX_IPI", "COD_GEN", "COD_LST", "ALIQ_ICMS", "CEST" });
                    AnexarNaAba(workbook, "Reg_C100", novosC100, new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "IND_OPER", "IND_EMIT", "COD_PART", "COD_MOD", "COD_SIT", "SER", "NUM_DOC", "CHV_NFE", "DT_DOC", "DT_E_S", "VL_DOC", "IND_PGTO", "VL_DESC", "VL_ABAT_NT", "VL_MERC", "IND_FRT", "VL_FRT", "VL_SEG", "VL_OUT_DA", "VL_BC_ICMS", "VL_ICMS", "VL_BC_ICMS_ST", "VL_ICMS_ST", "VL_IPI", "VL_PIS", "VL_COFINS", "VL_PIS_ST", "VL_COFINS_ST" });
                    AnexarNaAba(workbook, "Reg_C170", novosC170, new[] { "ID_SPED", "ID_Registro", "ID_Pai", "REG", "NUM_ITEM", "COD_ITEM", "DESCR_COMPL", "QTD", "UNID", "VL_ITEM", "VL_DESC", "IND_MOV", "CST_ICMS", "CFOP", "COD_NAT", "VL_BC_ICMS", "ALIQ_ICMS", "VL_ICMS", "VL_BC_ICMS_ST", "ALIQ_ST", "VL_ICMS_ST", "IND_APUR", "CST_IPI", "COD_ENQ", "VL_BC_IPI", "ALIQ_IPI", "VL_IPI", "CST_PIS", "VL_BC_PIS", "ALIQ_PIS", "QUANT_BC_PIS", "ALIQ_PIS_QUANT", "VL_PIS", "CST_COFINS", "VL_BC_COFINS", "ALIQ_COFINS", "QUANT_BC_COFINS", "ALIQ_COFINS_QUANT", "VL_COFINS", "COD_CTA", "VL_ABAT_NT" });
                }
                finally { app.ScreenUpdating = oldScreenUpdating; }

                // The item, participant and product counts come from the list sizes, so they cover
                // only rows added in this run.
                MessageBox.Show($"Injeção concluída com sucesso!\n\n" +
                    $"• Notas (C100) injetadas: {notasInjetadas}\n" +
                    $"• Itens (C170) injetados: {novosC170.Count}\n" +
                    $"• Novos Participantes (0150): {novosC0150.Count}\n" +
                    $"• Novos Produtos (0200): {novosC0200.Count}\n" +
                    $"• Canceladas ignoradas: {ignCanceladas}\n" +
                    $"• Duplicadas ignoradas: {ignDuplicadas}",
                    "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                LorleNia.Utils.Logger.LogError(ex, "Erro ao injetar XMLs no SPED.");
                MessageBox.Show("Erro ao injetar XMLs no SPED: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Defaults match the dialog's initial state: no period filter, protocol required, missing
        /// units and products registered, and item rows for matched emitters off.
        /// </summary>
        private class OpcoesInjecaoXml { public string PeriodoMMAAAA { get; set; } = ""; public bool AceitarSemProtocolo { get; set; } = false; public bool CadastrarItensAusentes { get; set; } = true; public bool InjetarC170Proprio { get; set; } = false; }

        /// <summary>
        /// Builds a fixed-size modal dialog and returns the chosen options, or null on cancel or an
        /// invalid period.
        /// </summary>
        private static OpcoesInjecaoXml MostrarDialogoOpcoes()
        {
            using var form = new Form { Text = "Injetar XMLs (NF-e / NFC-e) no SPED", Width = 440, Height = 250, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false };

            var lblFiltro = new Label { Text = "Filtrar período (MMAAAA - opcional):", Left = 18, Top = 16, Width = 380 };
            var txtPeriodo = new TextBox { Left = 18, Top = 40, Width = 140, MaxLength = 6 };
            var chkAceitarSemProt = new CheckBox { Text = "Aceitar XMLs sem protocolo (protNFe)", Left = 18, Top = 78, Width = 390 };
            var chkCadastrarItens = new CheckBox { Text = "Cadastrar produtos (0200) e unidades (0190) ausentes", Left = 18, Top = 106, Width = 390, Checked = true };
            var chkC170Proprio = new CheckBox { Text = "Injetar itens (C170) também para emissão própria", Left = 18, Top = 134, Width = 390, Checked = false };

            var btnOk = new Button { Text = "Selecionar Pasta", Left = 205, Top = 172, Width = 115, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancelar", Left = 326, Top = 172, Width = 85, DialogResult = DialogResult.Cancel };

            form.Controls.AddRange(new Control[] { lblFiltro, txtPeriodo, chkAceitarSemProt, chkCadastrarItens, chkC170Proprio, btnOk, btnCancel });
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;

            // OK is the "Selecionar Pasta" button, so the caller's folder dialog follows directly.
            if (form.ShowDialog() != DialogResult.OK) return null;

            // Non-digits are stripped before the length check: "03/24" becomes "0324", four
            // digits, and is rejected, while an empty field means no filter.
            string per = OnlyDigits(txtPeriodo.Text);
            if (!string.IsNullOrEmpty(per) && per.Length != 6) { MessageBox.Show("Período inválido. Informe 6 dígitos (MMAAAA) ou deixe vazio.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            return new OpcoesInjecaoXml { PeriodoMMAAAA = per, AceitarSemProtocolo = chkAceitarSemProt.Checked, CadastrarItensAusentes = chkCadastrarItens.Checked, InjetarC170Proprio = chkC170Proprio.Checked };
        }

        /// <summary>
        /// Searches the workbook's sheets linearly for an exact name match and returns null when
        /// none matches.
        /// </summary>
        private static dynamic FindSheet(object workbook, string name)
        {
            dynamic wb = workbook;
            foreach (var ws in wb.Worksheets) { if (ws.Name == name) return ws; }
            return null;
        }

        /// <summary>
        /// Detects the Contribuições layout by the presence of a Reg_C010 or Reg_0140 sheet; any
        /// error while reading Reg_0000 leaves the defaults, id "1" and an empty set.
        /// </summary>
        private static (string idEmpSped, HashSet<string> cnpjsDoContrib, bool isContribuicoes) LerDados0000(object workbook, dynamic sheet0000)
        {
            var cnpjs = new HashSet<string>();
            string idEmpSped = "1";

            bool isContribuicoes = FindSheet(workbook, "Reg_C010") != null || FindSheet(workbook, "Reg_0140") != null;

            try
            {
                dynamic data = sheet0000.Cells.SpecialCells(11); // XlCellType.xlCellTypeLastCell
                int lastRow = data.Row;
                int lastCol = data.Column;

                // Row 1 holds headers; the value array Excel returns is 1-based.
                if (lastRow >= 2)
                {
                    object[,] arr = sheet0000.Range[sheet0000.Cells[1, 1], sheet0000.Cells[lastRow, lastCol]].Value;
                    // The company id is taken from cell A2.
                    idEmpSped = arr[2, 1]?.ToString() ?? "1";

                    // Every cell of every data row is checked, so any value with exactly 14 digits
                    // counts, whatever its column.
                    for (int r = 2; r <= lastRow; r++)
                    {
                        for (int c = 1; c <= lastCol; c++)
                        {
                            string val = OnlyDigits(arr[r, c]?.ToString() ?? "");
                            if (val.Length == 14) cnpjs.Add(val);
                        }
                    }
                }
            }
            catch { }

            return (idEmpSped, cnpjs, isContribuicoes);
        }

        /// <summary>
        /// Returns column B of the first row whose column A equals idSped, else column B of row 2;
        /// returns null when the sheet is missing, has no data row or cannot be read.
        /// </summary>
        private static string ObterIdPai(object workbook, string nomeAba, string idSped)
        {
            dynamic wb = workbook;
            dynamic ws = FindSheet(wb, nomeAba);
            if (ws == null) return null;

            try
            {
                dynamic data = ws.Cells.SpecialCells(11);
                int lastRow = data.Row;
                if (lastRow < 2) return null;
                object[,] arr = ws.Range["A1", ws.Cells[lastRow, 2]].Value;
                for (int r = 2; r <= lastRow; r++)
                {
                    if ((arr[r, 1]?.ToString() ?? "") == idSped) return arr[r, 2]?.ToString();
                }
                return arr[2, 2]?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Raises maxId to the largest integer in column 2 of any Reg_ sheet and fills the key sets
        /// from column 5 of Reg_0150, Reg_0190 and Reg_0200 and column 12 of Reg_C100; a sheet that
        /// fails to read is skipped.
        /// </summary>
        private static void CarregarExistentes(object workbook, HashSet<string> h0150, HashSet<string> h0190, HashSet<string> h0200, HashSet<string> hChaves, ref int maxId)
        {
            var abas = new List<string>();
            // Names are collected first, then each sheet is looked up again by name.
            foreach (dynamic w in ((dynamic)workbook).Worksheets) if (((string)w.Name).StartsWith("Reg_")) abas.Add((string)w.Name);
            foreach (var abaName in abas)
            {
                dynamic ws = FindSheet(workbook, abaName);
                if (ws == null) continue;
                try
                {
                    dynamic data = ws.Cells.SpecialCells(11);
                    int er = data.Row;
                    int ec = data.Column;
                    if (er < 2) continue;
                    object[,] arr = ws.Range[ws.Cells[1, 1], ws.Cells[er, ec]].Value;

                    for (int r = 2; r <= er; r++)
                    {
                        // Values that are not integers are ignored by TryParse and do not affect
                        // maxId.
                        if (int.TryParse(arr[r, 2]?.ToString(), out int idVal) && idVal > maxId) maxId = idVal;
                        // Blank codes enter the sets as empty strings; for Reg_C100 only non-empty
                        // keys are kept.
                        if (abaName == "Reg_0150" && ec >= 5) h0150.Add(arr[r, 5]?.ToString()?.Trim() ?? "");
                        else if (abaName == "Reg_0190" && ec >= 5) h0190.Add(arr[r, 5]?.ToString()?.Trim() ?? "");
                        else if (abaName == "Reg_0200" && ec >= 5) h0200.Add(arr[r, 5]?.ToString()?.Trim() ?? "");
                        else if (abaName == "Reg_C100" && ec >= 12) { string c = arr[r, 12]?.ToString()?.Trim() ?? ""; if (!string.IsNullOrEmpty(c)) hChaves.Add(c); }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects cancelled keys: a note whose protNFe carries cStat 101, or an event file whose
        /// tpEvento is one of the two listed codes, in which case the key comes from chNFe.
        /// Unreadable files are skipped.
        /// </summary>
        private static HashSet<string> ObterChavesCanceladas(string[] arquivos)
        {
            var invalidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arq in arquivos)
            {
                try
                {
                    var doc = XDocument.Load(arq);
                    var infNFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
                    if (infNFe != null)
                    {
                        var protNFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "protNFe");
                        // Descendants finds cStat nested below protNFe; without protNFe the status
                        // is empty and the note is not treated as cancelled.
                        string cStat = protNFe?.Descendants().FirstOrDefault(e => e.Name.LocalName == "cStat")?.Value ?? "";
                        if (cStat == "101")
                        {
                            string chave = (infNFe.Attribute("Id")?.Value ?? "").Replace("NFe", "").Trim();
                            if (!string.IsNullOrEmpty(chave)) invalidas.Add(chave);
                        }
                    }

                    // Events are checked independently of infNFe, so a file can contribute through
                    // either branch.
                    var evento = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infEvento");
                    if (evento != null)
                    {
                        string tpEvento = evento.Elements().FirstOrDefault(e => e.Name.LocalName == "tpEvento")?.Value ?? "";
                        if (tpEvento == "110111" || tpEvento == "110112") // 110111=Cancelamento, 110112=Cancelamento por Substituição
                        {
                            string chave = evento.Elements().FirstOrDefault(e => e.Name.LocalName == "chNFe")?.Value?.Trim() ?? "";
                            if (!string.IsNullOrEmpty(chave)) invalidas.Add(chave);
                        }
                    }
                }
                catch { }
            }
            return invalidas;
        }

        /// <summary>
        /// Writes all rows as one block below the last used row, or into a new sheet added after
        /// the last one with cabecalhos in row 1. The column count comes from the first row, so all
        /// rows of a list are expected to share its length.
        /// </summary>
        private static void AnexarNaAba(object workbook, string nomeAba, List<string[]> linhas, string[] cabecalhos)
        {
            if (linhas.Count == 0) return;
            dynamic wb = workbook;
            dynamic ws = FindSheet(wb, nomeAba);
            int startRow;

            if (ws == null)
            {
                ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                ws.Name = nomeAba;
                object[,] headerArr = new object[1, cabecalhos.Length];
                for (int i = 0; i < cabecalhos.Length; i++) headerArr[0, i] = cabecalhos[i];
                ws.Range["A1"].Resize(1, cabecalhos.Length).Value = headerArr;
                startRow = 2;
            }
            else
            {
                dynamic data = ws.Cells.SpecialCells(11);
                int lastRow = data.Row;
                // Rows start right after the last used row as Excel reports it.
                startRow = lastRow + 1;
            }

            int colCount = linhas[0].Length;

            var dataArr = new object[linhas.Count, colCount];
            for (int r = 0; r < linhas.Count; r++)
                for (int c = 0; c < colCount; c++)
                    dataArr[r, c] = linhas[r][c] ?? "";

            dynamic target = ws.Range[ws.Cells[startRow, 1], ws.Cells[startRow + linhas.Count - 1, colCount]];
            // Text format is set before the values are assigned so Excel keeps them as given, such
            // as codes with leading zeros and "1234,50".
            target.NumberFormat = "@";
            target.Value = dataArr;
        }

        /// <summary>
        /// Elem and Val match children by local name only and accept a null parent: Elem then
        /// returns null and Val returns "", otherwise the trimmed value.
        /// </summary>
        private static System.Xml.Linq.XElement Elem(System.Xml.Linq.XElement parent, string localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        private static string Val(System.Xml.Linq.XElement parent, string localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim() ?? "";
        /// <summary>
        /// Keeps digits only; null or empty input gives "".
        /// </summary>
        private static string OnlyDigits(string s) => string.IsNullOrEmpty(s) ? "" : new string(s.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Reads only the first 10 characters as yyyy-MM-dd and returns ddMMyyyy; shorter or
        /// unparseable input gives "".
        /// </summary>
        private static string FormatarDataSped(string dh)
        {
            if (string.IsNullOrEmpty(dh) || dh.Length < 10) return "";
            if (DateTime.TryParseExact(dh.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
                return d.ToString("ddMMyyyy");
            return "";
        }

        /// <summary>
        /// Parses with invariant culture (dot decimal) and writes two decimals with a comma via
        /// pt-BR, so "1234.5" gives "1234,50". Blank gives "0,00"; text that does not parse is
        /// returned unchanged.
        /// </summary>
        private static string FmtNum(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return "0,00";
            if (decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal dec))
                return dec.ToString("0.00", new System.Globalization.CultureInfo("pt-BR"));
            return val;
        }

        /// <summary>
        /// Takes the first child of ICMS as the tax group, whatever its name; the CST is orig
        /// followed by CST, or by CSOSN when CST is absent, so "0" and "102" give "0102". A missing
        /// ICMS element or group gives an empty CST and zeros.
        /// </summary>
        private static (string, string, string, string, string, string, string) ExtrairIcms(System.Xml.Linq.XElement imposto)
        {
            var icms = Elem(imposto, "ICMS"); if (icms == null) return ("", "0,00", "0,00", "0,00", "0,00", "0,00", "0,00");
            var tag = icms.Elements().FirstOrDefault(); if (tag == null) return ("", "0,00", "0,00", "0,00", "0,00", "0,00", "0,00");
            string orig = Val(tag, "orig"), cst = Val(tag, "CST"); if (string.IsNullOrEmpty(cst)) cst = Val(tag, "CSOSN");
            return (orig + cst, FmtNum(Val(tag, "vBC")), FmtNum(Val(tag, "pICMS")), FmtNum(Val(tag, "vICMS")), FmtNum(Val(tag, "vBCST")), FmtNum(Val(tag, "pICMSST")), FmtNum(Val(tag, "vICMSST")));
        }

        /// <summary>
        /// Prefers IPITrib, then IPINT; a missing IPI element passes through Elem as null. Values
        /// absent from the chosen group become "0,00".
        /// </summary>
        private static (string, string, string, string) ExtrairIpi(System.Xml.Linq.XElement imposto)
        {
            var ipi = Elem(imposto, "IPI");
            var tag = Elem(ipi, "IPITrib") ?? Elem(ipi, "IPINT");
            if (tag == null) return ("", "0,00", "0,00", "0,00");
            return (Val(tag, "CST"), FmtNum(Val(tag, "vBC")), FmtNum(Val(tag, "pIPI")), FmtNum(Val(tag, "vIPI")));
        }

        /// <summary>
        /// Uses the first child of PIS or COFINS as the group and chooses the rate and value
        /// element names from tag; groups lacking them yield "0,00".
        /// </summary>
        private static (string, string, string, string) ExtrairPisCofins(System.Xml.Linq.XElement imposto, string tag)
        {
            var tg = Elem(imposto, tag); var tr = tg?.Elements().FirstOrDefault(); if (tr == null) return ("", "0,00", "0,00", "0,00");
            string aliq = tag == "PIS" ? "pPIS" : "pCOFINS", vl = tag == "PIS" ? "vPIS" : "vCOFINS";
            return (Val(tr, "CST"), FmtNum(Val(tr, "vBC")), FmtNum(Val(tr, aliq)), FmtNum(Val(tr, vl)));
        }
    }
}
