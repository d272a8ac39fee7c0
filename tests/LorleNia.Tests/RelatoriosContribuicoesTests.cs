using System.Windows.Forms;
using LorleNia.Auditorias;
using LorleNia.EditorSPED;
using LorleNia.ImportadorXML;
using LorleNia.Relatorios;
using Xunit;

namespace LorleNia.Tests
{
    public class RelatoriosContribuicoesTests : Teste
    {
        // SPED Contribuições de jan/2024: PIS a recolher 49,50, COFINS 228,00, créditos 33,00 / 152,00.
        private const string Sped = @"|0000|006|0|||01012024|31012024|EMPRESA TESTE LTDA|12345678000195|SP|3550308||00|2|
|0001|0|
|0110|1|1|1||
|0150|P1|FORNECEDOR A|01058|11222333000181||||||||
|0200|IT1|PRODUTO UM|||UN|00|22030000|||||
|A001|0|
|A100|0|1|P1|00|||55||15012024|15012024|500,00|1|0|500,00|8,25|500,00|38,00|0|0|0|
|A170|1|IT1|SERVICO|500,00|0|03|0|50|500,00|1,65|8,25|50|500,00|7,6|38,00|1.1.01||
|C001|0|
|C100|0|1|P1|55|00|1|123|35240111222333000181550010000001231000001234|10012024|10012024|1000,00|0|0|0|1000,00|9|0|0|0|1000,00|180,00|0|0|0|16,50|76,00|0|0|
|C170|1|IT1|PRODUTO UM|10|UN|1000,00|0|0|000|1102||1000,00|18,00|180,00|0|0|0|0|||0|0|0|50|1000,00|1,65|||16,50|50|1000,00|7,6|||76,00|1.1.01|
|D001|0|
|D100|0|1|P1|57|00|1||77|35240111222333000181570010000000771000000777|12012024|12012024|0||200,00|0|1|200,00|200,00|24,00|0||1.1.01|
|D101|0|200,00|50|03|200,00|1,65|3,30|1.1.01|
|D105|0|200,00|50|03|200,00|7,6|15,20|1.1.01|
|F001|0|
|F100|0|P1||20012024|300,00|50|300,00|1,65|4,95|50|300,00|7,6|22,80|13|0|1.1.01||ALUGUEL|
|F600|03|25012024|1000,00|46,50|5952|0|11222333000181|6,50|30,00|0|
|M001|0|
|M100|101|0|2000,00|1,65|||33,00|0|0|0|33,00|0|33,00|0|
|M105|01|50|2000,00|0|2000,00|2000,00||||
|M110|1|5,00|06|DOC1|ESTORNO PIS|31012024|
|M200|82,50|33,00|0|49,50|0|0|49,50|0|0|0|0|49,50|
|M210|01|5000,00|5000,00|0|0|5000,00|1,65|||82,50|0|0|0|0|82,50|
|M500|101|0|2000,00|7,6|||152,00|0|0|0|152,00|0|152,00|0|
|M505|01|50|2000,00|0|2000,00|2000,00||||
|M510|1|10,00|06|DOC2|ESTORNO COFINS|31012024|
|M600|380,00|152,00|0|228,00|0|0|228,00|0|0|0|0|228,00|
|M610|01|5000,00|5000,00|0|0|5000,00|7,6|||380,00|0|0|0|0|380,00|
|1001|0|
|1100|122023|01||101|100,00|0|100,00|0|0|0|100,00|0|0|0|0|0|100,00|
|1500|122023|01||101|460,00|0|460,00|0|0|0|460,00|0|0|0|0|0|460,00|
|9999|33|
";

        private static object Celula(dynamic ws, int r, int c) => ws.Cells[r, c].Value;

