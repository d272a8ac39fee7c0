/*
 * Tests the SPED Contribuições tools end to end against one small January 2024 file, run through a
 * scripted Excel session that the Teste base class provides. Most tests follow the same path:
 * import the SPED text into one sheet per record type (Reg_XXXX), run a tool, then read those
 * sheets back as 1-based arrays or export the SPED text again and check it. Spreadsheets the tools
 * read (rule matrices, standard sheets, De/Para sheets) are built in the test first. The user's
 * file, folder, save and dialog answers are queued on Usuario before the tool that prompts for
 * them.
 */
using System.Globalization;
using LorleNia.Auditorias;
using LorleNia.EditorSPED;
using LorleNia.Relatorios;
using Xunit;

namespace LorleNia.Tests
{
    /// <summary>Contribuições saneamento on a small SPED Contribuições of 01/2024: an entrada NF 101 (C170 CST 50,
    /// 1000,00 -> PIS 16,50 / COFINS 76,00), a sale NF 201 (C170 CST 01, 200,00), an NFC-e 301 with a C175 (CST 01, 100,00),
    /// an F100 revenue (CST 01, 100,00), and Bloco M as filed (M100 with an M110 acréscimo of 10,00, M200, M500, M600).</summary>
    public class ContribuicoesSaneamentoTests : Teste
    {
        /// <summary>
        /// Expected in column 1 of every row the import or injection writes, so tests can compare
        /// against it and fill ID_SPED in standard sheets.
        /// </summary>
        private const string IdSped = "11222333000181_01012024_31012024_0";
        /// <summary>
        /// Bloco M is declared as filed: the M100 credit of 16,50 plus the 10,00 acréscimo gives
        /// 26,50, of which 6,60 is used, leaving 19,90. The recalculation tests expect these same
        /// figures back.
        /// </summary>
        private const string Sped = @"|0000|006|0|||01012024|31012024|EMPRESA TESTE LTDA|11222333000181|DF|5300108||00|1|
|0001|0|
|0110|1|1|1||
|0140||EMPRESA TESTE LTDA|11222333000181|DF||5300108|||
|0150|F1|FORNECEDOR UM|01058|44555666000199|||5300108||RUA A|1||CENTRO|
|0150|C1|CLIENTE UM|01058|77888999000155|||5300108||RUA B|2||CENTRO|
|0200|P1|CERVEJA|||UN|00|22030000||||18,00|
|0990|8|
|A001|0|
|A010|11222333000181|
|A990|3|
|C001|0|
|C010|11222333000181|2|
|C100|0|1|F1|55|00|1|101|53240144555666000199550010000001011000001010|10012024|10012024|1000,00|0|0|0|1000,00|9|0|0|0|1000,00|180,00|0|0|0|16,50|76,00|0|0|
|C170|1|P1||10|UN|1000,00|0|0|000|1102||1000,00|18,00|180,00|0|0|0|0|||0|0|0|50|1000,00|1,6500|||16,50|50|1000,00|7,6000|||76,00|1.1.01|
|C100|1|0|C1|55|00|1|201|53240111222333000181550010000002011000002010|20012024|20012024|200,00|0|0|0|200,00|9|0|0|0|200,00|36,00|0|0|0|3,30|15,20|0|0|
|C170|1|P1||2|UN|200,00|0|0|000|5102||200,00|18,00|36,00|0|0|0|0|||0|0|0|01|200,00|1,6500|||3,30|01|200,00|7,6000|||15,20|3.1.01|
|C100|1|0||65|00|1|301|53240111222333000181650010000003011000003010|25012024|25012024|100,00|0|0|0|100,00|9|0|0|0|0|0|0|0|0|1,65|7,60|0|0|
|C175|5102|100,00|0|01|100,00|1,6500|||1,65|01|100,00|7,6000|||7,60|3.1.01||
|C990|8|
|D001|0|
|D010|11222333000181|
|D990|3|
|F001|0|
|F010|11222333000181|
|F100|1|C1|P1|28012024|100,00|01|100,00|1,6500|1,65|01|100,00|7,6000|7,60|||3.1.01||RECEITA|
|F990|3|
|M001|0|
|M100|101|0|1000,00|1,6500|||16,50|10,00|0,00|0,00|26,50|1|6,60|19,90|
|M110|1|10,00|01||AJUSTE CREDITO|01012024|
|M200|6,60|6,60|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|
|M500|101|0|1000,00|7,6000|||76,00|0,00|0,00|0,00|76,00|1|30,40|45,60|
|M600|30,40|30,40|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|
|M990|7|
|1001|1|
|1990|2|
|9001|0|
|9900|0000|1|
|9990|3|
|9999|41|
";

