// Stand-in for LorleNia's licence server (it can't be had here): answers POST /ativar on this machine
// and refuses every key, so no licence is ever confirmed. Run alone: `mono LicencaServidor.exe [porta]`.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicencaServidor
{
    public sealed class ServidorLicencas : IDisposable
    {
        private readonly HttpListener _http = new();
        public string Url { get; }

        public ServidorLicencas(int porta)
        {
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
                using (var leitor = new StreamReader(ctx.Request.InputStream)) leitor.ReadToEnd();
                bool ativar = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath.TrimEnd('/') == "/ativar";
                string json = ativar
                    ? "{\"valida\":false,\"status\":\"Não ativada\",\"mensagem\":\"Chave de licença inválida ou não reconhecida.\"}"
                    : "{\"valida\":false,\"mensagem\":\"Rota desconhecida.\"}";
                byte[] corpo = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = ativar ? 200 : 404;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _http.Close();

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 5087;
            using var servidor = new ServidorLicencas(porta);
            Console.WriteLine("Servidor de licenças (stand-in) em " + servidor.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