        [Fact]
        public void Resumo_da_planilha_importada_mostra_M200_creditos_e_ajustes()
        {
            Usuario.Arquivos(Arquivo("sped.txt", Sped), Arquivo("retificadora.txt", Sped.Replace("|0000|006|0|", "|0000|006|1|")));   // same CNPJ and period twice
            EditorSpedContribuicao.ExecutarImportacao();
            rSpedContribuicoes.ExecutarImportacao();

            dynamic ws = App.ActiveWorkbook.Worksheets[1];
            Assert.Equal("12345678000195_01012024-3101202", ws.Name);
            Assert.Equal(49.5, Celula(ws, 5, 1));   // card PIS a recolher (M200)
            Assert.Equal(228.0, Celula(ws, 5, 3));  // card COFINS a recolher (M600)
            Assert.Equal(33.0, Celula(ws, 5, 5));   // card crédito PIS disponível (M100)
            Assert.Equal(152.0, Celula(ws, 5, 7));  // card crédito COFINS disponível (M500)
            var texto = string.Join("|", Enumerable.Range(1, 60).Select(r => $"{Celula(ws, r, 1)};{Celula(ws, r, 2)};{Celula(ws, r, 4)};{Celula(ws, r, 8)}"));
            Assert.Contains("1;50;0;33", texto);             // M105: nat. 01, CST 50, alíquota do M100 1,65 -> 33,00
            Assert.Contains("1;06;5;", texto);               // M110: ajuste de 5,00
            Assert.Equal("12345678000195_01012024-3101(2)", App.ActiveWorkbook.Worksheets[2].Name);
            Assert.Contains("Regime de apuração;Não Cumulativo", texto);   // 0110
            Assert.Contains("Valor apurado para recolhimento (TOTAL LÍQUIDO);49,5", texto);
            Assert.Contains("Relatório de Apuração PIS/COFINS gerado com sucesso!", Usuario.Mensagens.Last());
        }

        [Fact]
        public void Resumo_em_lote_TXT_uma_aba_por_arquivo()
        {
            string a = Arquivo("jan.txt", Sped), b = Arquivo("fev.txt", Sped.Replace("01012024|31012024", "01022024|29022024").Replace("|49,50|\n", "|10,00|\n"));
            Usuario.Arquivos(a, b);
            rSpedContribuicoes.ExecutarImportacaoTxt();

            dynamic jan = App.ActiveWorkbook.Worksheets["jan"], fev = App.ActiveWorkbook.Worksheets["fev"];
            Assert.Contains("jan.txt (Original) | Período: 01/01/2024 a 31/01/2024", (string)Celula(jan, 2, 1));
            Assert.Equal(49.5, Celula(jan, 5, 1));
            Assert.Equal(10.0, Celula(fev, 5, 1));
            Assert.Equal(33.0, Celula(jan, 5, 5));   // crédito PIS disponível (M100)
            Assert.Equal(460.0, Celula(jan, 8, 5));  // saldo credor COFINS (1500)
            Assert.Equal("(+) Total Não Cumulativo", Celula(jan, 11, 1));
            Assert.Equal(82.5, Celula(jan, 11, 8));
            var m110 = Enumerable.Range(30, 20).First(r => Equals(Celula(jan, r, 2), "06"));
            Assert.Equal(5.0, Celula(jan, m110, 4));
            Assert.Equal("ESTORNO PIS", Celula(jan, m110, 9));
        }

        [Fact]
        public void Diagnostico_da_cada_arquivo_numeros_e_parecer()
        {
            string consolidado = Arquivo("consolidado.txt", "|0000|006|1|||01022024|29022024|OUTRA SA|99888777000166|SP|3550308||00|2|\n|0110|2|||1|\n|F550|1000,00|01|0|1000,00|0,65|6,50|01|0|1000,00|3|30,00|55|5102|||\n|M200|0|0|0|0|0|0|0|6,50|0|0|6,50|6,50|\n");
            Usuario.Arquivos(Arquivo("detalhado.txt", Sped), consolidado);
            DiagnosticoSpedContribuicoes.ExecutarLicenciado();

            dynamic ws = App.ActiveWorkbook.Worksheets["Diagnostico_SPED_Contrib"];
            var linha = Enumerable.Range(4, 33).ToDictionary(r => Convert.ToString(Celula(ws, r, 1)) ?? "", r => r);
            Assert.Equal("detalhado.txt", Celula(ws, 4, 2));
            Assert.Equal("Original", Celula(ws, linha["TipoEscrituracao"], 2));
            Assert.Equal("Retificadora", Celula(ws, linha["TipoEscrituracao"], 3));
            Assert.Equal(1.0, Celula(ws, linha["QtdC100Entradas"], 2));
            Assert.Equal(1000.0, Celula(ws, linha["ValorC100Entradas"], 2));
            Assert.Equal(36.5, Celula(ws, linha["ValorF600_Retido"], 2));
            Assert.Equal(49.5, Celula(ws, linha["TotalRecolherPIS_M200"], 2));
            Assert.Equal("🟢 100% Auditável no SPED", Celula(ws, linha["ParecerViabilidade"], 2));
            Assert.Equal("🔴 Inviável só com SPED", Celula(ws, linha["ParecerViabilidade"], 3));
            Assert.Equal(185.0, Celula(ws, 2, 3));   // card: créditos PIS + COFINS
        }

