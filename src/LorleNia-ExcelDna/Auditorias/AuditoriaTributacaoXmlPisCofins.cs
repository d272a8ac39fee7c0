using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder; // PONTE OBRIGATÓRIA PARA O MICROSOFT EXCEL

namespace LorleNia.Auditorias
{
    public partial class AuditoriaTributacaoXmlPisCofins
    {
        private static void GerarWorkbookResultado(List<ItemXmlFiscal> itensSaidas, List<ItemXmlFiscal> itensEntradas, dynamic app, bool deduzirTributos)
        {
            dynamic wbRes = app.Workbooks.Add();
            dynamic wsApu = wbRes.Worksheets[1];
            wsApu.Name = "Apuração Indébito";

            dynamic wsSaidas = wbRes.Worksheets.Add(Type.Missing, wsApu);
            wsSaidas.Name = "Saídas";
            RenderizarAbaDetalhada(wsSaidas, itensSaidas, "SAÍDAS");

            dynamic wsEntradas = wbRes.Worksheets.Add(Type.Missing, wsSaidas);
            wsEntradas.Name = "Entradas";
            RenderizarAbaDetalhada(wsEntradas, itensEntradas, "ENTRADAS (DEVOLUÇÕES)");

            RenderizarApuracaoDinamica(wsApu, itensSaidas, itensEntradas, deduzirTributos);
            wsApu.Activate();
        }
    }
}
