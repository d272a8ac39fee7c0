/*
 * Tests the add-in's ribbon. The first test checks that each callback named in the ribbon XML has
 * a public instance method on RibbonController with the return and parameter types Excel calls.
 * The second test clicks controls on an unlicensed add-in and checks the messages the user sees.
 * The third test runs the sample host end to end and checks its printed output. All three rely on
 * the Teste base class for the pt-BR culture, closed workbooks and the recording Usuario.
 */
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;
using ExcelHost;
using LorleNia.Licenciamento;
using LorleNia.UI;
using Xunit;

namespace LorleNia.Tests
{
    public class RibbonTests : Teste
    {
        [Fact]
        public void Cada_callback_do_XML_da_faixa_existe_com_a_assinatura_que_o_Excel_chama()
        {
            var xml = XDocument.Parse(new RibbonController().GetCustomUI("Microsoft.Excel.Workbook"));
            // Maps each callback attribute name to the signature Excel invokes it with; attributes
            // not in this map, such as id or label, are ignored.
            var esperado = new Dictionary<string, (Type Retorno, Type[] Parametros)>
            {
                ["onAction"] = (typeof(void), new[] { typeof(IRibbonControl) }),
                ["onChange"] = (typeof(void), new[] { typeof(IRibbonControl), typeof(string) }),
                ["getImage"] = (typeof(System.Drawing.Bitmap), new[] { typeof(IRibbonControl) }),
                ["getScreentip"] = (typeof(string), new[] { typeof(IRibbonControl) }),
                ["getSupertip"] = (typeof(string), new[] { typeof(IRibbonControl) }),
                ["getText"] = (typeof(string), new[] { typeof(IRibbonControl) }),
                ["onLoad"] = (typeof(void), new[] { typeof(IRibbonUI) }),
            };
            var callbacks = xml.Descendants().SelectMany(e => e.Attributes()).Where(a => esperado.ContainsKey(a.Name.LocalName)).ToList();
            // Guards against a near-empty or wrongly parsed XML passing trivially when the loop
            // below has nothing to check.
            Assert.True(callbacks.Count > 140);
            foreach (var a in callbacks)
            {
                var (retorno, parametros) = esperado[a.Name.LocalName];
                // Lookup needs exact parameter types, so a same-named overload with other
                // parameters yields null and fails the assertion, whose message spells out the
                // expected signature.
                var m = typeof(RibbonController).GetMethod(a.Value, BindingFlags.Public | BindingFlags.Instance, null, parametros, null);
                Assert.True(m != null && m.ReturnType == retorno, $"{a.Name.LocalName}='{a.Value}' sem método {retorno.Name} {a.Value}({string.Join(", ", parametros.Select(p => p.Name))})");
            }
        }

        [Fact]
        public void Versao_mostra_a_versao_e_um_job_sem_licenca_e_recusado()
        {
            LicenseManager.Inicializar();
            var faixa = new Faixa(new RibbonController());
            faixa.Clicar("btnVersao");
            faixa.Clicar("btnImportarSped");
            faixa.Alterar("edIrAba", "Reg_C170");
            // Index 0 requires the version text to be the first message recorded, before any
            // licence refusals.
            Assert.Equal("Sobre: LorleNia - Suplemento\nVersão 1.0.1\nAmbiente de Produção.", Usuario.Mensagens[0]);
            // Two refusals match the two actions after the version click: the import button and
            // the sheet edit box.
            Assert.Equal(2, Usuario.Mensagens.Count(m => m.Contains("não está licenciado")));
            Assert.Equal(0, App.Workbooks.Count);
        }

        [Fact]
        public void Host_de_exemplo_abre_o_suplemento_lista_a_faixa_e_clica_os_controles()
        {
            var saida = new StringWriter();
            Environment.SetEnvironmentVariable("LORLENIA_LICENCA_URL", null); // the host starts the licence stand-in
            // The Usuario is primed to type a key into txtChave, and the test expects that key to
            // be refused.
            Programa.Executar(new[] { "btnVersao", "btnAtivarLicenca" }, saida, Usuario.Preencher("txtChave", "CHAVE-QUALQUER"));
            string texto = saida.ToString();
            Assert.Contains("AutoOpen: LorleNia.AddInEntry ok", texto);
            Assert.Contains("tab tabLorleNia \"LorleNia\"", texto);
            Assert.Contains("menu menuSPED \"1. SPED Fiscal\" [ícone 32x32]", texto);
            Assert.Contains("button btnImportarSped \"1.1.1 Importar SPED Fiscal\"", texto);
            Assert.Contains("editBox edIrAba", texto);
            Assert.Contains("AutoClose: ok", texto);
            Assert.Contains(Usuario.Mensagens, m => m.StartsWith("Sobre: LorleNia"));
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Licença recusada"));
        }
    }
}
