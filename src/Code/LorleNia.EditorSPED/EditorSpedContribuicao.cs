using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LorleNia.EditorSPED
{
    public partial class EditorSpedContribuicao
    {
        // ==========================================================
        // 1. EXPORTAÇÃO RECURSIVA DA ÁRVORE DE REGISTROS
        // ==========================================================
        private static void ProcessarNo(SpedRow noAtual, ILookup<string, SpedRow> filhosLookup, List<string> linhasTxt, Dictionary<string, int> countBlocks, OpcoesExportacaoSped opcoes = null)
        {
            // Returns before writing or counting, so every register starting with 9 and its
            // children stay out of linhasTxt and countBlocks.
            if (noAtual.Reg.StartsWith("9")) return; // Ignora as linhas geradas de 9001, 9900 e 9999 da planilha

            // Filtro de exportação: omite o C140 e todos os seus filhos
            if (opcoes != null && opcoes.OmitirC140 && noAtual.Reg == "C140") return;

            linhasTxt.Add("|" + string.Join("|", noAtual.Campos) + "|");

            // Only lines actually written are counted; an omitted C140 or C170 never reaches here.
            if (!countBlocks.ContainsKey(noAtual.Reg))
                countBlocks[noAtual.Reg] = 0;
            countBlocks[noAtual.Reg]++;

            // Without an id there is no key to look up children, so the node is a leaf.
            if (string.IsNullOrEmpty(noAtual.IdRegistro)) return;

            // Excludes a child whose id equals its parent's, which would recurse forever, since
            // the root has id 0 and parent 0. Blocks follow the smallest numeric id among siblings
            // sharing the register's first letter, which is import order. Within a block,
            // registers sort by code, and non-numeric ids sort last.
            var filhosEmFila = filhosLookup[noAtual.IdRegistro]
                .Where(filho => filho.IdRegistro != noAtual.IdRegistro)
                .GroupBy(filho => filho.Reg)
                .OrderBy(grupo => filhosLookup[noAtual.IdRegistro].Where(filho => filho.Reg.FirstOrDefault() == grupo.Key.FirstOrDefault()).Min(filho => int.TryParse(filho.IdRegistro, out int id) ? id : int.MaxValue)) // blocos na ordem importada; dentro do bloco, pela ordem do registro (ThenBy)
                .ThenBy(grupo => grupo.Key);
            foreach (var regGroup in filhosEmFila)
            {
                // Ids grow by 10 on import, so numeric order replays file order within one
                // register.
                foreach (var filho in regGroup.OrderBy(filho => int.TryParse(filho.IdRegistro, out int id) ? id : int.MaxValue))
                {
                    // Filtro de exportação (Fiscal): omite os C170 das notas de emissão própria (IND_EMIT = 0)
                    if (opcoes != null && opcoes.OmitirC170EmissaoPropria && filho.Reg == "C170" && noAtual.Campos.Length > 2 && noAtual.Campos[2] == "0") continue;
                    ProcessarNo(filho, filhosLookup, linhasTxt, countBlocks, opcoes);
                }
            }
        }

        // ==========================================================
        // 2. IMPORTAÇÃO DOS ARQUIVOS PARA O EXCEL
        // ==========================================================
        private static void ImportarParaExcel(string[] caminhosArquivos, OpcoesImportacaoSped opcoes = null, bool isFiscal = false)
        {
            // Encoding.GetEncoding(1252) throws on .NET Core without this code page provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var dadosTotais = new Dictionary<string, List<string[]>>();
            int arquivoIdSequencial = 1;

            // Controla quais nomes de abas já foram geradas previamente na execução atual 
            // impedindo colisão de sheets caso dois arquivos informem o mesmo CNPJ/Período/Num
            var nomesAbasGerados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Indexes count the empty element before the first pipe: in
            // "|0000|COD_VER|COD_FIN|DT_INI|", DT_INI lands at 4.
            int iDtIni = isFiscal ? 4 : 6, iCnpj = isFiscal ? 7 : 9; // 0000 do SPED Fiscal: |0000|COD_VER|COD_FIN|DT_INI|DT_FIN|NOME|CNPJ|CPF|
            // Starts at 10 because 0 is the root's id.
            int autoPaiStart = 10; // ID sequencial global dos registros (10, 20, 30…)

            foreach (string arquivo in caminhosArquivos)
            {
                // Leitura Antecipada do Cabeçalho para Nomear Aba e aplicar os filtros
                var linhasLidas = File.ReadLines(arquivo, Encoding.GetEncoding(1252)); // ANSI padrão SPED
                // ReadLines is lazy, so this stops at the first 0000 line; the whole file is read
                // again below. A file without 0000 skips validation and the period filter.
                string headerLine = linhasLidas.FirstOrDefault(l => l.StartsWith("|0000"));

                // Valida se o cabeçalho tem o formato do SPED Contribuições
                if (headerLine != null)
                {
                    // Index 2 is readable once Length exceeds iDtIni. COD_VER must have 3
                    // characters and DT_INI 8.
                    var colunas_header = headerLine.Split('|');
                    // Verifica tamanho mínimo seguro para evitar IndexOutOfRange exception
                    if (colunas_header.Length <= iDtIni || colunas_header[iDtIni].Length != 8 || colunas_header[2].Length != 3 || colunas_header[2] == "LECD" || colunas_header[2] == "LECF")
                    {
                        MessageBox.Show("O arquivo " + System.IO.Path.GetFileName(arquivo) + (isFiscal ? " não parece ser um SPED Fiscal. (Pode ser Contribuições, ECD ou ECF)." : " não parece ser um SPED Contribuições. (Pode ser Fiscal, ECD ou ECF)."), "Arquivo Inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Skipped files do not advance arquivoIdSequencial.
                        continue;
                    }
                }

                // Filtro por período
                if (opcoes != null && !string.IsNullOrEmpty(opcoes.PeriodoMMAAAA) && headerLine != null)
                {
                    var cH = headerLine.Split('|');
                    // cH[6] é Data Inicial. Formato esperado: DDMMAAAA -> ex: 01012024
                    string dtIni = cH.Length > iDtIni ? cH[iDtIni].Trim() : "";
                    // "01012024" gives "012024", compared literally with PeriodoMMAAAA.
                    string periodoArquivo = dtIni.Length == 8 ? dtIni.Substring(2, 6) : ""; // MMAAAA
                    if (periodoArquivo != opcoes.PeriodoMMAAAA) continue; // O arquivo inteiro é descartado!
                }

                // Extração do Nome com CNPJ_DataInicial_DataFinal_Num
                string nomeAba = "";
                if (headerLine != null)
                {
                    var cols_nome = headerLine.Split('|');
                    string num = cols_nome.Length > 3 ? cols_nome[3].Trim() : "";
                    string dtIni = cols_nome.Length > iDtIni ? cols_nome[iDtIni].Trim() : ""; // DDMMAAAA
                    string dtFin = cols_nome.Length > iDtIni + 1 ? cols_nome[iDtIni + 1].Trim() : ""; // DDMMAAAA
                    // A blank CNPJ falls back to the following column.
                    string cnpj = cols_nome.Length > iCnpj && !string.IsNullOrWhiteSpace(cols_nome[iCnpj]) ? cols_nome[iCnpj].Trim() : (cols_nome.Length > iCnpj + 1 ? cols_nome[iCnpj + 1].Trim() : "");

                    if (!string.IsNullOrEmpty(cnpj) || !string.IsNullOrEmpty(dtIni))
                    {
                        // With empty CNPJ and num, "_01012024_31012024_" trims to
                        // "01012024_31012024".
                        nomeAba = $"{cnpj}_{dtIni}_{dtFin}_{num}".Trim('_');
                    }
                }

                if (string.IsNullOrEmpty(nomeAba)) 
                {
                    nomeAba = arquivoIdSequencial.ToString();
                }

                string nomeBase = nomeAba;
                int sufixo = 2;
                // Case-insensitive, so a repeated "X" becomes "X_2", then "X_3".
                while (nomesAbasGerados.Contains(nomeAba))
                {
                    nomeAba = $"{nomeBase}_{sufixo}";
                    sufixo++;
                }
                nomesAbasGerados.Add(nomeAba);
                arquivoIdSequencial++;

                string[] linhasArquivo = File.ReadAllLines(arquivo, Encoding.GetEncoding(1252));
                // Maps each level to the id of the last kept register at that level; level 0 maps
                // to the root, 0.
                var pilhaPadres = new Dictionary<int, int> { { 0, 0 } };
                int nivelPulo = -1; // Nível do registro cujos filhos estão sendo pulados

                foreach (var linha in linhasArquivo)
                {
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("|")) continue;

                    string[] cols = linha.Split('|');
                    if (cols.Length < 3) continue;

                    string reg = cols[1];
                    if (reg == "9999" || reg == "9900") continue; // Ignorar trailers do SPED (Controle do sistema)

                    int nivel = isFiscal ? EditorSpedFiscal.ObterNivelRegistro(reg) : ObterNivelRegistro(reg);

                    // Pulo dos filhos de um registro descartado
                    if (nivelPulo >= 0)
                    {
                        // Skipped lines consume no id and never update pilhaPadres.
                        if (nivel > nivelPulo)
                        {
                            continue; // Ignora a linha (Filho de registro barrado)
                        }
                        else
                        {
                            // The line that ends the skip is processed normally and may start a
                            // new skip.
                            nivelPulo = -1; // Voltamos ao nível do registro barrado, então desliga o pulo
                        }
                    }

                    // Emissões Próprias (IND_EMIT == 0)
                    if (opcoes != null && opcoes.IgnorarEmissoesProprias)
                    {
                        if (reg == "C100" || reg == "D100" || reg == "A100")
                        {
                            // cols[0] is empty and cols[1] is the register, so IND_EMIT sits at 3.
                            if (cols.Length > 3 && cols[3].Trim() == "0") // IND_EMIT == 0
                            {
                                nivelPulo = nivel; // Pula também os filhos (C110, C170, C190, C195 e afins)
                                continue; // Pula a linha do C100 também
                            }
                        }
                    }

                    int paiLocal = 0; // Topo da árvore
                    if (nivel > 0)
                    {
                        // Takes the nearest shallower level that has an entry, so a gap in levels
                        // still finds an ancestor; with none the parent stays 0.
                        for (int n = nivel - 1; n >= 0; n--)
                        {
                            if (pilhaPadres.ContainsKey(n))
                            {
                                paiLocal = pilhaPadres[n];
                                break;
                            }
                        }
                    }

                    // Set only after the parent search, so a register never becomes its own
                    // parent.
                    pilhaPadres[nivel] = autoPaiStart;

                    var arrayFinal = new List<string>();
                    // Row layout: sheet name, id, parent id, then the fields starting with the
                    // register code.
                    arrayFinal.Add(nomeAba);
                    arrayFinal.Add(autoPaiStart.ToString()); // ID sequencial do registro
                    arrayFinal.Add(paiLocal.ToString());     // ID do registro pai, calculado pelo nível

                    // Copia os campos da linha após as colunas de controle
                    for (int i = 1; i < cols.Length; i++)
                    {
                        // Descarta o vazio final do split, p.ex: "|0000|A|0|": split dá "", "0000", "A", "0", ""
                        if (i == cols.Length - 1 && string.IsNullOrEmpty(cols[i]))
                            continue;

                        arrayFinal.Add(cols[i]);
                    }

                    if (!dadosTotais.ContainsKey(reg)) dadosTotais[reg] = new List<string[]>();
                    dadosTotais[reg].Add(arrayFinal.ToArray());

                    // Ids run across all files, so they stay unique in dadosTotais.
                    autoPaiStart += 10;
                }
            }

            GerarAbas(dadosTotais, isFiscal);
        }
    }
}
