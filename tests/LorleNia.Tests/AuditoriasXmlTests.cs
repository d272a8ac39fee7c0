/*
 * Tests for the audits that cross a SPED imported into the workbook with NF-e XMLs. Each test
 * writes its inputs to the test folder and queues the paths and answers the simulated user gives
 * to the file, folder and message dialogs. It then runs one audit command and reads cells of the
 * sheets that command produces. Nfe builds an authorized NF-e from item tuples, Matriz fills a
 * rule workbook made by the add-in's own template, and CarregarSped and ImportarXml repeat the
 * editor and XML import steps. Queued answers are used in the order the dialogs open, so each test
 * queues them before the command that shows them.
 */
using System.Windows.Forms;
using LorleNia.Auditorias;
using LorleNia.EditorSPED;
using Xunit;

namespace LorleNia.Tests
{
    public class AuditoriasXmlTests : Teste
    {
        /// <summary>
        /// CNPJs of the company whose SPED is loaded (the one in S0000), a supplier and a customer;
        /// whether an NF-e is an entrada or a saída follows from which of them is emit and which is
        /// dest.
        /// </summary>
        const string Eu = "11111111000191", Forn = "22222222000191", Cli = "33333333000191";

        /// <summary>
        /// Builds a 44-digit access key: a fixed 26-digit prefix, n zero-padded to nine digits, and
        /// a fixed 9-digit suffix. Chave(2) and Chave(502) therefore differ only in the middle
        /// part. The same key goes into the NF-e Id, its protocol and the C100 lines.
        /// </summary>
        static string Chave(int n) => "35240111111111000191550010" + n.ToString("D9") + "100000000";

