/*
 * Builds a new workbook in the running Excel host from note items, splitting them by their
 * EntradaSaida text into an entries sheet and an exits sheet. Both sheets get the same header row,
 * and each is filled by PreencherAba.
 */
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;

namespace LorleNia.Relatorios;

public partial class RelatorioNotasFiscal
{
    private static void GerarRelatorioExcel(List<NotaItem> dados)
    {
        var headers = new[]
        {
            "Período SPED", "CNPJ Declarante", "Nome Declarante", "Tipo",
            "ID_Registro", "Entrada/Saida", "Data", "NF", "Chave Acesso",
            "CNPJ Emit/Dest", "Nome Emit/Dest", "Cod Produto/Serv", 
            "Descricao Prod/Serv", "NCM", "Cod Servico", "EXTIPI", 
            "Cod Barra", "CFOP", "CST ICMS", "Valor Contábil / Item",
            "Valor Desconto", "Base ICMS", "Aliquota ICMS", 
            "Valor ICMS", "Valor ICMS ST", "Valor IPI"
        };

        var entradas = dados.Where(d => d.EntradaSaida.Contains("Entrada")).ToList();
        // Matching the substring "Sa" catches both "Saída" and "Saida".
        var saidas = dados.Where(d => d.EntradaSaida.Contains("Sa")).ToList();

        // Late-bound dynamic calls, so Excel member names resolve only at runtime.
        dynamic excelApp = ExcelDnaUtil.Application;
        dynamic workbook = excelApp.Workbooks.Add();

        // Aba Entradas
        dynamic wsEntradas = workbook.Worksheets[1];
        wsEntradas.Name = "Notas_Entradas";
        PreencherAba(wsEntradas, headers, entradas, "Entradas");

        // Aba Saídas
        dynamic wsSaidas = workbook.Sheets.Add(After: workbook.Sheets[workbook.Sheets.Count]);
        // Passing the last sheet as After appends the new sheet at the end of the workbook.
        wsSaidas.Name = "Notas_Saidas";
        PreencherAba(wsSaidas, headers, saidas, "Saídas");
    }
}
