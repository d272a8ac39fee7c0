/*
 * Finds gaps in the numbering of issued invoices from one of two sources: NF-e/NFC-e XML files
 * under a chosen folder, or the 'Reg_C100' sheet of the active workbook. Each entry point groups
 * document numbers by (issuer identifier, model, series) in a dictionary of SortedSet<long>. It
 * then hands the groups to CalcularGaps, which turns each ordered set into missing ranges.
 * GerarAbaResultado writes those ranges to a report sheet. Nothing is kept between runs, and any
 * exception is logged and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    internal static class VerificadorQuebraSequencia
    {
        // ─────────────────────────────────────────────
        //  Ponto de entrada – XML
        // ─────────────────────────────────────────────
        public static void ExecutarVerificacaoXML()
        {
            try
            {
                string caminho = Dialogos.SelecionarPasta("Selecione a pasta com os XMLs de NF-e / NFC-e");
                if (string.IsNullOrEmpty(caminho)) return;

                // AllDirectories makes subfolders part of the scan as well, so one selection can
                // cover a whole tree of monthly folders.
                string[] arquivosXml = Directory.GetFiles(caminho, "*.xml", SearchOption.AllDirectories);

                if (arquivosXml.Length == 0)
                {
                    MessageBox.Show("Nenhum arquivo XML encontrado na pasta selecionada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // chave: (CNPJ emitente, Modelo, Série) → lista de números
                var grupos = new Dictionary<(string cnpj, string modelo, string serie), SortedSet<long>>();

                foreach (var arq in arquivosXml)
                {
                    try
                    {
                        // Any failure reading this file is swallowed by the inner catch, so one
                        // unreadable XML skips only itself and the scan continues.
                        XDocument doc = XDocument.Load(arq);
                        // Elements are matched by LocalName so the NF-e namespace is ignored, and
                        // Descendants finds infNFe even when it sits inside an outer wrapper
                        // element.
                        XElement? infNFe = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
                        if (infNFe == null) continue;

                        XElement? ide = infNFe.Elements().FirstOrDefault(e => e.Name.LocalName == "ide");
                        XElement? emit = infNFe.Elements().FirstOrDefault(e => e.Name.LocalName == "emit");
                        if (ide == null || emit == null) continue;

                        string modelo = ide.Elements().FirstOrDefault(e => e.Name.LocalName == "mod")?.Value?.Trim() ?? "";
                        // A missing serie becomes "0", so such files share a group with files that
                        // state series 0; a missing mod becomes "" and forms its own group.
                        string serie = ide.Elements().FirstOrDefault(e => e.Name.LocalName == "serie")?.Value?.Trim() ?? "0";
                        string nNF = ide.Elements().FirstOrDefault(e => e.Name.LocalName == "nNF")?.Value?.Trim() ?? "";
                        // CNPJ is preferred and CPF is the fallback, so issuers identified by CPF
                        // are still grouped.
                        string cnpj = emit.Elements().FirstOrDefault(e => e.Name.LocalName == "CNPJ")?.Value?.Trim()
                                   ?? emit.Elements().FirstOrDefault(e => e.Name.LocalName == "CPF")?.Value?.Trim()
                                   ?? "";

                        // Files with no numeric nNF or no issuer identifier are left out silently
                        // rather than reported.
                        if (!long.TryParse(nNF, out long numNF) || string.IsNullOrEmpty(cnpj)) continue;

                        var key = (cnpj, modelo, serie);
                        if (!grupos.TryGetValue(key, out var set))
                            grupos[key] = set = new SortedSet<long>();
                        set.Add(numNF);
                    }
                    catch { /* ignora XML corrompido */ }
                }

                if (grupos.Count == 0)
                {
                    MessageBox.Show("Nenhuma NF-e ou NFC-e válida encontrada nos XMLs.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The key tuple and its set are flattened into one tuple per group, the shape
                // CalcularGaps takes.
                var gaps = CalcularGaps(grupos.Select(kv => (kv.Key.cnpj, kv.Key.modelo, kv.Key.serie, kv.Value)));
                GerarAbaResultado("Quebra_Sequencia_XML", "CNPJ Emitente", gaps);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao verificar quebra de sequência nos XMLs.");
                MessageBox.Show("Erro ao verificar quebra de sequência (XML): " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ─────────────────────────────────────────────
        //  Ponto de entrada – SPED
        // ─────────────────────────────────────────────
        public static void ExecutarVerificacaoSPED()
        {
            try
            {
                // Excel objects are reached late-bound through dynamic, so member names below are
                // resolved only at run time.
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;
                if (wb == null) { MessageBox.Show("Nenhuma pasta de trabalho aberta.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                dynamic? abaC100 = null;
                // The sheet name must equal "Reg_C100" exactly, since the string comparison is
                // ordinal and case-sensitive.
                foreach (dynamic sheet in (System.Collections.IEnumerable)wb.Worksheets)
                {
                    if ((string)sheet.Name == "Reg_C100") { abaC100 = sheet; break; }
                }

                if (abaC100 == null)
                {
                    MessageBox.Show("A aba 'Reg_C100' não foi encontrada. Importe o SPED Fiscal ou Contribuições primeiro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // SpecialCells(11) is Excel's last-used-cell type; its row and column bound the
                // block read below.
                int lastRow = (int)abaC100.Cells.SpecialCells(11).Row;
                int lastCol = (int)abaC100.Cells.SpecialCells(11).Column;

                // At least a header row plus one data row is required, and column 11 must exist
                // because it holds the document number.
                if (lastRow < 2 || lastCol < 11) { MessageBox.Show("A aba 'Reg_C100' não possui registros suficientes.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                // Reading a multi-cell range yields a 1-based array, so dados[r, c] matches sheet
                // row and column directly and row 1 is the header.
                object[,] dados = (object[,])abaC100.Range[abaC100.Cells[1, 1], abaC100.Cells[lastRow, lastCol]].Value;

                // Agrupar por (ID_SPED, MOD, SER)
                var grupos = new Dictionary<(string cnpj, string modelo, string serie), SortedSet<long>>();

                for (int r = 2; r <= lastRow; r++)
                {
                    // Column 1 is the grouping identifier, shown in the report under the header
                    // "ID_SPED".
                    string rowCNPJ = dados[r, 1]?.ToString()?.Trim() ?? "";

                    string ident_emi = dados[r, 6]?.ToString()?.Trim() ?? "";
                    // Column 6 must be exactly "0"; rows with any other value, including blank,
                    // are skipped.
                    if (ident_emi != "0") continue; // apenas emissão própria

                    // Column 8 is the model, column 10 the series (blank becomes "0") and column
                    // 11 the number.
                    string indMod = dados[r, 8]?.ToString()?.Trim() ?? "";
                    string indSer = dados[r, 10]?.ToString()?.Trim() ?? "0";
                    string nNF = dados[r, 11]?.ToString()?.Trim() ?? "";

                    // Rows whose number cell does not parse as a whole number are skipped without
                    // notice.
                    if (!long.TryParse(nNF, out long numNF)) continue;

                    var key = (rowCNPJ, indMod, indSer);
                    if (!grupos.TryGetValue(key, out var set))
                        grupos[key] = set = new SortedSet<long>();
                    set.Add(numNF);
                }

                if (grupos.Count == 0)
                {
                    MessageBox.Show("Nenhum documento de emissão própria (IND_EMIT = 0) encontrado na aba 'Reg_C100'.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var gaps = CalcularGaps(grupos.Select(kv => (kv.Key.cnpj, kv.Key.modelo, kv.Key.serie, kv.Value)));
                GerarAbaResultado("Quebra_Sequencia_SPED", "ID_SPED", gaps);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao verificar quebra de sequência no SPED.");
                MessageBox.Show("Erro ao verificar quebra de sequência (SPED): " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ─────────────────────────────────────────────
        //  Utilitários
        // ─────────────────────────────────────────────
        private record GapSequencia(
            string Origem,
            string Modelo,
            string Serie,
            long InicioFaltante,
            long FimFaltante,
            long Quantidade,
            long Anterior,
            long Posterior);

        /// <summary>
        /// Walks each ascending set and reports a range whenever consecutive numbers differ by more
        /// than one. Example: {5, 6, 9, 10, 14} yields 7–8 (quantity 2, between 6 and 9) and 11–13
        /// (quantity 3, between 10 and 14). Only gaps between the lowest and highest number found
        /// are reported; numbers missing before the first or after the last are not, and empty or
        /// single-element sets produce nothing.
        /// </summary>
        private static List<GapSequencia> CalcularGaps(IEnumerable<(string Origem, string Modelo, string Serie, SortedSet<long> Numeros)> grupos)
        {
            var resultado = new List<GapSequencia>();
            foreach (var (origem, modelo, serie, numeros) in grupos)
            {
                // Starting at null keeps the first number of each group from being compared with
                // the previous group's last number.
                long? anterior = null;
                foreach (long n in numeros)
                {
                    if (anterior.HasValue && n > anterior.Value + 1)
                    {
                        // Quantity is fim - inicio + 1 because both ends are inclusive; for
                        // anterior 10 and n 14 that is 11 to 13, three numbers.
                        long inicio = anterior.Value + 1, fim = n - 1;
                        resultado.Add(new GapSequencia(origem, modelo, serie, inicio, fim, fim - inicio + 1, anterior.Value, n));
                    }
                    anterior = n;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Shows a message and creates no sheet when the list is empty. Otherwise it writes to the
        /// active workbook, or to a new one when none is open, which the XML path can hit.
        /// </summary>
        private static void GerarAbaResultado(string nomeAba, string tituloOrigem, List<GapSequencia> gaps)
        {
            if (gaps.Count == 0)
            {
                MessageBox.Show("Nenhuma quebra de sequência numérica encontrada!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            dynamic app = ExcelDnaUtil.Application;
            dynamic wbResult = app.ActiveWorkbook ?? app.Workbooks.Add();

            // Each row's order must match cabecalhos; the five numeric fields are passed as
            // decimal and sit at positions 4 to 8.
            var linhas = gaps.Select(g => new object[] {
                g.Origem,
                g.Modelo,
                g.Serie,
                (decimal)g.InicioFaltante,
                (decimal)g.FimFaltante,
                (decimal)g.Quantidade,
                (decimal)g.Anterior,
                (decimal)g.Posterior
            }).ToList();

            string[] cabecalhos = { tituloOrigem, "Modelo", "Série",
                                    "Nº Inicial Faltante", "Nº Final Faltante",
                                    "Qtd. Faltante", "Nota Anterior", "Nota Posterior" };

            // colunasInteiro uses 1-based column positions matching cabecalhos, covering the five
            // numeric columns from "Nº Inicial Faltante" to "Nota Posterior".
            EstiloRelatorioDorririo.AplicarRelatorioPadrao(
                wbResult,
                nomeAba,
                "LORLENIA - QUEBRA DE SEQUÊNCIA NUMÉRICA (" + nomeAba + ")",
                $"{gaps.Count} faixa(s) com numeração faltante identificada(s)",
                cabecalhos,
                linhas,
                colunasInteiro: new[] { 4, 5, 6, 7, 8 }
            );

            MessageBox.Show(
                $"Foram identificadas {gaps.Count} faixa(s) com quebra de sequência numérica na aba '{nomeAba}'.",
                "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