        // NF-e de saída do emitente, autorizada; itens: (cProd, NCM, CFOP, vProd, CST ICMS, pICMS, CST PIS, pPIS, pCOFINS)
        string Nfe(int n, string emit, string dest, params (string cod, string ncm, string cfop, double v, string cst, double pIcms, string cstPis, double pPis, double pCof)[] itens)
        {
            string F(double d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // One det per tuple, numbered from 1, with each tax derived from the item value: v 100
            // at pICMS 18 gives vICMS 18.00, and at pCOFINS 7.6 it gives vCOFINS 7.60. The CST PIS
            // field is used for both PIS and COFINS, and the ICMS group element is named after the
            // CST.
            var dets = string.Concat(itens.Select((i, k) =>
                $"<det nItem=\"{k + 1}\"><prod><cProd>{i.cod}</cProd><cEAN>SEM GTIN</cEAN><xProd>PRODUTO {i.cod}</xProd><NCM>{i.ncm}</NCM><CFOP>{i.cfop}</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>{F(i.v)}</vUnCom><vProd>{F(i.v)}</vProd></prod>" +
                $"<imposto><ICMS><ICMS{i.cst}><orig>0</orig><CST>{i.cst}</CST><vBC>{F(i.v)}</vBC><pICMS>{F(i.pIcms)}</pICMS><vICMS>{F(i.v * i.pIcms / 100)}</vICMS></ICMS{i.cst}></ICMS>" +
                $"<PIS><PISAliq><CST>{i.cstPis}</CST><vBC>{F(i.v)}</vBC><pPIS>{F(i.pPis)}</pPIS><vPIS>{F(i.v * i.pPis / 100)}</vPIS></PISAliq></PIS>" +
                $"<COFINS><COFINSAliq><CST>{i.cstPis}</CST><vBC>{F(i.v)}</vBC><pCOFINS>{F(i.pCof)}</pCOFINS><vCOFINS>{F(i.v * i.pCof / 100)}</vCOFINS></COFINSAliq></COFINS></imposto></det>"));
            // vProd, vBC and vNF are the sum of the item values and vICMS the sum of the item
            // ICMS, while the PIS and COFINS totals are written as zero.
            double tot = itens.Sum(i => i.v), icms = itens.Sum(i => i.v * i.pIcms / 100);
            return Arquivo($"xml/nfe{n}.xml",
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{Chave(n)}\" versao=\"4.00\">" +
                $"<ide><natOp>VENDA</natOp><serie>1</serie><nNF>{n}</nNF><dhEmi>2024-01-15T10:00:00-03:00</dhEmi><dhSaiEnt>2024-01-15T10:00:00-03:00</dhSaiEnt><tpNF>1</tpNF><finNFe>1</finNFe></ide>" +
                $"<emit><CNPJ>{emit}</CNPJ><IE>111</IE><enderEmit><cMun>3550308</cMun><UF>SP</UF></enderEmit></emit>" +
                $"<dest><CNPJ>{dest}</CNPJ><IE>222</IE><enderDest><cMun>3550308</cMun><UF>SP</UF></enderDest><indIEDest>1</indIEDest></dest>{dets}" +
                $"<total><ICMSTot><vBC>{F(tot)}</vBC><vICMS>{F(icms)}</vICMS><vBCST>0.00</vBCST><vST>0.00</vST><vProd>{F(tot)}</vProd><vIPI>0.00</vIPI><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS><vNF>{F(tot)}</vNF></ICMSTot></total>" +
                $"</infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>{Chave(n)}</chNFe><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>", "utf-8");
        }

        /// <summary>
        /// Raw cell value, so empty cells come back as null, which the Assert.Null checks rely on,
        /// and numbers must come back as doubles for Assert.Equal with 70.0 to pass.
        /// </summary>
        static object Celula(dynamic ws, int r, int c) => ws.Cells[r, c].Value;

        // O SPED importado pelo editor, como o usuário faz: um livro novo com as abas Reg_<REG>.
        dynamic CarregarSped(string txt, bool contribuicoes = false)
        {
            Usuario.Arquivos(Arquivo("sped.txt", txt));
            if (contribuicoes) EditorSpedContribuicao.ExecutarImportacao(); else EditorSpedFiscal.ExecutarImportacao();
            return App.ActiveWorkbook;
        }

        void ImportarXml(params string[] xmls)
        {
            // Only the folder of the first path is queued, so every XML already written to that
            // folder is imported, not just the ones passed; all Nfe files share the xml subfolder.
            Usuario.Pasta(Path.GetDirectoryName(xmls[0]));
            LorleNia.ImportadorXML.XmlNFe.ExecutarImportacaoNFe();
        }

        [Fact]
        public void XmlNaoEscriturado_lista_as_notas_fora_do_SPED()
        {
            // Two entradas (notes 1 and 502) and one saída (802) are filed. The C190 carries
            // 100,00 of base and 18,00 of ICMS under CFOP 1102, which are the values checked for
            // note 502.
            string sped = Arquivo("sped.txt", S0000 + "|C001|0|\n" + C100(1, "0") + C100(502, "0") + "|C190|000|1102|18,00|100,00|100,00|18,00|0|0|0|0||\n" + C100(802, "1") + "|9999|8|\n");
            Nfe(1, Forn, Eu, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6));
            Nfe(2, Forn, Eu, ("P2", "22030000", "5102", 50, "00", 18, "01", 1.65, 7.6));
            Nfe(3, Eu, Cli, ("P3", "22030000", "5102", 70, "00", 18, "01", 1.65, 7.6));
            // Answers in dialog order: the SPED file, the XML folder, and No for the first message
            // box that offers more than one button; one-button boxes are always closed with their
            // only button.
            Usuario.Arquivos(sped).Pasta(Path.Combine(Pasta, "xml")).Responder(DialogResult.No);

            CruzamentoSpedXml.ExecutarAuditoriaXmlNaoEscriturado();

            dynamic wb = App.ActiveWorkbook;
            Assert.Equal(Chave(2), Celula(wb.Worksheets["XML_Omitidos_Entradas"], 2, 1));
            Assert.Null(Celula(wb.Worksheets["XML_Omitidos_Entradas"], 3, 1));
            Assert.Equal(Chave(3), Celula(wb.Worksheets["XML_Omitidos_Saidas"], 2, 1));
            Assert.Equal(70.0, Celula(wb.Worksheets["XML_Omitidos_Saidas"], 2, 27));
            dynamic semXml = wb.Worksheets["SPED_Sem_XML"];   // notas 502 (by its C190) and 802 (by its C100) have no XML in the folder
            // Row 2 is note 502, an entrada of 100 with its C190's CFOP 1102, and row 3 is the
            // saída 802. Row 4 stays empty, so note 1, which is both filed and in the folder, is
            // not listed.
            Assert.Equal(new object[] { "NF-e", Chave(502), "SPED Sem XML Importado", "Entrada", 100.0, "1102" }, new[] { 1, 2, 3, 6, 7, 11 }.Select(c => Celula(semXml, 2, c)));
            Assert.Equal(new object[] { Chave(802), "Saída", 100.0 }, new[] { 2, 6, 7 }.Select(c => Celula(semXml, 3, c)));
            Assert.Null(Celula(semXml, 4, 2));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Entradas Omitidas: 1") && m.Contains("Saídas Omitidas: 1") && m.Contains("Documentos do SPED sem XML: 2"));
        }

