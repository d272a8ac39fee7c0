// Stand-in for the SEFAZ-DF portal (it can't be had here): on this machine, GET /nfe/{chave} with
// "Authorization: Bearer {token}" answers the NF-e XML it holds for that 44-digit key (the XML files of
// its folder), 401 for another token and 404 for a key it doesn't hold.
// Run alone: `mono PortalDf.exe PASTA_XML TOKEN [porta]`.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace PortalDf
{
    public sealed class ServidorPortalDf : IDisposable
    {
        private readonly HttpListener _http = new();
        private readonly string _pasta, _token;
        public string Url { get; }

        public ServidorPortalDf(string pastaXml, string token, int porta)
        {
            _pasta = pastaXml;
            _token = token;
            Url = $"http://localhost:{porta}/";
            _http.Prefixes.Add(Url);
            _http.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                string caminho = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                string chave = caminho.StartsWith("/nfe/") ? caminho.Substring(5) : "";
                string? xml = null;
                if (ctx.Request.Headers["Authorization"] != "Bearer " + _token) ctx.Response.StatusCode = 401;
                else if (chave.Length != 44 || (xml = Procurar(chave)) == null) ctx.Response.StatusCode = 404;
                else
                {
                    byte[] corpo = Encoding.UTF8.GetBytes(xml);
                    ctx.Response.ContentType = "application/xml; charset=utf-8";
                    ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                }
                ctx.Response.Close();
            }
        }

        private string? Procurar(string chave) =>
            Directory.GetFiles(_pasta, "*.xml", SearchOption.AllDirectories)
                .Select(f => File.ReadAllText(f, Encoding.UTF8))
                .FirstOrDefault(x => x.Contains("Id=\"NFe" + chave + "\""));

        public void Dispose() => _http.Close();

        public static void Main(string[] args)
        {
            using var servidor = new ServidorPortalDf(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 5089);
            Console.WriteLine("Portal SEFAZ-DF (stand-in) em " + servidor.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
