using System.ComponentModel;
using System.Windows.Forms;
using LorleNia.Auditorias;
using Xunit;

namespace LorleNia.Tests
{
    public class EcdTests : Teste
    {
        // Plano: 1 (S) > 1.1 (S) > 1.1.2, 1.1.10; 1 > 1.10; 4 (S) > 4.1. Jan e fev/2024, 1.1.2 em dois centros de custo.
        private const string Ecd = @"|0000|LECD|01012024|29022024|EMPRESA TESTE LTDA|12345678000195|SP|111222333|3550308|IM123||0|0|1|
|I010|G|9.00|
|I030|TERMO DE ABERTURA|1|LIVRO DIARIO GERAL|100|EMPRESA TESTE LTDA|35200000000|12345678000195|01012020||SAO PAULO|31122024|
|I050|01012020|01|S|1|1||ATIVO|
|I050|01012020|01|S|2|1.1|1|ATIVO CIRCULANTE|
|I050|01012020|01|A|3|1.1.2|1.1|ESTOQUES|
|I051||1.01.03.01|
|I050|01012020|01|A|3|1.1.10|1.1|CLIENTES|
|I050|01012020|01|A|2|1.10|1|CAIXA|
|I050|01012020|04|S|1|4||RESULTADO|
|I050|01012020|04|A|2|4.1|4|CUSTO DAS MERCADORIAS|
|I075|01|COMPRA DE MERCADORIAS|
|I150|01012024|31012024|
|I155|1.1.2|CC1|600,00|D|0,00|0,00|600,00|D|
|I155|1.1.2|CC2|400,00|D|0,00|0,00|400,00|D|
|I155|1.1.10||300,00|D|0,00|100,00|200,00|D|
|I155|1.10||1000,00|D|100,00|500,00|600,00|D|
|I155|4.1||0,00|D|500,00|0,00|500,00|D|
|I150|01022024|29022024|
|I155|1.1.2|CC1|600,00|D|0,00|200,00|400,00|D|
|I155|1.1.2|CC2|400,00|D|0,00|0,00|400,00|D|
|I155|1.1.10||200,00|D|0,00|0,00|200,00|D|
|I155|1.10||600,00|D|0,00|0,00|600,00|D|
|I155|4.1||500,00|D|200,00|0,00|700,00|D|
|I200|1|10012024|500,00|N|
|I250|4.1||500,00|D|NF123|01|NF 123||
|I250|1.10||500,00|C|NF123||PAGAMENTO||
|I200|2|20012024|100,00|N|
|I250|1.10||100,00|D|||RECEBIMENTO CLIENTE||
|I250|1.1.10||100,00|C|||RECEBIMENTO CLIENTE||
|I200|3|05022024|200,00|N|
|I250|4.1||200,00|D|||BAIXA ESTOQUE||
|I250|1.1.2||200,00|C|||BAIXA ESTOQUE||
|9999|30|
";

        private string ArquivoEcd() => Arquivo("ecd.txt", Ecd);

        private static object[,] Linha(dynamic ws, int linha, int colunas) => (object[,])ws.Range[ws.Cells[linha, 1], ws.Cells[linha, colunas]].Value;

        // Linha (1-based) da planilha cujo valor na coluna dada é o texto procurado.
        private static int Achar(object[,] d, int coluna, string valor)
        {
            for (int r = 1; r <= d.GetLength(0); r++) if (Convert.ToString(d[r, coluna]) == valor) return r;
            throw new Xunit.Sdk.XunitException($"'{valor}' não encontrado na coluna {coluna}");
        }

        [Fact]
        public void PlanoContas_lista_as_contas_com_tipo_e_conta_referencial()
        {
            Usuario.Arquivos(ArquivoEcd());
            PlanoContasECD.ExecutarLicenciado();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Plano de Contas ECD"]);
            Assert.Equal("COD_CTA", d[7, 1]);
            Assert.Equal(new object[] { "1.1.2", "1.1", 3.0, "Analítica", "01 - Ativo", "ESTOQUES", "1.01.03.01", new DateTime(2020, 1, 1) },
                Enumerable.Range(1, 8).Select(c => d[Achar(d, 1, "1.1.2"), c]));
            Assert.Equal("Sintética", d[Achar(d, 1, "4"), 4]);
            Assert.Equal(7, Enumerable.Range(8, d.GetLength(0) - 7).Count(r => d[r, 1] != null));
            Assert.Equal(1.0, d[5, 7]);   // card COM CTA REFERENCIAL: only 1.1.2 has an I051
        }

