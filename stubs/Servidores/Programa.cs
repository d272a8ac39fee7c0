// Runs a server stand-in alone: `mono Servidores.exe licencas [porta]` or `mono Servidores.exe portal PASTA_XML TOKEN [porta]`.
namespace Servidores
{
    public static class Programa
    {
        public static void Main(string[] args)
        {
            using ServidorHttp s = args[0] == "portal"
                ? new ServidorPortalDf(args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 5089)
                : new ServidorLicencas(args.Length > 1 ? int.Parse(args[1]) : 5087);
            Console.WriteLine($"{s.GetType().Name} (stand-in) em {s.Url}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