        [Fact]
        public void Extrato_escreve_as_linhas_de_cada_grupo()
        {
            Usuario.Arquivos(Arquivo("sped.txt", Sped));
            ExtratoEntradasSaidasContrib.ExecutarLicenciado();

            dynamic wb = App.ActiveWorkbook;
            var nomes = new List<string>();
            foreach (dynamic s in wb.Worksheets) nomes.Add((string)s.Name);
            Assert.Equal(new[] { "C100_C170", "A100_A170", "D100_D500_Transportes", "F100_Demais_Docs", "F600_Retencoes" }, nomes);

            object[,] c170 = Dados(wb.Worksheets["C100_C170"]);
            var col = Enumerable.Range(1, c170.GetLength(1)).ToDictionary(c => (string)c170[1, c], c => c);
            Assert.Equal("Entrada", c170[2, col["ENTRADA_SAIDA"]]);
            Assert.Equal("FORNECEDOR A", c170[2, col["NOME_PART"]]);
            Assert.Equal("PRODUTO UM", c170[2, col["DESC_MERCADORIA"]]);
            Assert.Equal(16.5, c170[2, col["VL_PIS"]]);
            Assert.Equal(new DateTime(2024, 1, 10), c170[2, col["DT_DOC"]]);
            object[,] a170 = Dados(wb.Worksheets["A100_A170"]);
            Assert.Equal("03", a170[2, Enumerable.Range(1, a170.GetLength(1)).First(c => Equals(a170[1, c], "NAT_BC_CRED"))]);

            object[,] f600 = Dados(wb.Worksheets["F600_Retencoes"]);
            var cf = Enumerable.Range(1, f600.GetLength(1)).ToDictionary(c => (string)f600[1, c], c => c);
            Assert.Equal("5952", f600[2, cf["COD_REC"]]);
            Assert.Equal("0", f600[2, cf["IND_NAT_REC"]]);
            Assert.Equal("11222333000181", f600[2, cf["CNPJ_CPF_PART"]]);
            Assert.Equal("FORNECEDOR A", f600[2, cf["NOME_PART"]]);
            Assert.Equal(6.5, f600[2, cf["VL_RET_PIS"]]);
            Assert.Equal(30.0, f600[2, cf["VL_RET_COFINS"]]);
        }

        [Fact]
        public void Painel_de_teses_compara_originais_e_corrigidos()
        {
            string orig = Arquivo("orig/jan.txt", Sped);
            string corr = Arquivo("corr/jan.txt", Sped.Replace("|49,50|\n", "|20,00|\n").Replace("|228,00|\n", "|100,00|\n"));
            App.Workbooks.Add();
            Usuario.Arquivos(orig).Arquivos(corr);
            ComparativoTesesPisCofins.Executar();

            dynamic ws = App.ActiveWorkbook.Worksheets["Comparativo_Original_Corrigido"];
            Assert.Equal("12345678000195", Celula(ws, 5, 1));
            Assert.Equal("01/2024", Celula(ws, 5, 3));
            Assert.Equal(new object[] { 49.5, 20.0, 29.5, 228.0, 100.0, 128.0 }, Enumerable.Range(4, 6).Select(c => Celula(ws, 5, c)));
            Assert.Equal(157.5, Celula(ws, 6, 13)); // TOTAL: economia PIS + COFINS
        }