        [Fact]
        public void Balancete_soma_os_I155_e_sobe_as_analiticas_para_as_sinteticas()
        {
            Usuario.Arquivos(ArquivoEcd());
            BalanceteECD.ExecutarLicenciado();

            dynamic ws = App.ActiveWorkbook.Worksheets[1];
            object[,] d = Dados(ws);
            Assert.Contains("CNPJ: 12.345.678/0001-95", (string)d[2, 1]);
            Assert.Equal("ANALISAR_CREDITO", d[7, 1]);
            // conta -> (débitos, créditos) dos dois meses
            Assert.Equal((0.0, 200.0), ((double)d[Achar(d, 2, "1.1.2"), 8], (double)d[Achar(d, 2, "1.1.2"), 9]));
            Assert.Equal((0.0, 300.0), ((double)d[Achar(d, 2, "1.1"), 8], (double)d[Achar(d, 2, "1.1"), 9]));
            Assert.Equal((100.0, 800.0), ((double)d[Achar(d, 2, "1"), 8], (double)d[Achar(d, 2, "1"), 9]));
            Assert.Equal((700.0, 0.0), ((double)d[Achar(d, 2, "4"), 8], (double)d[Achar(d, 2, "4"), 9]));
            Assert.Equal(800.0, (double)d[5, 3]); // card de débitos das analíticas
        }

        [Fact]
        public void BalanceteMensal_mostra_cada_mes_com_saldos_somados_por_centro_de_custo()
        {
            Usuario.Arquivos(ArquivoEcd());
            BalanceteMensalECD.ExecutarLicenciado();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Balancete Mensal ECD"]);
            Assert.Contains("CNPJ: 12.345.678/0001-95", (string)d[2, 1]);
            object[] LinhaDe(string mes, string cta) =>
                Enumerable.Range(8, d.GetLength(0) - 7).Where(r => (string)d[r, 1] == mes && (string)d[r, 2] == cta)
                    .Select(r => new[] { d[r, 8], d[r, 9], d[r, 10], d[r, 11], d[r, 12], d[r, 13] }).Single();
            Assert.Equal(new object[] { 1000.0, "D", 0.0, 0.0, 1000.0, "D" }, LinhaDe("01/2024", "1.1.2"));
            Assert.Equal(new object[] { 1000.0, "D", 0.0, 200.0, 800.0, "D" }, LinhaDe("02/2024", "1.1.2"));
            Assert.Equal(new object[] { 2300.0, "D", 100.0, 600.0, 1800.0, "D" }, LinhaDe("01/2024", "1"));
            Assert.Equal(new object[] { 500.0, "D", 200.0, 0.0, 700.0, "D" }, LinhaDe("02/2024", "4"));
        }

        [Fact]
        public void BalanceteMensal_de_dois_arquivos_liga_cada_I051_a_sua_conta()
        {
            Usuario.Arquivos(ArquivoEcd(), Arquivo("ecd2028.txt", Ecd.Replace("2024", "2028")));
            BalanceteMensalECD.ExecutarLicenciado();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Balancete Mensal ECD"]);
            var referencial = Enumerable.Range(8, d.GetLength(0) - 7).ToLookup(r => (string)d[r, 2], r => d[r, 7] as string ?? "");
            Assert.All(referencial["1.1.2"], v => Assert.Equal("1.01.03.01", v));
            Assert.All(referencial["4.1"], v => Assert.Equal("", v));   // the second file's I051 is 1.1.2's, not the first file's last account
        }

        [Fact]
        public void Diario_lista_as_partidas_em_ordem_com_historico_padrao_e_quadro_do_declarante()
        {
            Usuario.Arquivos(ArquivoEcd());
            DiarioECD.ExecutarLicenciado();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Livro Diário"]);
            Assert.Equal(new object[] { "12345678000195", "111222333", "35200000000" }, new[] { d[2, 7], d[3, 7], d[3, 12] });   // CNPJ, IE e NIRE como texto
            Assert.Equal("Retificadora", d[4, 7]); // IND_FIN_ESC = 1
            Assert.Equal("SAO PAULO", d[2, 12]);
            Assert.Equal("DEBITO", d[9, 12]);
            Assert.Equal(new[] { "4.1", "1.10", "1.10", "1.1.10", "4.1", "1.1.2" }, Enumerable.Range(10, 6).Select(r => (string)d[r, 4]));
            Assert.Equal("COMPRA DE MERCADORIAS - NF 123", d[10, 10]);
            Assert.Equal(new DateTime(2024, 1, 10), d[10, 1]);
            Assert.Equal((800.0, 800.0, 0.0), ((double)d[7, 4], (double)d[7, 7], (double)d[7, 10]));
        }

