using LorleNia.Licenciamento;
using Xunit;

namespace LorleNia.Tests
{
    public class FundacaoTests : Teste
    {
        [Fact]
        public void AutoOpen_inicia_sem_licenca_e_registra_no_log()
        {
            new AddInEntry().AutoOpen();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorleNia", "Logs", $"InfoLog_{DateTime.Now:yyyyMMdd}.txt");
            Assert.Contains("Suplemento LorleNia iniciado com sucesso.", File.ReadAllText(log));
            Assert.Equal("Não ativada", LicenseManager.StatusAssinatura);
        }

        [Fact]
        public void Sem_licenca_PodeExecutar_recusa_e_avisa()
        {
            LicenseManager.Inicializar();
            Assert.False(LicenseManager.PodeExecutar());
            Assert.Contains(Usuario.Mensagens, m => m.Contains("não está licenciado"));
        }

        [Fact]
        public void Chave_digitada_em_frmAtivacao_e_recusada_pelo_servidor()
        {
            using var servidor = new Servidores.ServidorLicencas(0);
            Environment.SetEnvironmentVariable("LORLENIA_LICENCA_URL", servidor.Url);
            Usuario.Preencher("txtChave", "AAAA-BBBB-CCCC-DDDD");
            using (var form = new frmAtivacao()) form.ShowDialog();
            Assert.Contains(Usuario.Mensagens, m => m.Contains("Licença recusada") && m.Contains("Chave de licença inválida"));
            Assert.False(LicenseManager.PodeExecutar());
        }
    }
}
