using System.Globalization;
using ExcelDna.Integration;
using ExcelHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorleNia.Tests
{
    /// <summary>Base of the tests: pt-BR as in Excel on Brazilian Windows, no workbook open, a temp folder,
    /// and the user (Usuario) who answers the add-in's dialogs.</summary>
    public abstract class Teste : IDisposable
    {
        protected readonly dynamic App = ExcelDnaUtil.Application;
        /// <summary>
        /// A new GUID per instance keeps each test's files apart.
        /// </summary>
        protected readonly string Pasta = Path.Combine(Path.GetTempPath(), "lorlenia-testes", Guid.NewGuid().ToString("N"));
        protected readonly Usuario Usuario;

        protected Teste()
        {
            var pt = new CultureInfo("pt-BR");
            Thread.CurrentThread.CurrentCulture = pt;
            Thread.CurrentThread.CurrentUICulture = pt;
            // Workbooks are closed without saving so every test starts with none open, which
            // checks on App.Workbooks.Count rely on.
            foreach (dynamic wb in App.Workbooks) wb.Close(false);
            Directory.CreateDirectory(Pasta);
            Usuario = new Usuario();
        }

        protected string Arquivo(string nome, string conteudo, string codificacao = "windows-1252")
        {
            string caminho = Path.Combine(Pasta, nome);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            // Collapsing to \n first keeps existing CRLF from becoming \r\r\n, so "a\r\nb\nc" is
            // written as "a\r\nb\r\nc".
            File.WriteAllText(caminho, conteudo.Replace("\r\n", "\n").Replace("\n", "\r\n"), System.Text.Encoding.GetEncoding(codificacao));
            return caminho;
        }

        /// <summary>The sheet's used range as a 1-based object[,].</summary>
        protected static object[,] Dados(dynamic ws) => (object[,])ws.UsedRange.Value;

        public virtual void Dispose()
        {
            Usuario.Dispose();
            foreach (dynamic wb in App.Workbooks) wb.Close(false);
        }
    }
}