        /// <summary>
        /// Reads the workbook that is active at call time, so it follows whichever workbook the
        /// last import or Open call left active.
        /// </summary>
        private dynamic Wb => App.ActiveWorkbook;
        private dynamic Aba(string nome) => Wb.Worksheets[nome];
        /// <summary>
        /// Dados returns the used range as a 1-based array: row 1 is the header and row 2 the first
        /// record, which is why tests index from [2, c].
        /// </summary>
        private object[,] Reg(string nome) => Dados(Aba(nome));
        /// <summary>
        /// pt-BR formatting keeps decimals with a comma, matching the "16,50" style strings the
        /// assertions compare. Null becomes "" rather than null.
        /// </summary>
        private static string Txt(object o) => Convert.ToString(o, new CultureInfo("pt-BR")) ?? "";
        private static double Num(object o) => LorleNia.FuncUteis.ExcelUtils.ParseDouble(Txt(o));
        /// <summary>
        /// Copies row r from column 1 to the last column into a 0-based array, so array position
        /// c-1 holds sheet column c.
        /// </summary>
        private static object[] Linha(object[,] d, int r) => Enumerable.Range(1, d.GetLength(1)).Select(c => d[r, c]).ToArray();

        /// <summary>
        /// The file must be queued before ExecutarImportacao, which takes it as the user's file
        /// choice.
        /// </summary>
        private void Importar()
        {
            Usuario.Arquivos(Arquivo("sped.txt", Sped));
            EditorSpedContribuicao.ExecutarImportacao();
        }

        /// <summary>The SPED exported by the editor, as lines.</summary>
        private List<string> Exportar()
        {
            // A fresh "saida" folder holds only this export, so Single() finds exactly the one
            // file written. A second file there would make it throw.
            string saida = Directory.CreateDirectory(Path.Combine(Pasta, "saida")).FullName;
            Usuario.Pasta(saida);
            EditorSpedContribuicao.ExecutarExportacao();
            // Read as Windows-1252 so accented text in the exported records compares equal to the
            // expected strings.
            return File.ReadAllLines(Directory.GetFiles(saida).Single(), System.Text.Encoding.GetEncoding(1252)).ToList();
        }

        /// <summary>An .xlsx written by the test: one sheet per (name, rows), cells as text.</summary>
        private string Planilha(string nome, params (string aba, string[][] linhas)[] abas)
        {
            string caminho = Path.Combine(Pasta, nome);
            dynamic wb = App.Workbooks.Add();
            for (int i = 0; i < abas.Length; i++)
            {
                // A new workbook already has a first sheet, which is reused. Later sheets are
                // added after the current last one to keep the order of abas.
                dynamic ws = i == 0 ? wb.Worksheets[1] : wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                ws.Name = abas[i].aba;
                for (int r = 0; r < abas[i].linhas.Length; r++)
                    for (int c = 0; c < abas[i].linhas[r].Length; c++)
                    {
                        // The text format is set before the value so codes such as "22030000" and
                        // "000" are stored as text and keep their leading zeros.
                        ws.Cells[r + 1, c + 1].NumberFormat = "@";
                        ws.Cells[r + 1, c + 1].Value = abas[i].linhas[r][c];
                    }
            }
            // SaveAs and Close(false) release the file so the tool under test can open it by path.
            wb.SaveAs(caminho);
            wb.Close(false);
            return caminho;
        }

        [Fact]
        public void Template_da_matriz_abre_com_LerRegras()
        {
            // Usuario.Salvar answers the save prompt of GerarTemplateMatriz, so the template lands
            // at this path.
            string caminho = Path.Combine(Pasta, "Matriz.xlsx");
            Usuario.Salvar(caminho);
            AuditoriaTributacao.GerarTemplateMatriz();

            dynamic wb = App.Workbooks.Open(caminho);
            Assert.Equal(new[] { "Regras ICMS", "Regras PIS COFINS", "Exceções CFOP" }, new[] { 1, 2, 3 }.Select(i => (string)wb.Worksheets[i].Name));
            Assert.Equal("Alíq Interna", wb.Worksheets[1].Cells[1, 20].Value);
            Assert.Equal("CST PIS", wb.Worksheets[2].Cells[1, 10].Value);
            // Fills one ICMS rule and one CFOP exception so LerRegras has one row of each to read
            // back.
            wb.Worksheets[1].Range["A2:L2"].Value = new object[] { "22030000", "", "", "CERVEJA", "", "", "ENTRADA", "", "1102", "", "000", "12" };
            wb.Worksheets[3].Range["A2:G2"].Value = new object[] { "5405", "", "", "04", "0", "04", "0" };
            wb.Save();
            wb.Close(false);

            List<AuditoriaTributacao.RegraTributaria> regras = AuditoriaTributacao.LerRegras(App, caminho);
            Assert.Equal("22030000|ENTRADA|1102|000|12", string.Join("|", regras.Select(r => $"{r.NCM}|{r.Operacao}|{r.CFOP}|{r.CST_ICMS}|{r.Aliquota_ICMS}")));
            // LerRegras also fills the static ExcecoesCFOP map keyed by CFOP, with the four values
            // of the exceptions row.
            Assert.Equal(("04", "0", "04", "0"), AuditoriaTributacao.ExcecoesCFOP["5405"]);
        }

