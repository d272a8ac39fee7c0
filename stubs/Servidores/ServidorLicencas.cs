// Stand-in for LorleNia's licence server (it can't be had here): answers POST /ativar on this machine
// and refuses every key, so no licence is ever confirmed.
namespace Servidores
{
    public sealed class ServidorLicencas : ServidorHttp
    {
        public ServidorLicencas(int porta) : base(porta) { }

        protected override (int, string, string) Responder(string metodo, string caminho, Dictionary<string, string> cabecalhos, string corpo) =>
            metodo == "POST" && caminho.TrimEnd('/') == "/ativar"
                ? (200, "application/json; charset=utf-8", "{\"valida\":false,\"status\":\"Não ativada\",\"mensagem\":\"Chave de licença inválida ou não reconhecida.\"}")
                : (404, "application/json; charset=utf-8", "{\"valida\":false,\"mensagem\":\"Rota desconhecida.\"}");
    }
}
