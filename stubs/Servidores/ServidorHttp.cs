// Part of the server stand-ins (stubs/Servidores): a minimal HTTP/1.1 server on this machine's loopback,
// one request per connection. (Mono's HttpListener breaks once a code-page provider is registered in the
// process, as the add-in's importers do, so the stand-ins speak HTTP over a TcpListener.)
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Servidores
{
    public abstract class ServidorHttp : IDisposable
    {
        private readonly TcpListener _tcp;
        public string Url { get; }

        protected ServidorHttp(int porta)
        {
            _tcp = new TcpListener(IPAddress.Loopback, porta); // 0: any free port
            _tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_tcp.LocalEndpoint).Port}/";
            new Thread(Aceitar) { IsBackground = true }.Start();
        }

        /// <summary>The answer to one request: status, content type and body.</summary>
        protected abstract (int Status, string Tipo, string Corpo) Responder(string metodo, string caminho, Dictionary<string, string> cabecalhos, string corpo);

        private void Aceitar()
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = _tcp.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Atender(cliente));
            }
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            using (var rede = cliente.GetStream())
            {
                var leitor = new StreamReader(rede, new UTF8Encoding(false));
                var inicio = (leitor.ReadLine() ?? "").Split(' ');
                var cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string? linha = leitor.ReadLine(); !string.IsNullOrEmpty(linha); linha = leitor.ReadLine())
                {
                    int dp = linha!.IndexOf(':');
                    if (dp > 0) cabecalhos[linha.Substring(0, dp).Trim()] = linha.Substring(dp + 1).Trim();
                }
                var corpo = new char[cabecalhos.TryGetValue("Content-Length", out var n) ? int.Parse(n) : 0];
                for (int lidos = 0; lidos < corpo.Length;) lidos += leitor.Read(corpo, lidos, corpo.Length - lidos);

                var (status, tipo, resposta) = Responder(inicio[0], inicio.Length > 1 ? inicio[1] : "/", cabecalhos, new string(corpo));
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                string cab = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found")}\r\n" +
                             $"Content-Type: {tipo}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                byte[] b = Encoding.ASCII.GetBytes(cab);
                rede.Write(b, 0, b.Length);
                rede.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose() => _tcp.Stop();
    }
}
