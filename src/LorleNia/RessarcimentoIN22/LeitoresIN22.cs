/*
 * Reads two inputs for the IN 22 calculation. One is the quantities already claimed in earlier
 * Anexo Único sheets, summed per entry key and item. The other is the supplier De/Para, from a
 * workbook or CSV, which maps a supplier's XML product code to an internal code and conversion
 * factor. Each workbook is opened read-only and closed without saving in a finally block, even
 * when it is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDna.Integration;

namespace LorleNia.RessarcimentoIN22
{
    /// <summary>Quantidades já ressarcidas em planilhas IN 22 anteriores, por (chave da entrada, item).</summary>
    internal static class LeitorPlanilhasAnteriores
    {
        /// <summary>
        /// Quantities add up across every file given. For example, if two files each claim 3 units
        /// of item 2 from the same entry key, the result holds 6.
        /// </summary>
        public static Dictionary<(string, int), decimal> CarregarConsumoAnterior(List<string> planilhas, Action<string> log)
        {
            var consumo = new Dictionary<(string, int), decimal>();
            dynamic app = ExcelDnaUtil.Application;
            foreach (var caminho in planilhas)
            {
                dynamic wb = app.Workbooks.Open(caminho, ReadOnly: true);
                try
                {
                    dynamic ws;
                    // A missing sheet is logged and the file skipped. The continue still runs the
                    // finally block, so the workbook is closed.
                    try { ws = wb.Worksheets[GeradorPlanilhaIN22.AbaAnexo]; }
                    catch { log($"{Path.GetFileName(caminho)}: aba {GeradorPlanilhaIN22.AbaAnexo} não encontrada."); continue; }
                    // A single-cell UsedRange comes back as a scalar rather than an array, so that
                    // sheet is skipped.
                    object[,] dados = ws.UsedRange.Value as object[,];
                    if (dados == null) continue;
                    // Finds the header row by its first cell. If no row matches, linhaCab ends
                    // past the last row and nothing is read.
                    int linhaCab = 1;
                    while (linhaCab <= dados.GetLength(0) && Convert.ToString(dados[linhaCab, 1]) != GeradorPlanilhaIN22.CabecalhoAnexo[0]) linhaCab++;
                    int lidas = 0;
                    for (int i = linhaCab + 1; i <= dados.GetLength(0); i++)
                    {
                        // Rows without an entry key are skipped, including the TOTAL row and blank
                        // rows.
                        string chave = Convert.ToString(dados[i, 9]) ?? "";
                        if (chave.Length == 0) continue;
                        // The key is the entry NF-e key from column 9 and the entry item from
                        // column 12. Column 7, the exit quantity, is what gets added up.
                        var k = (chave, Convert.ToInt32(dados[i, 12]));
                        consumo.TryGetValue(k, out decimal q);
                        consumo[k] = q + Convert.ToDecimal(dados[i, 7]);
                        lidas++;
                    }
                    log($"{Path.GetFileName(caminho)}: {lidas} linha(s) de consumo anterior.");
                }
                finally { wb.Close(false); }
            }
            return consumo;
        }
    }

    internal class DeParaFornecedorRegistro
    {
        public string CodigoInterno { get; set; } = "";
        public decimal FatorConversao { get; set; } = 1m;
    }

    /// <summary>De/Para: (CNPJ do fornecedor, código do produto no XML) -> código interno e fator de conversão.</summary>
    internal class DeParaFornecedorMapa
    {
        /// <summary>
        /// Keys are normalised on insert and on lookup the same way: CNPJ digits only, and the code
        /// trimmed and upper-cased. This way "12.345.678/0001-90" with "abc " matches the
        /// digits-only form with "ABC". A duplicate key replaces the earlier mapping.
        /// </summary>
        private readonly Dictionary<(string, string), DeParaFornecedorRegistro> _mapa = new();

        public int Count => _mapa.Count;

        public void Adicionar(string cnpj, string codXml, DeParaFornecedorRegistro reg) =>
            _mapa[(ParseHelpers.SomenteDigitos(cnpj), codXml.Trim().ToUpperInvariant())] = reg;

        /// <summary>
        /// A null product code is looked up as an empty code. An unmatched pair returns null.
        /// </summary>
        public DeParaFornecedorRegistro? Resolver(string cnpjEmitente, string codProdutoXml) =>
            _mapa.TryGetValue((ParseHelpers.SomenteDigitos(cnpjEmitente), (codProdutoXml ?? "").Trim().ToUpperInvariant()), out var r) ? r : null;
    }

    internal static class LeitorDeParaFornecedor
    {
        /// <summary>Lê o De/Para (.xlsx no modelo DePara_Fornecedor, ou .csv com as mesmas colunas).</summary>
        public static DeParaFornecedorMapa Carregar(string caminho, Action<string> log)
        {
            var linhas = new List<string[]>();
            if (Path.GetExtension(caminho).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // The provider registration is what makes code page 1252 (Windows-1252) available
                // to Encoding.GetEncoding on .NET Core.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                foreach (var l in File.ReadAllLines(caminho, Encoding.GetEncoding(1252)))
                    linhas.Add(l.Split(l.Contains(';') ? ';' : ','));
            }
            else
            {
                dynamic wb = ExcelDnaUtil.Application.Workbooks.Open(caminho, ReadOnly: true);
                try
                {
                    object[,] dados = wb.Worksheets[1].UsedRange.Value as object[,];
                    for (int i = 1; dados != null && i <= dados.GetLength(0); i++)
                        linhas.Add(Enumerable.Range(1, dados.GetLength(1)).Select(c => Convert.ToString(dados[i, c]) ?? "").ToArray());
                }
                finally { wb.Close(false); }
            }

            var mapa = new DeParaFornecedorMapa();
            // The first row is taken as the header.
            foreach (var l in linhas.Skip(1))
            {
                // Rows need a supplier code and an internal code. The CNPJ in column 0 may be
                // empty.
                if (l.Length < 3 || string.IsNullOrWhiteSpace(l[1]) || string.IsNullOrWhiteSpace(l[2])) continue;
                // A missing or non-positive factor becomes 1. For example, "0" or a blank fourth
                // column gives a factor of 1.
                decimal fator = l.Length > 3 ? ParseHelpers.ParseDecimalFlexivel(l[3]) : 1m;
                mapa.Adicionar(l[0], l[1], new DeParaFornecedorRegistro { CodigoInterno = l[2].Trim(), FatorConversao = fator > 0 ? fator : 1m });
            }
            log($"De/Para Fornecedor: {mapa.Count} vínculo(s) lido(s).");
            return mapa;
        }
    }
}
