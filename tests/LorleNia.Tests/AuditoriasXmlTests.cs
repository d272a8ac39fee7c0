using System.Windows.Forms;
using LorleNia.Auditorias;
using Xunit;

namespace LorleNia.Tests
{
    public class AuditoriasXmlTests : Teste
    {
        const string Eu = "11111111000191", Forn = "22222222000191", Cli = "33333333000191";

        static string Chave(int n) => "35240111111111000191550010" + n.ToString("D9") + "100000000";

        // NF-e autorizada; itens: (cProd, NCM, CFOP, vProd, CST ICMS, pICMS, CST PIS, pPIS, pCOFINS)
        string Nfe(int n, string tpNF, string emit, string dest, params (string cod, string ncm, string cfop, double v, string cst, double pIcms, string cstPis, double pPis, double pCof)[] itens)
        {
            string F(double d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var dets = string.Concat(itens.Select((i, k) =>
                $"<det nItem=\"{k + 1}\"><prod><cProd>{i.cod}</cProd><cEAN>SEM GTIN</cEAN><xProd>PRODUTO {i.cod}</xProd><NCM>{i.ncm}</NCM><CFOP>{i.cfop}</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>{F(i.v)}</vUnCom><vProd>{F(i.v)}</vProd></prod>" +
                $"<imposto><ICMS><ICMS{i.cst}><orig>0</orig><CST>{i.cst}</CST><vBC>{F(i.v)}</vBC><pICMS>{F(i.pIcms)}</pICMS><vICMS>{F(i.v * i.pIcms / 100)}</vICMS></ICMS{i.cst}></ICMS>" +
                $"<PIS><PISAliq><CST>{i.cstPis}</CST><vBC>{F(i.v)}</vBC><pPIS>{F(i.pPis)}</pPIS><vPIS>{F(i.v * i.pPis / 100)}</vPIS></PISAliq></PIS>" +
                $"<COFINS><COFINSAliq><CST>{i.cstPis}</CST><vBC>{F(i.v)}</vBC><pCOFINS>{F(i.pCof)}</pCOFINS><vCOFINS>{F(i.v * i.pCof / 100)}</vCOFINS></COFINSAliq></COFINS></imposto></det>"));
            double tot = itens.Sum(i => i.v), icms = itens.Sum(i => i.v * i.pIcms / 100);
            return Arquivo($"xml/nfe{n}.xml",
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{Chave(n)}\" versao=\"4.00\">" +
                $"<ide><natOp>VENDA</natOp><serie>1</serie><nNF>{n}</nNF><dhEmi>2024-01-15T10:00:00-03:00</dhEmi><dhSaiEnt>2024-01-15T10:00:00-03:00</dhSaiEnt><tpNF>{tpNF}</tpNF><finNFe>1</finNFe></ide>" +
                $"<emit><CNPJ>{emit}</CNPJ><IE>111</IE><enderEmit><cMun>3550308</cMun><UF>SP</UF></enderEmit></emit>" +
                $"<dest><CNPJ>{dest}</CNPJ><IE>222</IE><enderDest><cMun>3550308</cMun><UF>SP</UF></enderDest><indIEDest>1</indIEDest></dest>{dets}" +
                $"<total><ICMSTot><vBC>{F(tot)}</vBC><vICMS>{F(icms)}</vICMS><vBCST>0.00</vBCST><vST>0.00</vST><vProd>{F(tot)}</vProd><vIPI>0.00</vIPI><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS><vNF>{F(tot)}</vNF></ICMSTot></total>" +
                $"</infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>{Chave(n)}</chNFe><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>", "utf-8");
        }

        static object Celula(dynamic ws, int r, int c) => ws.Cells[r, c].Value;

        [Fact]
        public void XmlNaoEscriturado_lista_as_notas_fora_do_SPED()
        {
            string sped = Arquivo("sped.txt",
                $"|0000|017|0|01012024|31012024|EMPRESA TESTE|{Eu}||SP|111|3550308|||A|1|\n" +
                $"|C100|0|1|F1|55|00|1|1|{Chave(1)}|15012024|15012024|100,00|0|0|0|100,00|9|0|0|0|100,00|18,00|0|0|0|0|0|0|0|\n" +
                "|9999|3|\n");
            Nfe(1, "1", Forn, Eu, ("P1", "22030000", "5102", 100, "00", 18, "01", 1.65, 7.6));
            Nfe(2, "1", Forn, Eu, ("P2", "22030000", "5102", 50, "00", 18, "01", 1.65, 7.6));
            Nfe(3, "1", Eu, Cli, ("P3", "22030000", "5102", 70, "00", 18, "01", 1.65, 7.6));
            Usuario.Arquivos(sped).Pasta(Path.Combine(Pasta, "xml")).Responder(DialogResult.No);

            CruzamentoSpedXml.ExecutarAuditoriaXmlNaoEscriturado();

            dynamic wb = App.ActiveWorkbook;
            Assert.Equal(Chave(2), Celula(wb.Worksheets["XML_Omitidos_Entradas"], 2, 1));
            Assert.Null(Celula(wb.Worksheets["XML_Omitidos_Entradas"], 3, 1));
            Assert.Equal(Chave(3), Celula(wb.Worksheets["XML_Omitidos_Saidas"], 2, 1));
            Assert.Equal(70.0, Celula(wb.Worksheets["XML_Omitidos_Saidas"], 2, 27));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Entradas Omitidas: 1") && m.Contains("Saídas Omitidas: 1"));
        }
    }
}