        [Fact]
        public void Apuracao_ajustada_acrescenta_os_valores_da_regra_PIS_COFINS()
        {
            string regras = Path.Combine(Pasta, "matriz.xlsx");
            dynamic m = App.Workbooks.Add();
            dynamic pis = m.Worksheets.Add(After: m.Worksheets[1]);
            string[] cab = { "NCM", "CEST", "Cód. Produto", "Descrição", "Origem", "CNPJ", "Operação", "UF", "CFOP", "CST PIS", "Alíq. PIS", "CST COFINS", "Alíq. COFINS" };
            string[] regra = { "22030000", "", "", "CERVEJA", "", "", "ENTRADA", "", "", "50", "1,65", "50", "7,6" };
            for (int c = 0; c < cab.Length; c++) { pis.Cells[1, c + 1].Value = cab[c]; pis.Cells[2, c + 1].Value = "'" + regra[c]; }
            m.SaveAs(regras);
            m.Close(false);

            // NF-e de compra (item IT1, NCM 22030000: produto 1000,00 + frete 50,00, ICMS 180,00) importada pelo importador XML.
            string chave = "35240111222333000181550010000001231000001234";
            Arquivo("xml/nfe123.xml", $@"<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><NFe><infNFe Id=""NFe{chave}"" versao=""4.00"">
<ide><natOp>Venda</natOp><mod>55</mod><serie>1</serie><nNF>123</nNF><dhEmi>2024-01-10T10:00:00-03:00</dhEmi><tpNF>1</tpNF><finNFe>1</finNFe></ide>
<emit><CNPJ>11222333000181</CNPJ><xNome>FORNECEDOR A</xNome><enderEmit><cMun>3550308</cMun><UF>SP</UF></enderEmit><IE>111</IE></emit>
<dest><CNPJ>12345678000195</CNPJ><xNome>EMPRESA TESTE</xNome><enderDest><cMun>3550308</cMun><UF>SP</UF></enderDest><indIEDest>1</indIEDest><IE>222</IE></dest>
<det nItem=""1""><prod><cProd>IT1</cProd><cEAN>SEM GTIN</cEAN><xProd>CERVEJA</xProd><NCM>22030000</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>10.0000</qCom><vUnCom>100.00</vUnCom><vProd>1000.00</vProd><vFrete>50.00</vFrete></prod>
<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>1050.00</vBC><pICMS>18.00</pICMS><vICMS>180.00</vICMS></ICMS00></ICMS></imposto></det>
<det nItem=""2""><prod><cProd>IT2</cProd><cEAN>SEM GTIN</cEAN><xProd>OUTRO</xProd><NCM>99999999</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>200.00</vUnCom><vProd>200.00</vProd></prod>
<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>0.00</vBC><pICMS>0.00</pICMS><vICMS>0.00</vICMS></ICMS00></ICMS></imposto></det>
<total><ICMSTot><vProd>1200.00</vProd><vICMS>180.00</vICMS><vNF>1250.00</vNF></ICMSTot></total></infNFe></NFe><protNFe versao=""4.00""><infProt><chNFe>{chave}</chNFe><cStat>100</cStat></infProt></protNFe></nfeProc>");
            Usuario.Pasta(Path.Combine(Pasta, "xml")).Preencher("txtInput", "12345678000195");
            XmlNFe.ExecutarImportacaoNFe();
            dynamic ws = App.ActiveWorkbook.Worksheets["NFe_Entradas"];
            int fim = Dados(ws).GetLength(1);

            Usuario.Arquivos(regras);
            CruzamentoEFDContribuicoes.ExecutarApuracaoAjustadaLicenciado();

            Assert.Equal("CST PIS/COFINS Esperado", Celula(ws, 1, fim + 1));
            int it1 = Celula(ws, 2, 20).Equals("IT1") ? 2 : 3, it2 = 5 - it1;
            Assert.Equal(new object[] { 50.0, 1.65, 7.6, 870.0, 14.36, 66.12 }, Enumerable.Range(fim + 1, 6).Select(c => Celula(ws, it1, c) is double v ? Math.Round(v, 2) : Celula(ws, it1, c)));
            Assert.Null(Celula(ws, it2, fim + 1));   // sem regra para o NCM 99999999
            Assert.Equal(200.0, Celula(ws, it2, fim + 4));
            Assert.Equal(0.0, Celula(ws, it2, fim + 5));
        }

        [Fact]
        public void Extrator_DCTF_lista_debitos_e_pagamentos()
        {
            string R(string reg, string grupo, string receita, long centavos, int pos) =>
                (reg + "12345678000195" + "202401").PadRight(32) + grupo + receita.PadRight(6) + new string(' ', pos - 40) + centavos.ToString("D14");
            string dctf = Arquivo("dctf.dec", string.Join("\n",
                "DCTFM".PadRight(21) + "12345678000195" + "    " + "EMPRESA TESTE LTDA – FILIAL".PadRight(60),
                R("R10", "06", "810901", 4950, 70), R("R10", "07", "217201", 22800, 70), R("R11", "06", "810901", 4950, 163)));
            Usuario.Arquivos(dctf);
            LeitorDCTF.LerDCTF();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Extrato_DCTF"]);
            Assert.Equal(4, d.GetLength(0));
            Assert.Equal(new object[] { "dctf.dec", "EMPRESA TESTE LTDA – FILIAL", "12345678000195", "01/2024", "Débito Apurado", "Débito", "PIS/PASEP", "810901", 49.5 },
                Enumerable.Range(1, 9).Select(c => d[2, c]));
            Assert.Equal("COFINS", d[3, 7]);
            Assert.Equal(228.0, d[3, 9]);
            Assert.Equal("Pagamento com DARF", d[4, 5]);
        }
    }
}