        [Fact]
        public void Auditoria_C170_lista_divergencia_e_nova_variacao()
        {
            // The matrix has only one rule: entrada of NCM 22030000 with CST 000 at 12%.
            string matriz = Planilha("Matriz.xlsx", ("Regras ICMS", new[] {
                new[] { "NCM", "CEST", "CodProd", "Descrição", "EAN", "CNPJ", "Operação", "UF", "CFOP", "CFOP Padrão", "CST ICMS", "Alíq ICMS" },
                new[] { "22030000", "", "", "", "", "", "ENTRADA", "", "", "", "000", "12" } }));
            Importar();
            Usuario.Arquivos(matriz);
            AuditoriaTributacao.ExecutarAuditoria();

            object[,] div = Reg("Auditoria C170");
            // Header plus one divergence: NF 101's C170 carries ICMS at 18,00, so it differs from
            // the 12% rule.
            Assert.Equal(2, div.GetLength(0));
            Assert.Equal("101", Txt(div[2, 3]));
            Assert.Equal("53240144555666000199550010000001011000001010", Txt(div[2, 4]));
            Assert.Equal("Alíq ICMS (18% vs Esperada: 12%); ", div[2, 20]);
            object[,] novas = Reg("Novas Variações");
            // The sale NF 201 (CFOP 5102) matches no SAIDA rule, so it is listed as a new
            // variation with its NCM, product, operation, CFOP and CST.
            Assert.Equal(new object[] { "22030000", "P1", "SAIDA", "5102", "000" }, new[] { 1, 3, 7, 9, 11 }.Select(c => Txt(novas[2, c])));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Divergências encontradas: 1") && m.Contains("Novas Variações (Sem Regra): 1"));
        }

        [Fact]
        public void Bloco_M_recalculado_credito_de_1000_a_1_65_da_16_50()
        {
            Importar();
            // Recalculates Bloco M from the imported documents instead of keeping the M lines as
            // filed.
            ApuradorBlocoM.ExecutarApuracaoLicenciado();

            object[,] m100 = Reg("Reg_M100");
            Assert.Equal(2, m100.GetLength(0));
            // Credit: 1000,00 × 1,65% = 16,50, plus the M110 acréscimo of 10,00 = 26,50. Of that,
            // 6,60 is used against the contribution, leaving 19,90.
            Assert.Equal(new[] { "101", "1000,00", "1,6500", "16,50", "10,00", "26,50", "1", "6,60", "19,90" }, new[] { 5, 7, 8, 11, 12, 15, 16, 17, 18 }.Select(c => Txt(m100[2, c])));
            // The M110 row points at its M100 through column 3, which holds the M100's ID from
            // column 2.
            Assert.Equal(m100[2, 2], Reg("Reg_M110")[2, 3]);
            object[,] m210 = Reg("Reg_M210");
            // Revenue at CST 01 is the sale 200,00 + the NFC-e 100,00 + the F100 100,00 = 400,00,
            // and 400,00 × 1,65% = 6,60.
            Assert.Equal(new[] { "01", "400,00", "400,00", "6,60" }, new[] { 5, 6, 7, 14 }.Select(c => Txt(m210[2, c])));
            object[,] m200 = Reg("Reg_M200");
            Assert.Equal(new[] { "6,60", "6,60", "0,00", "0,00" }, new[] { 5, 6, 8, 16 }.Select(c => Txt(m200[2, c])));
            object[,] m500 = Reg("Reg_M500");
            // COFINS: 400,00 × 7,6% = 30,40 of contribution, which is deducted from the 76,00
            // credit, leaving 45,60.
            Assert.Equal(new[] { "76,00", "30,40", "45,60" }, new[] { 11, 17, 18 }.Select(c => Txt(m500[2, c])));
            Assert.Equal("30,40", Txt(Reg("Reg_M600")[2, 5]));
            // The apuração also writes the remaining PIS credit of 19,90 to the 1100 sheet.
            Assert.Equal("19,90", Txt(Reg("Reg_1100")[2, 21]));
            // The export must contain the detail records M105, M210, M505 and M610, which the
            // filed file lacks, each after its parent record.
            Assert.Equal("M001 M100 M105 M110 M200 M210 M500 M505 M600 M610 M990", string.Join(" ", Exportar().Select(l => l.Split('|')[1]).Where(r => r[0] == 'M')));
        }

