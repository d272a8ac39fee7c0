/*
 * Fills one worksheet with NotaItem rows: a title, four summary cards whose formulas sum the value
 * columns, the header in row 7 and data from row 8, then a filter and column fitting. The card
 * formulas and number formats assume the fixed column order built in the row array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasFiscal
    {
        private static void PreencherAba(dynamic ws, string[] headers, List<NotaItem> dados, string titulo)
        {
            // Three items fill rows 8 to 10; with none, fim is 7 and only the header is written.
            int nCols = headers.Length, inicio = 8, fim = inicio + dados.Count - 1;
            int escuro = EstiloRelatorioDorririo.CorVerdeEscuro;
            try { ws.Tab.Color = escuro; } catch { }

            // The title is merged over columns A to H whatever nCols is.
            ws.Range[ws.Cells[1, 1], ws.Cells[1, 8]].Merge();
            ws.Cells[1, 1].Value = "LORLENIA - RELATÓRIO DE NOTAS SPED FISCAL (" + titulo.ToUpper() + ")";
            ws.Range[ws.Cells[1, 1], ws.Cells[1, 8]].Interior.Color = escuro;
            ws.Range[ws.Cells[1, 1], ws.Cells[1, 8]].Font.Color = EstiloRelatorioDorririo.CorBranco;
            ws.Range[ws.Cells[1, 1], ws.Cells[1, 8]].Font.Bold = true;
            ws.Rows[1].RowHeight = 35;
            ws.Cells[2, 1].Value = $"{dados.Count:N0} linhas ({titulo})";

            int bg = EstiloRelatorioDorririo.CorCardBg, borda = EstiloRelatorioDorririo.CorBorda, cinza = EstiloRelatorioDorririo.CorCinzaTexto;
            // T, V, X and Z are columns 20, 22, 24 and 26: Valor, BaseICMS, ValorICMS and ValorIPI
            // in the row array. An empty list gets "0" instead of a formula over an inverted
            // range.
            CriarCard(ws, "A4:B4", "A5:B5", "VALOR CONTÁBIL", dados.Count > 0 ? $"=SUM(T{inicio}:T{fim})" : "0", true, bg, borda, cinza, escuro);
            CriarCard(ws, "C4:D4", "C5:D5", "BASE ICMS", dados.Count > 0 ? $"=SUM(V{inicio}:V{fim})" : "0", true, bg, borda, cinza, escuro);
            CriarCard(ws, "E4:F4", "E5:F5", "VALOR ICMS", dados.Count > 0 ? $"=SUM(X{inicio}:X{fim})" : "0", true, bg, borda, cinza, escuro);
            CriarCard(ws, "G4:H4", "G5:H5", "VALOR IPI", dados.Count > 0 ? $"=SUM(Z{inicio}:Z{fim})" : "0", true, bg, borda, cinza, escuro);

            for (int c = 0; c < nCols; c++) ws.Cells[inicio - 1, c + 1].Value = headers[c];
            dynamic cab = ws.Range[ws.Cells[inicio - 1, 1], ws.Cells[inicio - 1, nCols]];
            cab.Interior.Color = escuro;
            cab.Font.Color = EstiloRelatorioDorririo.CorBranco;
            cab.Font.Bold = true;
            // No data means no number formats, filter or column fitting.
            if (dados.Count == 0) return;

            var grade = new object[dados.Count, nCols];
            for (int i = 0; i < dados.Count; i++)
            {
                var n = dados[i];
                object[] linha =
                {
                    n.Periodo, n.CNPJDeclarante, n.NomeDeclarante, n.Tipo, n.ID, n.EntradaSaida, n.Data, n.NF, n.ChaveAcesso,
                    n.CNPJ, n.Nome, n.CodigoProduto, n.DescricaoProduto, n.NCM, n.CodigoServico, n.EXTIPI, n.CodigoBarra,
                    n.CFOP, n.CST_ICMS, ParseDouble(n.Valor), ParseDouble(n.ValorDesconto), ParseDouble(n.BaseICMS),
                    ParseDouble(n.AliquotaICMS), ParseDouble(n.ValorICMS), ParseDouble(n.ValorICMSST), ParseDouble(n.ValorIPI)
                };
                // The row array has 26 values, so headers can have at most 26 entries.
                for (int c = 0; c < nCols; c++) grade[i, c] = linha[c];
            }
            // Set before the values are written, so the identifiers in columns 1 to 19 stay text
            // instead of being converted to numbers.
            ws.Range[ws.Cells[inicio, 1], ws.Cells[fim, 19]].NumberFormat = "@";
            ws.Range[ws.Cells[inicio, 20], ws.Cells[fim, nCols]].NumberFormat = EstiloRelatorioDorririo.FormatoMoeda;
            ws.Range[ws.Cells[inicio, 1], ws.Cells[fim, nCols]].Value = grade;
            ws.Range[ws.Cells[inicio, 1], ws.Cells[fim, nCols]].Borders.Color = borda;
            // Starts at the header row so the headers become the filter buttons.
            ws.Range[ws.Cells[inicio - 1, 1], ws.Cells[fim, nCols]].AutoFilter(1);
            AjustarColunas(ws, nCols);
        }
    }
}