        [Fact]
        public void Razao_da_sintetica_escolhida_na_grade_ordenada_traz_so_as_filhas_com_saldo_corrente()
        {
            var lugares = new List<string>();
            Usuario.NoFormulario("frmSelecionarContaECD", f =>
            {
                // the buttons and the search box where they were placed, inside their panel
                var busca = f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<TextBox>()).Single();
                foreach (Control c in new Control[] { (Button)f.AcceptButton, (Button)f.CancelButton, busca })
                    lugares.Add($"{c.Left} {c.Parent.ClientRectangle.Contains(c.Bounds)}");
                var grade = f.Controls.OfType<DataGridView>().Single();
                grade.Sort(grade.Columns["colDescricao"], ListSortDirection.Descending);
                grade.CurrentCell = grade.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colCodigo"].Value == "1.1").Cells[0];
                ((Button)f.AcceptButton).PerformClick();
            });
            Usuario.Arquivos(ArquivoEcd());
            RazaoECD.ExecutarLicenciado();

            Assert.Equal(new[] { "585 True", "745 True", "265 True" }, lugares);
            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Razão ECD"]);
            Assert.Contains("CONTA 1.1 - ATIVO CIRCULANTE", (string)d[1, 1]);
            Assert.Contains("Retificadora", (string)d[2, 1]);
            // saldo anterior: 1.1.2 (600 + 400 do 1º mês) + 1.1.10 (300); a conta 1.10 não é filha de 1.1
            Assert.Equal(new object[] { "SALDO ANTERIOR", 1300.0, "D" }, new[] { d[5, 9], d[5, 12], d[5, 13] });
            Assert.Equal(new object[] { "1.1.10", 100.0, 1200.0, "D" }, new[] { d[6, 4], d[6, 11], d[6, 12], d[6, 13] });
            Assert.Equal(new object[] { "1.1.2", 200.0, 1000.0, "D" }, new[] { d[7, 4], d[7, 11], d[7, 12], d[7, 13] });
            Assert.Equal(7, d.GetLength(0));
        }

        [Fact]
        public void Cruzamento_compara_debitos_da_conta_marcada_no_balancete_com_as_bases_da_EFD()
        {
            Usuario.Arquivos(ArquivoEcd());
            BalanceteECD.ExecutarLicenciado();
            dynamic bal = App.ActiveWorkbook;
            dynamic ws = bal.Worksheets[1];
            ws.Cells[Achar(Dados(ws), 2, "4.1"), 1].Value = "SIM";
            string balancete = Path.Combine(Pasta, "balancete.xlsx");
            bal.SaveAs(balancete);
            bal.Close(false);

            // EFD Contribuições de janeiro: C170 (base 300) e F100 (base 150) na conta 4.1
            string Reg(int n, params (int i, string v)[] campos) { var c = new string[n]; foreach (var (i, v) in campos) c[i] = v; return string.Join("|", c.Select(x => x ?? "")); }
            string efd = Arquivo("efd.txt", "|0000|006|0|||01012024|31012024|EMPRESA TESTE LTDA|12345678000195|SP|3550308||00|1|\n"
                + Reg(39, (1, "C170"), (2, "1"), (25, "50"), (26, "300,00"), (31, "50"), (32, "300,00"), (37, "4.1")) + "\n"
                + Reg(20, (1, "F100"), (2, "0"), (7, "50"), (8, "150,00"), (11, "50"), (12, "150,00"), (17, "4.1")) + "\n");

            Usuario.Arquivos(balancete).Arquivos(ArquivoEcd()).Arquivos(efd);
            CruzamentoEcdEfd.ExecutarLicenciado();

            object[,] d = Dados(App.ActiveWorkbook.Worksheets["Cruzamento ECD x EFD"]);
            Assert.Equal("MES_ANO", d[7, 1]);
            // janeiro: débito ECD 500 x bases 450; fevereiro (sem EFD) fica fora
            Assert.Equal(new object[] { "01/2024", "4.1", "CUSTO DAS MERCADORIAS", 500.0, 450.0, 450.0, 50.0, 50.0 }, Enumerable.Range(1, 8).Select(c => d[8, c]));
            Assert.Equal(new object[] { "TOTAL", "4.1", 500.0, 450.0 }, new[] { d[9, 1], d[9, 2], d[9, 4], d[9, 5] });
            Assert.Equal(9, d.GetLength(0));
            object[,] razao = Dados(App.ActiveWorkbook.Worksheets["Razão ECD"]);
            Assert.Equal(new object[] { 500.0, 200.0 }, new[] { razao[8, 5], razao[9, 5] });
        }

        [Fact]
        public void Cruzamento_sem_conta_marcada_avisa_e_para()
        {
            Usuario.Arquivos(ArquivoEcd());
            BalanceteECD.ExecutarLicenciado();
            string balancete = Path.Combine(Pasta, "balancete.xlsx");
            App.ActiveWorkbook.SaveAs(balancete);
            App.ActiveWorkbook.Close(false);

            Usuario.Arquivos(balancete);
            CruzamentoEcdEfd.ExecutarLicenciado();

            Assert.Contains(Usuario.Mensagens, m => m.Contains("Nenhuma conta marcada com 'SIM'"));
            Assert.Equal(0, App.Workbooks.Count);
        }
    }
}