        const string S0000 = "|0000|017|0|01012024|31012024|EMPRESA TESTE|" + Eu + "||SP|111|3550308|||A|1|\n|0001|0|\n";
        string C100(int n, string indOper) => $"|C100|{indOper}|1|F1|55|00|1|{n}|{Chave(n)}|15012024|15012024|100,00|0|0|0|100,00|9|0|0|0|100,00|18,00|0|0|0|0|0|0|0|\n";

        // Matriz de tributação feita pelo template do add-in e preenchida: aba 1 regras ICMS, aba 2 regras PIS/COFINS.
        string Matriz(object[] icms, object[] pisCofins)
        {
            string caminho = Path.Combine(Pasta, "matriz.xlsx");
            Usuario.Salvar(caminho);
            AuditoriaTributacao.GerarTemplateMatriz();
            dynamic wb = App.Workbooks.Open(caminho);
            // Each array fills row 2 of its sheet from column A, sheet 1 for ICMS rules and sheet
            // 2 for PIS/COFINS rules; an empty array leaves that sheet as the template made it.
            for (int c = 0; c < icms.Length; c++) wb.Worksheets[1].Cells[2, c + 1].Value = icms[c];
            for (int c = 0; c < pisCofins.Length; c++) wb.Worksheets[2].Cells[2, c + 1].Value = pisCofins[c];
            wb.Close(true);
            return caminho;
        }

        [Fact]
        public void C170_x_XML_liga_os_itens_e_aponta_NCM_diferente()
        {
            // The 0200 of P2 declares NCM 22021000 while the XML has 22030000. P3 agrees, so only
            // the first C170 gets the NCM divergence.
            CarregarSped(S0000 + $"|0150|F1|FORNECEDOR|1058|{Forn}||222|3550308||RUA|1||CENTRO|\n" +
                "|0200|P2|PRODUTO P2||||00|22021000|||||\n|0200|P3|PRODUTO P3||||00|22030000|||||\n|C001|0|\n" + C100(2, "0") +
                "|C170|1|P2||1|UN|50,00|0|0|000|1102||50,00|18,00|9,00|0|0|0|0|||0|0|0|50|50,00|1,65|||0,83|50|50,00|7,60|||3,80||\n" +
                "|C170|2|P3||1|UN|30,00|0|0|000|1102||30,00|18,00|5,40|0|0|0|0|||0|0|0|50|30,00|1,65|||0,50|50|30,00|7,60|||2,28||\n");
            ImportarXml(Nfe(2, Forn, Eu, ("P2", "22030000", "5102", 50, "00", 18, "01", 1.65, 7.6), ("P3", "22030000", "5102", 30, "00", 18, "01", 1.65, 7.6)));

            CruzamentoSpedXml.ExecutarAuditoriaC170Entradas();

            dynamic ws = App.ActiveWorkbook.Worksheets["Auditoria_C170_XML"];
            Assert.Equal(Chave(2), Celula(ws, 2, 1));
            Assert.Equal("22021000", Celula(ws, 2, 14));
            Assert.Equal("22030000", Celula(ws, 2, 15));
            Assert.Equal("SIM", Celula(ws, 2, 38));
            Assert.Equal("NCM Diferente", Celula(ws, 2, 39));
            Assert.Equal(30.0, Celula(ws, 3, 21));
            Assert.Equal("SIM", Celula(ws, 3, 38));
            Assert.Null(Celula(ws, 3, 39));
        }

        [Fact]
        public void Saidas_C190_x_XML_aponta_ICMS_diferente_no_CFOP()
        {
            // The C190 declares 16,20 of ICMS on 100,00 under CFOP 5102, while the XML item at 18%
            // gives 18,00; that gap is the divergence found.
            dynamic wb = CarregarSped(S0000 + "|C001|0|\n" + C100(1, "1") + "|C190|000|5102|18,00|100,00|100,00|16,20|0|0|0|0||\n");
            ImportarXml(Nfe(1, Eu, Cli, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6)));

            AuditoriaSaidas.ExecutarAuditoriaSaidas();

            dynamic ws = wb.Worksheets["Auditoria_Saidas_C190"];
            Assert.Equal(Chave(1), Celula(ws, 2, 1));
            Assert.Equal("5102", Celula(ws, 2, 5));
            Assert.Equal(16.2, Celula(ws, 2, 13));
            Assert.Equal(18.0, Celula(ws, 2, 14));
            Assert.Equal("Diferença ICMS", Celula(ws, 2, 23));
        }

