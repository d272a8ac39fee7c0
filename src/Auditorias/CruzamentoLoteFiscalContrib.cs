using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;
using Microsoft.Win32;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoLoteFiscalContrib
    {
        // 🌟 A NOVA ROTINA QUE SOMA AS DUAS ABAS NO MESMO ARQUIVO 🌟
        private static void ExportarParaExcelDuasAbas(List<string[]> dadosC, List<string[]> dadosD)
        {
            // Late-bound Excel host instance; member names resolve only at run time.
            dynamic xlApp = ExcelDnaUtil.Application;

            // 1. Cria o Arquivo na Memória
            dynamic novoWorkbook = xlApp.Workbooks.Add();

            // 2. Garante que o arquivo tenha pelo menos duas abas (C100 e D100)
            while (novoWorkbook.Worksheets.Count < 2) novoWorkbook.Worksheets.Add(After: novoWorkbook.Worksheets[novoWorkbook.Worksheets.Count]);

            // Excel's Worksheets collection is 1-based; the loop above guarantees index 2 also
            // exists.
            dynamic abaC100 = novoWorkbook.Worksheets[1];
            // Excel rejects duplicate sheet names in one workbook, so both tab names must stay
            // distinct.
            abaC100.Name = "Injetor - C100";
            PreencherAba(abaC100, dadosC, "C100"); // Desenha a Aba 1

            // Dados D100 descem para uma aba 2 no mesmo excel
            dynamic abaD100 = novoWorkbook.Worksheets[2];
            abaD100.Name = "Injetor - D100";
            PreencherAba(abaD100, dadosD, "D100"); // Desenha a Aba 2
        }
    }
}
