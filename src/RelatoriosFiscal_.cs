/*
 * Lets the user pick pipe-delimited TXT files, parses each one line by line into a flat list of
 * NotaItem rows, and hands the combined list to GerarRelatorioExcel. Executar drives the flow and
 * reports the outcome in message boxes. ProcessarArquivoTXT keeps per-file lookup tables of
 * participants (0150) and products (0200), plus declarant fields from 0000, and copies them into
 * the rows it emits. C100 and D100 headers are held as pending state and only their child records
 * become rows; they are flushed when the next header of the same kind arrives or the file ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.Relatorios
{
    public partial class RelatorioNotasFiscal
    {
        /// <summary>
        /// Any exception from file selection, parsing or report generation is caught below, logged
        /// and shown as a generic error box, so nothing propagates to the caller.
        /// </summary>
        internal static void Executar()
        {
            try
            {
                string[] arquivos = Dialogos.SelecionarArquivos("Selecione os arquivos do SPED Fiscal", "Arquivos TXT (*.txt)|*.txt");
                // Cancelling the dialog or selecting nothing ends silently, without logging.
                if (arquivos == null || arquivos.Length == 0) return;

                Logger.LogInfo("Iniciando geração de relatório de notas FISCAL a partir de TXT.");
                // One list accumulates rows from every selected file, in file order and then line
                // order, so several declarants can end up in the same report.
                var itensGerais = new List<NotaItem>();

                foreach (var caminho in arquivos)
                {
                    // Each file is parsed with its own fresh lookup tables, so a code in one file
                    // never resolves against entries from another.
                    ProcessarArquivoTXT(caminho, itensGerais);
                }

                // When every file yielded zero rows, for example only header and lookup records,
                // no report is generated.
                if (itensGerais.Count == 0)
                {
                    MessageBox.Show("Nenhum dado encontrado nos arquivos selecionados.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                GerarRelatorioExcel(itensGerais);
                MessageBox.Show("Relatório SPED Fiscal gerado com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao gerar relatório SPED Fiscal detalhado.");
                MessageBox.Show("Ocorreu um erro ao gerar o relatório. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends the rows parsed from one file to itensGerais. Lookups are filled as lines are
        /// read, so a 0150 or 0200 that appears after the record referencing it leaves that row
        /// with empty participant or product fields.
        /// </summary>
        private static void ProcessarArquivoTXT(string caminho, List<NotaItem> itensGerais)
        {
            // Keyed by code; a repeated code overwrites the earlier entry, so the last one read
            // wins.
            var participantes = new Dictionary<string, Participante>();
            var produtos = new Dictionary<string, Produto>();

            // Declarant fields start empty and are copied into every row emitted after the 0000
            // line; rows read before it carry empty strings.
            string periodo = "";
            string cnpjDecl = "";
            string nomeDecl = "";

            // Pending C100 header and its children; the header itself is never added as a row.
            NotaItem curC100 = null;
            var curC170s = new List<NotaItem>();
            var curC190s = new List<NotaItem>();

            NotaItem curD100 = null;
            var curD190s = new List<NotaItem>();

            // Flushes the pending C100: its C170 item lines take priority, and C190 summary lines
            // are used only when the document had no C170, so one document appears either by items
            // or by summaries, never both. Example: 2 C170 and 3 C190 give 2 rows; 0 C170 and 3
            // C190 give 3; neither gives none. AddRange copies the references out, so clearing the
            // reused lists afterwards is safe.
            Action FinalizarC100 = () => {
                if (curC100 != null)
                {
                    if (curC170s.Count > 0) itensGerais.AddRange(curC170s);
                    else if (curC190s.Count > 0) itensGerais.AddRange(curC190s);
                    curC100 = null;
                    curC170s.Clear();
                    curC190s.Clear();
                }
            };

            // Same flush for D100, which only has D190 children; a D100 without any D190 produces
            // no row.
            Action FinalizarD100 = () => {
                if (curD100 != null)
                {
                    if (curD190s.Count > 0) itensGerais.AddRange(curD190s);
                    curD100 = null;
                    curD190s.Clear();
                }
            };

            // Read as ISO-8859-1 so each byte maps to one character; the reader is disposed only
            // after the final flush calls below.
            using (var sr = new StreamReader(caminho, System.Text.Encoding.GetEncoding("ISO-8859-1")))
            {
                string linha;
                while ((linha = sr.ReadLine()) != null)
                {
                    // Lines start with a pipe, so "|C100|0|..." splits into campos[0] empty and
                    // campos[1] the record code, with later indices matching layout positions.
                    // Every field read below checks campos.Length and falls back to "" on short
                    // lines.
                    var campos = linha.Split('|');
                    // Skips blank lines and lines without any pipe.
                    if (campos.Length < 2) continue;

                    string reg = campos[1];

                    if (reg == "0000")
                    {
                        periodo = campos.Length > 4 ? campos[4] : "";
                        nomeDecl = campos.Length > 6 ? campos[6] : "";
                        cnpjDecl = campos.Length > 7 ? campos[7] : "";
                        // An eight-character value is regrouped, e.g. "12345678" becomes
                        // "12/34/5678"; shorter values are kept as they are.
                        if (periodo.Length >= 8)
                            periodo = periodo.Substring(0, 2) + "/" + periodo.Substring(2, 2) + "/" + periodo.Substring(4, 4);
                        // Only values of exactly 14 characters go through FormatCNPJ; others are
                        // stored raw.
                        if (cnpjDecl.Length == 14)
                            cnpjDecl = FormatCNPJ(cnpjDecl);
                    }
                    else if (reg == "0150")
                    {
                        string cCodParticipante = campos.Length > 2 ? campos[2] : "";
                        string xNome = campos.Length > 3 ? campos[3] : "";
                        string cnpjRaw = campos.Length > 5 ? campos[5] : "";
                        string cpfRaw = campos.Length > 6 ? campos[6] : "";
                        // Index 5 is used when non-empty, otherwise index 6; whichever is chosen
                        // is passed through FormatCNPJ.
                        participantes[cCodParticipante] = new Participante 
                        { 
                            Nome = xNome, 
                            CNPJ = FormatCNPJ(!string.IsNullOrEmpty(cnpjRaw) ? cnpjRaw : cpfRaw) 
                        };
                    }
                    else if (reg == "0200")
                    {
                        string cCodProd = campos.Length > 2 ? campos[2] : "";
                        produtos[cCodProd] = new Produto 
                        { 
                            Descricao = campos.Length > 3 ? campos[3] : "",
                            CodigoBarra = campos.Length > 4 ? campos[4] : "",
                            NCM = campos.Length > 8 ? campos[8] : "", 
                            EXTIPI = campos.Length > 9 ? campos[9] : "", 
                            CodigoServico = campos.Length > 11 ? campos[11] : "" 
                        };
                    }
                    else if (reg == "B020")
                    {
                        string ind = campos.Length > 2 ? campos[2] : "";
                        string codPart = campos.Length > 4 ? campos[4] : "";
                        // An unknown participant code yields a new blank Participante, so CNPJ and
                        // Nome take its default values.
                        var part = participantes.ContainsKey(codPart) ? participantes[codPart] : new Participante();
                        // Indicator "0" maps to Entrada, "1" to Saída, and anything else to an
                        // empty string.
                        string es = ind == "0" ? "Entrada" : (ind == "1" ? "Saída" : "");

                        // B020 lines have no children here, so each one becomes a row immediately.
                        itensGerais.Add(new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl, Tipo = "B020",
                            EntradaSaida = es, Data = campos.Length > 10 ? campos[10] : "",
                            NF = campos.Length > 8 ? campos[8] : "", ChaveAcesso = campos.Length > 9 ? campos[9] : "",
                            CNPJ = part.CNPJ, Nome = part.Nome, Valor = campos.Length > 12 ? campos[12] : ""
                        });
                    }
                    else if (reg == "C100")
                    {
                        // A new C100 first flushes the previous one, so children always attach to
                        // the most recent header.
                        FinalizarC100();
                        string ind = campos.Length > 2 ? campos[2] : "";
                        string codPart = campos.Length > 4 ? campos[4] : "";
                        var part = participantes.ContainsKey(codPart) ? participantes[codPart] : new Participante();
                        string es = ind == "0" ? "Entrada" : (ind == "1" ? "Saída" : "");

                        curC100 = new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl, 
                            EntradaSaida = es,
                            Data = campos.Length > 10 ? campos[10] : "", NF = campos.Length > 8 ? campos[8] : "",
                            ChaveAcesso = campos.Length > 9 ? campos[9] : "",
                            CNPJ = part.CNPJ, Nome = part.Nome
                        };
                    }
                    else if (reg == "C170" && curC100 != null)
                    {
                        // C170 and C190 lines seen before any C100 are ignored; curC100 stays set
                        // until the next C100 or end of file, so these lines attach to the last
                        // C100 even if other record types come between.
                        string codItem = campos.Length > 3 ? campos[3] : "";
                        // Product looked up by the item code at index 3; the description falls
                        // back to the line's own text at index 4 when the 0200 entry is missing or
                        // has an empty description.
                        var prod = produtos.ContainsKey(codItem) ? produtos[codItem] : new Produto();
                        string descLinha = campos.Length > 4 ? campos[4] : "";

                        curC170s.Add(new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl, Tipo = "C170",
                            EntradaSaida = curC100.EntradaSaida, Data = curC100.Data, NF = curC100.NF,
                            ChaveAcesso = curC100.ChaveAcesso, CNPJ = curC100.CNPJ, Nome = curC100.Nome,
                            CodigoProduto = codItem, DescricaoProduto = !string.IsNullOrEmpty(prod.Descricao) ? prod.Descricao : descLinha,
                            NCM = prod.NCM, EXTIPI = prod.EXTIPI, CodigoBarra = prod.CodigoBarra, CodigoServico = prod.CodigoServico,
                            Valor = campos.Length > 7 ? campos[7] : "", ValorDesconto = campos.Length > 8 ? campos[8] : "",
                            CST_ICMS = campos.Length > 10 ? campos[10] : "", CFOP = campos.Length > 11 ? campos[11] : "",
                            BaseICMS = campos.Length > 13 ? campos[13] : "", AliquotaICMS = campos.Length > 14 ? campos[14] : "",
                            ValorICMS = campos.Length > 15 ? campos[15] : "",
                            ValorICMSST = campos.Length > 18 ? campos[18] : "", ValorIPI = campos.Length > 24 ? campos[24] : ""
                        });
                    }
                    else if (reg == "C190" && curC100 != null)
                    {
                        // Summary rows copy the header's identifying fields and take tax fields
                        // from the line itself; product fields stay unset.
                        curC190s.Add(new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl, Tipo = "C190",
                            EntradaSaida = curC100.EntradaSaida, Data = curC100.Data, NF = curC100.NF,
                            ChaveAcesso = curC100.ChaveAcesso, CNPJ = curC100.CNPJ, Nome = curC100.Nome,
                            CST_ICMS = campos.Length > 2 ? campos[2] : "", CFOP = campos.Length > 3 ? campos[3] : "",
                            AliquotaICMS = campos.Length > 4 ? campos[4] : "", Valor = campos.Length > 5 ? campos[5] : "",
                            BaseICMS = campos.Length > 6 ? campos[6] : "", ValorICMS = campos.Length > 7 ? campos[7] : "",
                            ValorICMSST = campos.Length > 9 ? campos[9] : "", ValorIPI = campos.Length > 11 ? campos[11] : ""
                        });
                    }
                    else if (reg == "D100")
                    {
                        // D100 state is independent of C100, so a C100 and a D100 can both be
                        // pending at once.
                        FinalizarD100();
                        string ind = campos.Length > 2 ? campos[2] : "";
                        string codPart = campos.Length > 4 ? campos[4] : "";
                        var part = participantes.ContainsKey(codPart) ? participantes[codPart] : new Participante();
                        string es = ind == "0" ? "Entrada" : (ind == "1" ? "Saída" : "");

                        // Positions here are shifted by one compared with C100: NF at 9, access
                        // key at 10, date at 11.
                        curD100 = new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl,
                            EntradaSaida = es,
                            Data = campos.Length > 11 ? campos[11] : "", NF = campos.Length > 9 ? campos[9] : "",
                            ChaveAcesso = campos.Length > 10 ? campos[10] : "",
                            CNPJ = part.CNPJ, Nome = part.Nome
                        };
                    }
                    else if (reg == "D190" && curD100 != null)
                    {
                        // Unlike C190, these rows set no ICMS-ST or IPI values.
                        curD190s.Add(new NotaItem {
                            Periodo = periodo, CNPJDeclarante = cnpjDecl, NomeDeclarante = nomeDecl, Tipo = "D190",
                            EntradaSaida = curD100.EntradaSaida, Data = curD100.Data, NF = curD100.NF,
                            ChaveAcesso = curD100.ChaveAcesso, CNPJ = curD100.CNPJ, Nome = curD100.Nome,
                            CST_ICMS = campos.Length > 2 ? campos[2] : "", CFOP = campos.Length > 3 ? campos[3] : "",
                            AliquotaICMS = campos.Length > 4 ? campos[4] : "", Valor = campos.Length > 5 ? campos[5] : "",
                            BaseICMS = campos.Length > 6 ? campos[6] : "", ValorICMS = campos.Length > 7 ? campos[7] : ""
                        });
                    }
                }
                // Final flush of the last pending headers; without it the children of the last
                // document of each kind in the file would be dropped.
                FinalizarC100();
                FinalizarD100();
            }
        }
    }
}