        [Fact]
        public void Tributacao_ICMS_XML_aponta_CST_fora_da_matriz_e_item_sem_regra()
        {
            // A single ICMS rule: NCM 22030000, SAIDA, CFOP 5102, CST 060 at 18%; the leading
            // apostrophe keeps 060 as text, so its zero survives. Item P9's NCM has no rule at
            // all.
            string matriz = Matriz(new object[] { "22030000", "", "", "", "", "", "SAIDA", "", "5102", "", "'060", "18" }, new object[0]);
            CarregarSped(S0000);
            ImportarXml(Nfe(1, Eu, Cli, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6), ("P9", "84715010", "5102", 40, "00", 18, "01", 1.65, 7.6)));
            // Queued after the XML import, so the audit's file dialog gets the matrix and the
            // import gets the folder.
            Usuario.Arquivos(matriz);

            AuditoriaTributacaoXml.ExecutarAuditoriaXmlLicenciado();

            dynamic wb = App.ActiveWorkbook;
            Assert.Equal("SAIDA", Celula(wb.Worksheets["Auditoria XML"], 2, 5));
            Assert.Contains("CST (000 vs Esperado: 060)", (string)Celula(wb.Worksheets["Auditoria XML"], 2, 26));
            Assert.Equal("84715010", Celula(wb.Worksheets["Novas Variações XML"], 2, 1));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Divergências encontradas: 1") && m.Contains("Novas Variações (Sem Regra): 1"));
        }

        [Fact]
        public void Tributacao_PisCofins_XML_apura_o_indebito_do_mes()
        {
            // A PIS/COFINS rule for NCM 22030000 on SAIDA under CFOP 5102 with CST 04 and zero
            // rates, so the XML's CST 01 at 1,65% and 7,6% counts as charged unduly.
            string matriz = Matriz(new object[0], new object[] { "22030000", "", "", "", "", "", "SAIDA", "", "5102", "'04", "0", "'04", "0" });
            CarregarSped(S0000);
            ImportarXml(Nfe(1, Eu, Cli, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6)));
            Usuario.Responder(DialogResult.No).Arquivos(matriz);

            AuditoriaTributacaoXmlPisCofins.Executar();

            dynamic wb = App.ActiveWorkbook;
            dynamic saidas = wb.Worksheets["Saídas"];
            Assert.Equal("04", Celula(saidas, 4, 24));
            Assert.Equal(1.65, Celula(saidas, 4, 23));
            dynamic apu = wb.Worksheets["Apuração Indébito"];
            Assert.Equal("Exclusão de ICMS/ICMS-ST Ret/DIFAL da base: NÃO", Celula(apu, 2, 1));   // answered No
            Assert.Equal("01/2024", Celula(apu, 5, 1));
            Assert.Equal(1.65, Celula(apu, 5, 6));
            Assert.Equal(7.6, Celula(apu, 5, 9));
            // On 100 of revenue the undue PIS of 1,65 plus COFINS of 7,60 gives 9,25; six decimals
            // of tolerance absorb floating error in that sum.
            Assert.Equal(9.25, (double)Celula(apu, 5, 10), 6);
        }

        [Fact]
        public void Contribuicoes_x_XML_aponta_CST_diferente_e_XML_sem_C170()
        {
            dynamic wb = CarregarSped($"|0000|006|0|||01012024|31012024|EMPRESA TESTE|{Eu}|SP|3550308||00|0|\n|0001|0|\n|0110|1|1|1||\n|C001|0|\n|C010|{Eu}|2|\n" + C100(1, "1") +
                "|C170|001|P1||1|UN|100,00|0|0|000|5102||100,00|18,00|18,00|0|0|0|0|||0|0|0|06|100,00|1,65|||1,65|06|100,00|7,60|||7,60||\n", true);
            // Note 1's XML carries CST 01 against the SPED's 06, and note 2, an entrada from the
            // supplier, has no C100 or C170 in this SPED.
            ImportarXml(Nfe(1, Eu, Cli, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6)), Nfe(2, Forn, Eu, ("P2", "22030000", "1102", 50, "00", 18, "50", 1.65, 7.6)));

            CruzamentoContribuicoesXml.Executar();

            dynamic ws = wb.Worksheets["Cruzamento_Contrib_XML"];
            Assert.Equal("1", Celula(ws, 2, 2));
            Assert.Equal("Divergente: CST PIS, CST COFINS", Celula(ws, 2, 5));
            Assert.Equal("06", Celula(ws, 2, 6));
            Assert.Equal("01", Celula(ws, 2, 7));
            Assert.Equal("Não", Celula(ws, 2, 18));
            Assert.Equal("XML não escriturado no C170 do SPED", Celula(ws, 3, 5));
        }
    }
}
