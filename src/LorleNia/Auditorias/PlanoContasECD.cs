/*
 * Extracts a chart of accounts from one or more ECD text files. After a license check, the user
 * picks the files, LerPlanoContas parses them into sorted account items plus the company name and
 * period, and the result is passed to ExportarPlanoContas. Parsing reads pipe-delimited lines:
 * 0000 records supply the company name and the earliest start and latest end dates across all
 * files, I050 records create accounts, and I051 records attach referential accounts to the most
 * recent I050 account. Exceptions anywhere in the flow are logged and shown in a message box
 * instead of propagating.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace LorleNia.Auditorias
{
    public static partial class PlanoContasECD
    {
        internal static void Executar()
        {
            // When PodeExecutar is false this returns silently; ExecutarLicenciado itself performs
            // no license check.
            if (!LorleNia.Licenciamento.LicenseManager.PodeExecutar()) return;
            ExecutarLicenciado();
        }

        internal static void ExecutarLicenciado()
        {
            try
            {
                MessageBox.Show("PASSO 1: Selecione o(s) arquivo(s) da ECD (SPED Contábil).", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                string[] arquivos = LorleNia.FuncUteis.Dialogos.SelecionarArquivos("Selecione os arquivos da ECD", "Arquivos TXT (*.txt)|*.txt");
                // A cancelled dialog or an empty selection ends the flow without logging or any
                // message.
                if (arquivos == null || arquivos.Length == 0) return;

                LorleNia.Utils.Logger.LogInfo("Iniciando extração do Plano de Contas da ECD.");

                var (plano, empresa, inicio, fim) = LerPlanoContas(arquivos);

                // An empty plan means no I050 record with a non-empty account code was read, so
                // export is skipped.
                if (plano.Count == 0)
                {
                    MessageBox.Show("Nenhuma conta contábil encontrada nos registros I050!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                ExportarPlanoContas(plano, empresa, inicio, fim);
                MessageBox.Show("Plano de Contas extraído com sucesso!", "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                LorleNia.Utils.Logger.LogError(ex, "Erro ao extrair Plano de Contas da ECD");
                MessageBox.Show("Ocorreu um erro ao processar o Plano de Contas. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static (List<PlanoContaItem>, string, string, string) LerPlanoContas(string[] arquivos)
        {
            // Registering the code-pages provider makes code page 1252 obtainable on runtimes
            // where it is not built in.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(1252);

            var dicPlano = new Dictionary<string, PlanoContaItem>();
            string empresa = "";
            // These sentinels mean no date was parsed; they become empty strings when the result
            // is built.
            System.DateTime minDt = System.DateTime.MaxValue;
            System.DateTime maxDt = System.DateTime.MinValue;

            // This value carries across lines and across files, so an I051 at the start of a file
            // attaches to the last I050 of the previous file.
            string contaAtual = "";

            foreach (string arq in arquivos)
            {
                using (StreamReader sr = new StreamReader(arq, encoding))
                {
                    string linha;
                    while ((linha = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5 || linha[0] != '|') continue;

                        int idx = linha.IndexOf('|', 1);
                        // An index of 1 means the line starts with two pipes and has an empty
                        // register code.
                        if (idx <= 1) continue;

                        string reg = linha.Substring(1, idx - 1);
                        // Because the line starts with a pipe, campos[0] is empty and campos[1] is
                        // the register code; for example, "|0000|x|01012020|31122020|Name|" gives
                        // start date campos[3], end date campos[4] and name campos[5].
                        var campos = linha.Split('|');

                        if (reg == "0000")
                        {
                            // Only the first non-empty company name is kept; later files do not
                            // overwrite it.
                            if (string.IsNullOrEmpty(empresa) && campos.Length > 5) empresa = campos[5].Trim();
                            if (campos.Length > 4)
                            {
                                // Dates that fail the exact ddMMyyyy parse are ignored rather than
                                // aborting the file.
                                if (System.DateTime.TryParseExact(campos[3], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out var d1) && d1 < minDt) minDt = d1;
                                if (System.DateTime.TryParseExact(campos[4], "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out var d2) && d2 > maxDt) maxDt = d2;
                            }
                        }
                        else if (reg == "I050")
                        {
                            string dtAlt = campos.Length > 2 ? FormatDataSped(campos[2]) : "";
                            string codNat = campos.Length > 3 ? campos[3].Trim() : "";
                            string tipo = campos.Length > 4 ? campos[4].Trim().ToUpperInvariant() : "";
                            string nivel = campos.Length > 5 ? campos[5].Trim() : "";
                            string conta = campos.Length > 6 ? campos[6].Trim() : "";
                            string contaSup = campos.Length > 7 ? campos[7].Trim() : "";
                            string desc = campos.Length > 8 ? campos[8].Trim() : "";

                            // This is set before the duplicate check, so I051 lines after a
                            // repeated code attach to the first stored item, and an empty code
                            // disables the following I051 lines.
                            contaAtual = conta;

                            if (!string.IsNullOrEmpty(conta) && !dicPlano.ContainsKey(conta))
                            {
                                // The first I050 for a code wins; any type other than S, including
                                // an empty one, becomes Analítica.
                                dicPlano[conta] = new PlanoContaItem
                                {
                                    Codigo = conta,
                                    ContaSuperior = contaSup,
                                    Nivel = nivel,
                                    Tipo = tipo == "S" ? "Sintética" : "Analítica",
                                    CodigoNatureza = codNat,
                                    DescricaoNatureza = ObterDescricaoNatureza(codNat),
                                    Descricao = desc,
                                    DataInclusaoAlteracao = dtAlt
                                };
                            }
                        }
                        else if (reg == "I051" && !string.IsNullOrEmpty(contaAtual) && dicPlano.TryGetValue(contaAtual, out var ctObj))
                        {
                            string vlRef = "";
                            // The last non-blank field from index 2 onward is taken; for
                            // "|I051|10|3.01.01|" the trailing empty element is skipped and
                            // "3.01.01" is used.
                            for (int i = campos.Length - 1; i >= 2; i--)
                            {
                                if (!string.IsNullOrWhiteSpace(campos[i]))
                                {
                                    vlRef = campos[i].Trim();
                                    break;
                                }
                            }

                            if (!string.IsNullOrEmpty(vlRef))
                            {
                                // Several referential accounts are joined with " / ", and a value
                                // already present as a substring of the joined text is not
                                // appended again.
                                if (string.IsNullOrEmpty(ctObj.ContaReferencial)) ctObj.ContaReferencial = vlRef;
                                else if (!ctObj.ContaReferencial.Contains(vlRef)) ctObj.ContaReferencial += " / " + vlRef;
                            }
                        }
                    }
                }
            }

            var lista = new List<PlanoContaItem>(dicPlano.Values);
            // Ordinal comparison sorts character by character, so "10" comes before "2".
            lista.Sort((a, b) => string.Compare(a.Codigo, b.Codigo, System.StringComparison.Ordinal));

            string inicio = minDt == System.DateTime.MaxValue ? "" : minDt.ToString("dd/MM/yyyy");
            string fim = maxDt == System.DateTime.MinValue ? "" : maxDt.ToString("dd/MM/yyyy");

            return (lista, empresa, inicio, fim);
        }

        /// <summary>
        /// Known nature codes get a labelled text, and any other code, including an empty one, is
        /// returned unchanged.
        /// </summary>
        private static string ObterDescricaoNatureza(string codNat)
        {
            switch (codNat)
            {
                case "01": return "01 - Ativo";
                case "02": return "02 - Passivo";
                case "03": return "03 - Patrimônio Líquido";
                case "04": return "04 - Resultado";
                case "05": return "05 - Contas de Compensação";
                case "09": return "09 - Outras";
                default: return codNat;
            }
        }


    }
}
