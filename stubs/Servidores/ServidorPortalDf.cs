// Stand-in for the SEFAZ-DF portal (it can't be had here): GET /nfe/{chave} with "Authorization: Bearer {token}"
// answers the NF-e XML it holds for that 44-digit key (the XML files of its folder), 401 for another token and
// 404 for a key it doesn't hold.
using System.Text;

namespace Servidores
{
    public sealed class ServidorPortalDf : ServidorHttp
    {
        private readonly string _pasta, _token;

        public ServidorPortalDf(string pastaXml, string token, int porta) : base(porta)
        {
            _pasta = pastaXml;
            _token = token;
        }

        protected override (int, string, string) Responder(string metodo, string caminho, Dictionary<string, string> cabecalhos, string corpo)
        {
            if (!cabecalhos.TryGetValue("Authorization", out var aut) || aut != "Bearer " + _token) return (401, "text/plain", "Token recusado.");
            string chave = caminho.StartsWith("/nfe/") ? caminho.Substring(5).TrimEnd('/') : "";
            string? xml = chave.Length != 44 ? null : Directory.GetFiles(_pasta, "*.xml", SearchOption.AllDirectories)
                .Select(f => File.ReadAllText(f, Encoding.UTF8))
                .FirstOrDefault(x => x.Contains("Id=\"NFe" + chave + "\""));
            return xml == null ? (404, "text/plain", "NF-e não encontrada.") : (200, "application/xml; charset=utf-8", xml);
        }
    }
}
