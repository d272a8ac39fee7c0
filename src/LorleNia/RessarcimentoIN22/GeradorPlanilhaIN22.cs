/*
 * Builds the IN 22 output workbook from a ResultadoRessarcimentoIN22. Each report sheet (errors,
 * XML items, ST stock control, unmatched exits and the Anexo Único) is written through the shared
 * report style with its own headers and rows. It also produces an empty De/Para template. AbaAnexo
 * and CabecalhoAnexo are shared with LeitorPlanilhasAnteriores, which finds earlier output by this
 * sheet name and first header, so renaming either breaks re-reading old files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using LorleNia.Utils;

namespace LorleNia.RessarcimentoIN22
{
    /// <summary>Planilha do Anexo Único da IN nº 22/2016 e seus controles, e o modelo do De/Para de fornecedor.</summary>
    internal static class GeradorPlanilhaIN22
    {
        internal const string AbaAnexo = "Anexo_Unico_IN22";

        /// <summary>
        /// Column order here fixes the positions LeitorPlanilhasAnteriores reads back. Qtde Saída
        /// is column 7, Chave NF-e Entrada is column 9 and Item Entrada is column 12, all 1-based.
        /// </summary>
        internal static readonly string[] CabecalhoAnexo =
        {
            "Data Saída", "Chave NF-e Saída", "Nº NF-e Saída", "Item Saída", "Descrição da Mercadoria", "Unidade", "Qtde Saída",
            "CFOP Saída", "Chave NF-e Entrada", "CNPJ Fornecedor", "Nº NF-e Entrada", "Item Entrada", "Qtde Recebida", "CST Entrada",
            "ICMS Entrada", "ICMS Unitário", "ICMS Normal a Recuperar", "ICMS-ST Entrada", "ICMS-ST Unitário", "ICMS-ST a Ressarcir", "Critério de Vínculo"
        };

        internal static readonly string[] CabecalhoDePara = { "CNPJ Fornecedor", "Código Produto Fornecedor (XML)", "Código Interno (Saída)", "Fator Conversão", "Descrição" };

        /// <summary>
        /// Each call creates a new workbook. The Anexo sheet is written last and ends up active.
        /// </summary>
        public static void GerarWorkbookExcel(ResultadoRessarcimentoIN22 r)
        {
            dynamic wb = ExcelDnaUtil.Application.Workbooks.Add();
            // Missing dates become empty strings, and the rest use day/month/year text.
            object D(DateTime? d) => d.HasValue ? d.Value.ToString("dd/MM/yyyy") : "";

            var anexo = r.LinhasAnexo.Select(l => new object[]
            {
                D(l.DataSaida), l.ChaveSaida, l.NumNfeSaida, l.NumItemSaida, l.DescricaoMercadoria, l.Unidade, (double)l.QtdeSaida,
                l.CfopSaida, l.ChaveEntrada, l.CnpjFornecedor, l.NumNfeEntrada, l.NumItemEntrada, (double)l.QtdeRecebida, l.CstEntrada,
                (double)l.IcmsEntrada, (double)l.IcmsUnitario, (double)l.IcmsNormalRecuperar, (double)l.IcmsStEntrada, (double)l.IcmsStUnitario,
                (double)l.IcmsStRessarcir, l.CriterioVinculo
            }).ToList();
            // Unset cells of the total row stay null. Only index 16 (ICMS Normal a Recuperar) and
            // index 19 (ICMS-ST a Ressarcir) get sums. Its empty Chave NF-e Entrada column makes
            // the reader skip it later.
            var total = new object[CabecalhoAnexo.Length];
            total[0] = "TOTAL";
            total[16] = (double)r.LinhasAnexo.Sum(l => l.IcmsNormalRecuperar);
            total[19] = (double)r.LinhasAnexo.Sum(l => l.IcmsStRessarcir);
            anexo.Add(total);

            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "Erros_Consulta", "ERROS NA CONSULTA DAS NF-e", $"{r.ErrosConsulta.Count} chave(s)",
                new[] { "Chave NF-e", "Erro" }, r.ErrosConsulta.Select(e => new object[] { e.Key, e.Value }).ToList());
            // Decimals are cast to double before going to Excel. The column lists passed (12–14
            // here) are the 1-based positions of those double columns.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "Itens_XML", "ITENS DAS NF-e CONSULTADAS (XML / PORTAL DF / CACHE)", $"{r.ItensPortalConsultados.Count} item(ns)",
                new[] { "Chave NF-e", "Nº NF-e", "Emissão", "CNPJ Emitente", "Item", "Código", "EAN", "Descrição", "CFOP", "CST", "Unidade", "Qtde", "ICMS", "ICMS-ST" },
                r.ItensPortalConsultados.Select(i => new object[]
                {
                    i.ChaveNfe, i.Numero, i.Emissao, i.EmitCnpjLimpo, i.ItemSequencial, i.ItemCodigo, i.ItemEan, i.ItemDescricao, i.ItemCfop, i.Cst2Digitos,
                    i.ItemUnidade, (double)i.QComDecimal, (double)i.VIcmsDecimal, (double)i.VIcmsStDecimal
                }).ToList(), new[] { 12, 13, 14 });
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "Controle_Estoque", "CONTROLE DE SALDO DAS ENTRADAS COM ST", $"{r.ControleEstoque.Count} item(ns) de entrada",
                new[] { "Chave NF-e Entrada", "CNPJ Fornecedor", "Nº NF-e", "Emissão", "Item", "Cód. Fornecedor (XML)", "Cód. Interno (De/Para)", "Cód. Item SPED", "EAN",
                        "Descrição", "CST", "Unidade", "Qtde Recebida", "Consumido Anterior", "Consumido Atual", "Saldo Restante", "ICMS Entrada", "ICMS-ST Entrada" },
                r.ControleEstoque.Select(c => new object[]
                {
                    c.ChaveEntrada, c.CnpjFornecedor, c.NumNfe, D(c.DataEmissao), c.NumItem, c.CodFornecedorXml, c.CodInternoDePara, c.CodItemSped, c.Ean,
                    c.Descricao, c.Cst, c.Unidade, (double)c.QtdeRecebida, (double)c.ConsumidoAnterior, (double)c.ConsumidoAtual, (double)c.SaldoRestante,
                    (double)c.IcmsEntrada, (double)c.IcmsStEntrada
                }).ToList(), new[] { 13, 14, 15, 16, 17, 18 });
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, "Saidas_Sem_Entrada", "SAÍDAS SEM VÍNCULO COM ENTRADA OU SEM SALDO", $"{r.SaidasSemEntrada.Count} item(ns) pendente(s)",
                new[] { "Chave NF-e Saída", "Nº NF-e", "Item", "Data", "Código", "EAN", "Descrição", "CFOP", "CST", "Unidade", "Qtde Pendente", "Motivo" },
                r.SaidasSemEntrada.Select(s => new object[]
                {
                    s.ChaveSaida, s.NumNfeSaida, s.NumItemSaida, D(s.DataSaida), s.CodigoProduto, s.Ean, s.Descricao, s.Cfop, s.Cst, s.Unidade, (double)s.QtdePendente, s.Motivo
                }).ToList(), new[] { 11 });
            // The red colouring assumes data starts at row 5 of the report layout. It spans 12
            // columns, which matches the header count. If setting the tab colour fails, that step
            // is skipped and the rest still runs.
            dynamic semEntrada = wb.Worksheets["Saidas_Sem_Entrada"];
            int vermelho = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(220, 38, 38));
            try { semEntrada.Tab.Color = vermelho; } catch { }
            if (r.SaidasSemEntrada.Count > 0) semEntrada.Range[semEntrada.Cells[5, 1], semEntrada.Cells[4 + r.SaidasSemEntrada.Count, 12]].Font.Color = vermelho;

            // The summary line recomputes the same two totals as the TOTAL row. The quantity
            // columns 7 and 13 are left out of the numeric list.
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(wb, AbaAnexo, "ANEXO ÚNICO - IN Nº 22/2016 (RESSARCIMENTO ICMS-ST DF)",
                $"{r.LinhasAnexo.Count} linha(s) | ICMS Normal a Recuperar: R$ {r.LinhasAnexo.Sum(l => l.IcmsNormalRecuperar):N2} | ICMS-ST a Ressarcir: R$ {r.LinhasAnexo.Sum(l => l.IcmsStRessarcir):N2}",
                CabecalhoAnexo, anexo, new[] { 15, 16, 17, 18, 19, 20 }, null, true);

            // Deletes only the first sheet whose name starts with "Planilha". The break also
            // avoids deleting while the Worksheets collection is being enumerated.
            foreach (dynamic ws in wb.Worksheets)
                if (ws.Name.StartsWith("Planilha")) { ws.Delete(); break; }
            wb.Worksheets[AbaAnexo].Activate();
        }

        /// <summary>
        /// Creates a workbook that holds only the De/Para header row, styled with the report
        /// colours, for the user to fill in.
        /// </summary>
        public static void GerarModeloDeParaExcel()
        {
            dynamic wb = ExcelDnaUtil.Application.Workbooks.Add();
            dynamic ws = wb.Worksheets[1];
            ws.Name = "DePara_Fornecedor";
            // Columns A to C are formatted as text, so CNPJs and product codes keep leading zeros
            // when typed in.
            ws.Columns["A:C"].NumberFormat = "@";
            for (int c = 0; c < CabecalhoDePara.Length; c++) ws.Cells[1, c + 1].Value = CabecalhoDePara[c];
            dynamic cab = ws.Range[ws.Cells[1, 1], ws.Cells[1, CabecalhoDePara.Length]];
            cab.Font.Bold = true;
            cab.Interior.Color = EstiloRelatorioDorririo.CorVerdeEscuro;
            cab.Font.Color = EstiloRelatorioDorririo.CorBranco;
            ws.Columns.AutoFit();
        }
    }
}