        [Fact]
        public void Bloco_M_reducao_maior_que_o_credito_do_primeiro_grupo_abate_o_seguinte()
        {
            // The trailing "\n" makes the match cover the whole line, so Replace hits only the
            // entrada's C170.
            string c170 = "|C170|1|P1||10|UN|1000,00|0|0|000|1102||1000,00|18,00|180,00|0|0|0|0|||0|0|0|50|1000,00|1,6500|||16,50|50|1000,00|7,6000|||76,00|1.1.01|\n";
            // The copied C170 becomes item 2 at 0,65% (6,50), and the M110 turns into a redução
            // (indicator 0) of 20,00.
            Usuario.Arquivos(Arquivo("sped.txt", Sped.Replace(c170, c170 + c170.Replace("|C170|1|", "|C170|2|").Replace("|1,6500|||16,50|", "|0,6500|||6,50|"))
                .Replace("|M110|1|10,00|", "|M110|0|20,00|")));   // a second credit group at 0,65 and a redução of 20,00
            EditorSpedContribuicao.ExecutarImportacao();
            ApuradorBlocoM.ExecutarApuracaoLicenciado();

            object[,] m100 = Reg("Reg_M100");
            // The 20,00 redução takes all 16,50 of the first group, leaving 0,00, and the
            // remaining 3,50 comes off the second: 6,50 − 3,50 = 3,00.
            Assert.Equal(new[] { "16,50", "16,50", "0,00", "6,50", "3,50", "3,00" }, new[] { 2, 3 }.SelectMany(r => new[] { 11, 13, 15 }.Select(c => Txt(m100[r, c]))));
        }

        [Fact]
        public void Bloco_1_leva_o_saldo_do_M100_e_M500_ao_1100_e_1500()
        {
            Importar();
            ApuradorBloco1.ExecutarApuracaoBloco1Licenciado();

            object[,] r1100 = Reg("Reg_1100");
            // The 1100 row for period 012024 takes M100's 26,50, the 6,60 used and the 19,90
            // balance.
            Assert.Equal(new[] { "1100", "012024", "01", "101", "26,50", "26,50", "6,60", "19,90" }, new[] { 4, 5, 6, 8, 9, 15, 16, 21 }.Select(c => Txt(r1100[2, c])));
            // Column 3 links the 1100 to the 1001 row's ID.
            Assert.Equal(Reg("Reg_1001")[2, 2], r1100[2, 3]);
            object[,] r1500 = Reg("Reg_1500");
            Assert.Equal(new[] { "76,00", "30,40", "45,60" }, new[] { 9, 16, 21 }.Select(c => Txt(r1500[2, c])));
            // 1990 counts the Bloco 1 lines: 1001, 1100, 1500 and 1990 itself make 4.
            Assert.Equal("4", Txt(Reg("Reg_1990")[2, 5]));
        }

