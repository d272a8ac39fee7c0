/*
 * Reads the retail, other-operations and adjustment sheets of a workbook, with each call receiving
 * the same item list. Sheets are handled in a fixed order: retail PIS/COFINS pairs first, then
 * C870, F500, the M220 and M620 adjustments, and retentions last.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;

namespace LorleNia
{
    namespace Relatorios
    {
        public partial class RelatorioNotasContribuicoes
        {
            private static void ProcessarVarejoEAjustes(dynamic workbook, Dictionary<string, Participante> dict0150, Dictionary<string, Produto> dict0200, List<NotaItem> itens)
            {
                // VAREJO CF-e (SAT / ECF)
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C181", "C181", dict0200, itens, cstPos: 5, bcPos: 9, aliqPos: 10, vlPos: 13, isPis: true);
                // C181 and C185 share one column layout and are told apart only by isPis. The item
                // code column is left at the method's default.
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C185", "C185", dict0200, itens, cstPos: 5, bcPos: 9, aliqPos: 10, vlPos: 13, isPis: false);

                // VAREJO Nota Fiscal Eletrônica ao Consumidor Final (NFC-e)
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C381", "C381", dict0200, itens, cstPos: 5, bcPos: 8, aliqPos: 9, vlPos: 12, isPis: true, codItemPos: 6);
                // The NFC-e layout sits one column left of C181 from the tax base onward (base 8
                // instead of 9). It also reads the item code from column 6.
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C385", "C385", dict0200, itens, cstPos: 5, bcPos: 8, aliqPos: 9, vlPos: 12, isPis: false, codItemPos: 6);

                // VAREJO Nota Fiscal de Venda a Consumidor (NFVC - Modelo 2)
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C481", "C481", dict0200, itens, cstPos: 5, bcPos: 7, aliqPos: 8, vlPos: 11, isPis: true, codItemPos: 12);
                // In the NFVC layout the item code comes after the value, at column 12.
                ProcessarBlocoVarejoPadrao(workbook, "Reg_C485", "C485", dict0200, itens, cstPos: 5, bcPos: 7, aliqPos: 8, vlPos: 11, isPis: false, codItemPos: 12);

                // Outras Ops C870
                ProcessarC870(workbook, dict0200, itens);
                ProcessarF500(workbook, itens);

                // M220 and M620 share the same handler and differ only by isPis. Both pass
                // isCredito as false.
                ProcessarAjustes(workbook, "Reg_M220", "M220", itens, isPis: true, isCredito: false);
                ProcessarAjustes(workbook, "Reg_M620", "M620", itens, isPis: false, isCredito: false);
                ProcessarRetencoes(workbook, itens);
            }
        }
    }
}