        [Fact]
        public void Saldos_do_SPED_anterior_entram_no_1100_e_1500()
        {
            // The previous period's 1100 leaves 60,00 (100,00 − 40,00) and its 1500 leaves 300,00
            // (460,00 − 160,00).
            string anterior = Arquivo("anterior.txt", @"|0000|006|0|||01122023|31122023|EMPRESA TESTE LTDA|11222333000181|DF|5300108||00|1|
|1001|0|
|1100|122023|01||101|100,00|0,00|100,00|0,00|0,00|0,00|100,00|40,00|0,00|0,00|0,00|0,00|60,00|
|1500|122023|01||101|460,00|0,00|460,00|0,00|0,00|0,00|460,00|160,00|0,00|0,00|0,00|0,00|300,00|
|1990|4|
|9999|5|
");
            Importar();
            Usuario.Arquivos(anterior);
            // The saldos file must be queued before this call, which receives null as its
            // argument.
            ApuradorBloco1.ImportarSaldosSpedAnterior(null);

            object[,] r1100 = Reg("Reg_1100");
            // Single() fails if the 122023 balance is missing or was brought in twice.
            var antigo = Enumerable.Range(2, r1100.GetLength(0) - 1).Single(r => Txt(r1100[r, 5]) == "122023");
            // The carried-over row is stored under the current SPED's ID_SPED, not under the
            // earlier file's.
            Assert.Equal(new[] { IdSped, "1100", "101", "100,00", "60,00", "60,00" }, new[] { 1, 4, 8, 11, 15, 21 }.Select(c => Txt(r1100[antigo, c])));
            object[,] r1500 = Reg("Reg_1500");
            Assert.Contains(Enumerable.Range(2, r1500.GetLength(0) - 1), r => Txt(r1500[r, 5]) == "122023" && Txt(r1500[r, 21]) == "300,00");
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Saldo Disponível Inicial: R$ 60,00"));
        }

        [Theory]
        [InlineData("C100", "Faltam_no_Contrib_", 86, "VL_OUT_DA", 18)]
        [InlineData("A100", "Faltam_A100_", 17, "NUM_DOC", 3)]
        [InlineData("D100", "Faltam_D100_", 37, "SUB", 10)]
        [InlineData("F100", "Faltam_F100_", 22, "VL_OPER", 9)]
        public void Planilha_padrao_traz_so_o_cabecalho(string tipo, string prefixo, int colunas, string campo, int coluna)
        {
            App.Workbooks.Add();
            // Makes the standard sheet for the given record type in the active workbook: a single
            // header row whose width and field positions depend on the type.
            GeradorPlanilhaPadrao.ExecutarGeracao(tipo);
            dynamic ws = App.ActiveSheet;
            Assert.StartsWith(prefixo, (string)ws.Name);
            object[,] d = Dados(ws);
            Assert.Equal(1, d.GetLength(0));
            Assert.Equal(colunas, d.GetLength(1));
            Assert.Equal("ID_SPED", d[1, 1]);
            Assert.Equal(campo, d[1, coluna]);
        }

        /// <summary>A standard spreadsheet made by GeradorPlanilhaPadrao, one row filled (HEADER=value;...), saved as .xlsx.</summary>
        private string PlanilhaPadrao(string tipo, string valores)
        {
            // The standard sheet is made fresh, and its header is then used to find the column for
            // each field name.
            App.Workbooks.Add();
            GeradorPlanilhaPadrao.ExecutarGeracao(tipo);
            dynamic ws = App.ActiveSheet;
            List<string> cab = Linha((object[,])Dados(ws), 1).Select(Txt).ToList();
            // ID_SPED is always filled first, tying the row to the imported SPED. Each
            // "HEADER=value" pair is split at '=' and written under the matching header in row 2.
            foreach (var par in ("ID_SPED=" + IdSped + ";" + valores).Split(';'))
                ws.Cells[2, cab.IndexOf(par.Split('=')[0]) + 1].Value = par.Split('=')[1];
            string caminho = Path.Combine(Pasta, tipo + ".xlsx");
            App.ActiveWorkbook.SaveAs(caminho);
            App.ActiveWorkbook.Close(false);
            return caminho;
        }

        /// <summary>
        /// One entrada NF-e 401 from a participant, F2, and a product, P2, that the imported SPED
        /// lacks, so injecting it must also create its 0150, 0200 and 0190 cadastros.
        /// </summary>
        private const string NotaC100 = "REG_NOTA=C100;CHV_NFE=53240133444555000166550010000004011000004010;IND_OPER=0;IND_EMIT=1;COD_PART=F2;COD_MOD=55;COD_SIT=00;SER=1;NUM_DOC=401;DT_DOC=05012024;DT_ENT=05012024;VL_DOC=505,00;IND_PGTO=0;VL_MERC=500,00;VL_OUT_DA=5,00;VL_PIS_NF=8,25;VL_COFINS_NF=38,00;VL_COFINS_ST_NF=1,00;"
                + "NOME=FORNECEDOR DOIS;COD_PAIS=01058;CNPJ=33444555000166;COD_MUN=5300108;COD_ITEM=P2;DESCR_ITEM=REFRIGERANTE;UNID_INV=UN;TIPO_ITEM=00;COD_NCM=22021000;"
                + "REG_ITEM=C170;NUM_ITEM=1;QTD=50;UNID=UN;VL_ITEM=500,00;CFOP=1102;CST_PIS=50;VL_BC_PIS=500,00;ALIQ_PIS=1,65;VL_PIS=8,25;CST_COFINS=50;VL_BC_COFINS=500,00;ALIQ_COFINS=7,6;VL_COFINS=38,00;COD_CTA=1.1.01;DESCR_UNID=UNIDADE";

        [Fact]
        public void Injecao_C100_grava_nota_itens_e_cadastros_sob_os_pais_certos()
        {
            string planilha = PlanilhaPadrao("C100", NotaC100);
            Importar();
            Usuario.Arquivos(planilha);
            InjetorContribuicoes.ExecutarInjecao();

            object[,] c100 = Reg("Reg_C100");
            // The injected note is the last C100 row.
            var nova = Linha(c100, c100.GetLength(0)).Select(Txt).ToArray();
            string idC010 = Txt(Reg("Reg_C010")[2, 2]);
            // Empty columns 20 to 22 show that no fields were filled there, and column 13's 5,00
            // comes from VL_OUT_DA.
            Assert.Equal(new[] { IdSped, idC010, "C100", "0", "1", "F2", "401", "53240133444555000166550010000004011000004010", "500,00", "", "", "", "5,00", "8,25", "38,00", "1,00" },
                new[] { 1, 3, 4, 5, 6, 7, 11, 12, 19, 20, 21, 22, 23, 29, 30, 32 }.Select(c => nova[c - 1]));
            object[,] c170 = Reg("Reg_C170");
            int u = c170.GetLength(0);
            // The new C170 is a child of the new C100: its column 3 equals the C100's ID.
            Assert.Equal(new[] { nova[1], "C170", "1", "P2", "500,00", "1102", "50", "8,25", "38,00" }, new[] { 3, 4, 5, 6, 10, 14, 28, 33, 39 }.Select(c => Txt(c170[u, c])));
            string id0140 = Txt(Reg("Reg_0140")[2, 2]);
            object[,] r0150 = Reg("Reg_0150");
            Assert.Equal(new[] { id0140, "F2", "FORNECEDOR DOIS", "33444555000166" }, new[] { 3, 5, 6, 8 }.Select(c => Txt(r0150[r0150.GetLength(0), c])));
            object[,] r0200 = Reg("Reg_0200");
            Assert.Equal(new[] { id0140, "P2", "22021000" }, new[] { 3, 5, 11 }.Select(c => Txt(r0200[r0200.GetLength(0), c])));
            // The new C100 gets a numeric ID above 410.
            Assert.True(int.Parse(nova[1]) > 410);

            var txt = Exportar();
            int c100Novo = txt.FindIndex(l => l.StartsWith("|C100|0|1|F2|55|00|1|401|"));
            // In the exported text the note must fall inside Bloco C, after the C010 and before
            // the C990, with its item on the very next line.
            Assert.True(c100Novo > txt.IndexOf("|C010|11222333000181|2|") && c100Novo < txt.FindIndex(l => l.StartsWith("|C990|")));
            Assert.StartsWith("|C170|1|P2||50|UN|500,00|", txt[c100Novo + 1]);
            Assert.True(txt.FindIndex(l => l.StartsWith("|0150|F2|FORNECEDOR DOIS|")) < txt.FindIndex(l => l.StartsWith("|0990|")));
            // The unit UN becomes a 0190 line carrying DESCR_UNID.
            Assert.Contains("|0190|UN|UNIDADE|", txt);
        }

        [Theory]
        [InlineData("A100", "IND_OPER=0;NUM_DOC=55;DT_DOC=12012024;CNPJ_PRESTADOR=33444555000166;NOME_PRESTADOR=SERVICOS LTDA;VL_DOC=300,00;CST_PIS=50;VL_BC_PIS=300,00;ALIQ_PIS=1,65;VL_PIS=4,95;CST_COFINS=50;VL_BC_COFINS=300,00;ALIQ_COFINS=7,6;VL_COFINS=22,80;NAT_BC_CRED=03",
            "Reg_A100", "Reg_A010", "|A100|0|1|CLI_33444555000166|00|||55||12012024|12012024|300,00|||300,00|4,95|300,00|22,80||||\n|A170|1|SERV_01||300,00||03|0|50|300,00|1,65|4,95|50|300,00|7,6|22,80|||")]
        [InlineData("D100", "IND_OPER=0;IND_EMIT=1;COD_PART=T1;NOME_PART=TRANSPORTADORA;CNPJ_PART=33444555000166;COD_MOD=57;COD_SIT=00;SER=1;SUB=2;NUM_DOC=77;CHV_CTE=53240133444555000166570010000000771000000770;DT_DOC=15012024;VL_DOC=200,00;VL_SERV=200,00;"
            + "CST_PIS=50;IND_NAT_FRT=2;VL_ITEM=200,00;NAT_BC_CRED=14;VL_BC_PIS=200,00;ALIQ_PIS=1,65;VL_PIS=3,30;CST_COFINS=50;IND_NAT_FRT_COFINS=2;VL_ITEM_COFINS=200,00;NAT_BC_CRED_COFINS=14;VL_BC_COFINS=200,00;ALIQ_COFINS=7,6;VL_COFINS=15,20",
            "Reg_D100", "Reg_D010", "|D100|0|1|T1|57|00|1|2|77|53240133444555000166570010000000771000000770|15012024||||200,00|||200,00||||||\n|D101|2|200,00|50|14|200,00|1,65|3,30||\n|D105|2|200,00|50|14|200,00|7,6|15,20||")]
        [InlineData("F100", "IND_OPER=0;COD_PART=F3;NOME_PART=LOCADORA;CNPJ_PART=33444555000166;COD_ITEM=S1;DESCR_ITEM=ALUGUEL;DT_OPER=31012024;VL_OPER=1000,00;CST_PIS=50;VL_BC_PIS=1000,00;ALIQ_PIS=1,65;VL_PIS=16,50;CST_COFINS=50;VL_BC_COFINS=1000,00;ALIQ_COFINS=7,6;VL_COFINS=76,00;NAT_BC_CRED=05",
            "Reg_F100", "Reg_F010", "|F100|0|F3|S1|31012024|1000,00|50|1000,00|1,65|16,50|50|1000,00|7,6|76,00|05|||||")]
        public void Injecao_A100_D100_F100_grava_sob_A010_D010_F010(string tipo, string valores, string aba, string pai, string linhas)
        {
            string planilha = PlanilhaPadrao(tipo, valores);
            Importar();
            Aba("Reg_F100").Delete(); // um SPED sem F100: as abas A100, D100 e F100 nascem na injeção
            // Two file prompts are answered, both with the same sheet.
            Usuario.Arquivos(planilha).Arquivos(planilha);
            InjetorContribuicoes.ExecutarInjecao();

            object[,] d = Reg(aba);
            Assert.Equal(Txt(Reg(pai)[2, 2]), Txt(d[d.GetLength(0), 3]));
            var txt = Exportar();
            // aba.Substring(4) drops "Reg_", giving "A100", and pai[4] is the block letter, so
            // "Reg_A010" gives "A990".
            int linha = txt.FindIndex(l => l.StartsWith("|" + aba.Substring(4) + "|"));
            Assert.True(linha > txt.FindIndex(l => l.StartsWith("|" + pai.Substring(4) + "|")) && linha < txt.FindIndex(l => l.StartsWith("|" + pai[4] + "990|")));
            // The exported record and its detail lines must match the expected text line by line,
            // in order, starting at the record.
            Assert.Equal(linhas.Split('\n'), txt.Skip(linha).Take(linhas.Split('\n').Length));
        }

        [Fact]
        public void Saneamento_corrige_o_item_casado_os_totais_e_o_Bloco_M()
        {
            // The standard C100 sheet holds nota 401, and a second sheet named "Saídas" is made
            // below as the De/Para of corrections.
            string depara = PlanilhaPadrao("C100", NotaC100); // a sheet Faltam_no_Contrib_ (nota 401 omitted) and a De/Para sheet
            dynamic wb = App.Workbooks.Open(depara);
            dynamic ws = wb.Worksheets[2];
            ws.Name = "Saídas";
            ws.Range["A1:N2"].NumberFormat = "@";
            ws.Range["A1:N1"].Value = new object[] { "Tipo", "ID_SPED", "ID_Registro", "Entrada/Saida", "NF", "Cod Produto/Serv", "CST PIS", "CST COFINS", "Base PIS", "Base COFINS", "Aliquota PIS", "Valor PIS", "Aliquota COFINS", "Valor COFINS" };
            // A rule for the sale C170 with ID_Registro 170: CST 06 with zero bases, rates and
            // values.
            ws.Range["A2:N2"].Value = new object[] { "C170", IdSped, "170", "Saída", "201", "P1", "06", "06", "0,00", "0,00", "0,00", "0,00", "0,00", "0,00" };
            wb.Save();
            wb.Close(false);
            Importar();
            // Confirms that the sale's C170 really has ID 170 before saneamento, so the rule
            // points at that row.
            Assert.Equal("170", Txt(Reg("Reg_C170")[3, 2]));
            Usuario.Arquivos(depara);
            SaneadorSpedNotas.ExecutarSaneamentoLicenciado();

            object[,] c170 = Reg("Reg_C170");
            // The entrada item (row 2) is left unchanged.
            Assert.Equal(new[] { "50", "1000,00", "16,50", "50", "76,00" }, new[] { 28, 29, 33, 34, 39 }.Select(c => Txt(c170[2, c])));
            Assert.Equal(new[] { "06", "0,00", "0,00", "06", "0,00" }, new[] { 28, 29, 33, 34, 39 }.Select(c => Txt(c170[3, c])));
            object[,] c100 = Reg("Reg_C100");
            // C100 totals per row: NF 101 16,50/76,00, NF 201 0/0 after the correction, NFC-e 301
            // 1,65/7,60, and the added NF 401 8,25/38,00.
            Assert.Equal(new[] { 16.5, 76, 0, 0, 1.65, 7.6, 8.25, 38 }, new[] { 2, 3, 4, 5 }.SelectMany(r => new[] { Num(c100[r, 29]), Num(c100[r, 30]) }));
            Assert.Equal("401", Txt(c100[5, 11]));
            // The credit base becomes 1000,00 + 500,00 = 1500,00, and the credit becomes 16,50 +
            // 8,25 = 24,75.
            Assert.Equal(new[] { "1500,00", "24,75" }, new[] { 7, 11 }.Select(c => Txt(Reg("Reg_M100")[2, c])));
            // Taxed revenue is now the NFC-e plus the F100: 200,00 × 1,65% = 3,30, and × 7,6% =
            // 15,20 for COFINS.
            Assert.Equal("3,30", Txt(Reg("Reg_M200")[2, 5]));
            Assert.Equal("15,20", Txt(Reg("Reg_M600")[2, 5]));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Regras de correção aplicadas: 1"));
        }

        [Theory]
        [InlineData("|D010|11222333000181|\n", "|D010|11222333000181|\n|D100|1|0|C1|57|00|1|||53240111222333000181570010000000011000000010|15012024||||200,00|||200,00||||||\n|D101|0|200,00|06||0|0|0||\n", "Reg_D101")]
        [InlineData("|100,00|01|100,00|1,6500|1,65|01|", "|100,00|06|100,00|1,6500|1,65|06|", "Reg_F100")]
        public void Saneamento_acusa_o_erro_de_um_item_sem_ID_SPED(string trecho, string troca, string aba)
        {
            string depara = PlanilhaPadrao("C100", NotaC100);
            // Each case adds a CST 06 saída: the first a D100/D101 after the D010, the second by
            // changing the F100's CSTs from 01 to 06.
            Usuario.Arquivos(Arquivo("sped.txt", Sped.Replace(trecho, troca)));   // a CST 06 item on a saída, its ID_SPED cleared by hand
            EditorSpedContribuicao.ExecutarImportacao();
            // Clears the ID_SPED of the first data row in the sheet that holds that item.
            Aba(aba).Cells[2, 1].ClearContents();
            Usuario.Arquivos(depara);
            SaneadorSpedNotas.ExecutarSaneamentoLicenciado();
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Ocorreu um erro no Saneamento"));
        }

        [Fact]
        public void Exporta_as_correcoes_da_auditoria_De_Para_no_formato_do_Saneador()
        {
            // A PIS/COFINS rule sends sales of NCM 22030000 to CST 06 at 0%. The ICMS sheet has
            // only its header.
            string matriz = Planilha("Matriz.xlsx", ("Regras ICMS", new[] { new[] { "NCM" } }), ("Regras PIS COFINS", new[] {
                new[] { "NCM", "CEST", "CodProd", "Descrição", "EAN", "CNPJ", "Operação", "UF", "CFOP", "CST PIS", "Alíq PIS", "CST COFINS", "Alíq COFINS", "Obs" },
                new[] { "22030000", "", "", "", "", "", "Saída", "", "", "06", "0", "06", "0", "" } }));
            Importar();
            // Yes answers the dialog that RelatorioNotasContribuicoes shows, and the matrix
            // answers its file prompt.
            Usuario.Responder(System.Windows.Forms.DialogResult.Yes).Arquivos(matriz);
            RelatorioNotasContribuicoes.Executar(); // 7.1.3: abas Entradas / Saídas com o Status Auditoria
            string caminho = Path.Combine(Pasta, "DePara_Correcoes.xlsx");
            Usuario.Salvar(caminho);
            // Reads the Entradas/Saídas sheets built by the report and writes them in the layout
            // that the Saneador's De/Para reads.
            ExportadorDeParaCorrecoes.Executar();

            dynamic wb = App.Workbooks.Open(caminho);
            object[,] d = Dados(wb.Worksheets[1]);
            Assert.Equal(new[] { "Tipo", "ID_SPED", "ID_Registro", "Entrada/Saida", "NF", "Cod Produto/Serv", "CST PIS", "CST COFINS", "Base PIS", "Base COFINS", "Aliquota PIS", "Valor PIS", "Aliquota COFINS", "Valor COFINS" }, Linha(d, 1));
            // Bases: 1000,00 − 180,00 of ICMS = 820,00, giving 13,53 of PIS at 1,65% and 62,32 of
            // COFINS at 7,6%. The sale is 200,00 − 36,00 = 164,00, while the F100 with no ICMS
            // stays at 100,00. Both sales are moved to CST 06 at zero.
            Assert.Equal(new[] { "C170|" + IdSped + "|150|Entrada|101|P1|50|50|820|820|1,65|13,53|7,6|62,32", "C170|" + IdSped + "|170|Saída|201|P1|06|06|164|164|0|0|0|0",
                "F100|" + IdSped + "|260|Saída||P1|06|06|100|100|0|0|0|0" }, Enumerable.Range(2, d.GetLength(0) - 1).Select(r => string.Join("|", Linha(d, r).Select(Txt))));
        }
    }
}
