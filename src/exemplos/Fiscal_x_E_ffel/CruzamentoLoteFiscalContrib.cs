/*
 * Cross-checks a batch of SPED Fiscal files against SPED Contribuições files and collects the
 * Fiscal documents that are missing from Contribuições or whose totals differ. The user picks both
 * file sets, each set is parsed line by line into SQLite tables prefixed FIS_ or CON_, and SQL
 * joins over those tables pick the Fiscal documents to report. Each reported parent/child pair is
 * laid out as a fixed-width string row and handed to a two-sheet Excel export. The required order
 * is license check, database recreation, Fiscal import, Contribuições import, then report, because
 * the report only reads what the imports stored. During import, three local variables track the
 * current parent document so that child registers receive its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ExcelDna.Integration;
using LorleNia.Licenciamento;
using LorleNia.FuncUteis;
using LorleNia.Utils;

namespace LorleNia.Auditorias
{
    public static partial class CruzamentoLoteFiscalContrib
    {
        /// <summary>
        /// Entry point: the license gate comes first, and the licensed variant runs the whole flow.
        /// </summary>
        internal static void ExecutarCruzamentoLote()
        {
            // When the license check fails, the method returns with no message and no database
            // work.
            if (!LicenseManager.PodeExecutar()) return;
            ExecutarCruzamentoLoteLicenciado();
        }

        /// <summary>
        /// The whole workflow sits in one try, so any exception from the dialogs, imports or report
        /// ends as a log entry and an error box instead of reaching the caller.
        /// </summary>
        internal static void ExecutarCruzamentoLoteLicenciado()
        {
            try
            {
                MessageBox.Show("PASSO 1: Selecione os arquivos do SPED FISCAL (ICMS/IPI) para o cruzamento em lote.",
                    "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var arquivosFis = Dialogos.SelecionarArquivos("Selecione os arquivos do SPED Fiscal", "Arquivos TXT (*.txt)|*.txt");
                // Cancelling or selecting nothing ends the flow before the database is touched.
                if (arquivosFis == null || arquivosFis.Length == 0) return;

                MessageBox.Show("PASSO 2: Selecione os arquivos do SPED CONTRIBUIÇÕES (PIS/COFINS) correspondentes.",
                    "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var arquivosCon = Dialogos.SelecionarArquivos("Selecione os arquivos do SPED Contribuições", "Arquivos TXT (*.txt)|*.txt");
                // Both file sets are required before any database work begins.
                if (arquivosCon == null || arquivosCon.Length == 0) return;

                Logger.LogInfo("Iniciando cruzamento Fiscal x Contribuições via SQLite.");

                // Runs once before both imports, so the FIS and CON tables are filled in the same
                // database that the report later reads.
                SQLiteHelper.RecreateDatabaseCruzamento();

                // Each call commits its own transaction, so if the CON import throws, the FIS rows
                // already committed stay in the database.
                ImportarArquivos(arquivosFis, "FIS");
                ImportarArquivos(arquivosCon, "CON");

                // When nothing diverges, the report shows its own message and returns normally, so
                // the success box below is shown as well.
                GerarRelatorioExcelDivergencias();

                MessageBox.Show("Cruzamento concluído com sucesso! O relatório gerado está pronto para ser revisado e injetado no SPED Contribuições.",
                    "LorleNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro no Cruzamento em Lote Fiscal x Contribuições.");
                MessageBox.Show("Ocorreu um erro ao processar o cruzamento. Verifique os logs.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The prefixo argument is interpolated into every table name ("FIS" gives FIS_C100,
        /// FIS_C_FILHOS and so on), so it must form a valid table-name prefix.
        /// </summary>
        private static void ImportarArquivos(string[] arquivos, string prefixo)
        {
            // Without the code-pages provider, code page 1252 cannot be obtained on .NET
            // Core-based runtimes; every file is decoded as Windows-1252.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Encoding cp1252 = Encoding.GetEncoding(1252);

            // One connection and one transaction cover every file in the batch. The commit happens
            // only after the last file, so an exception in any file disposes the uncommitted
            // transaction and rolls back the whole batch for this prefix.
            using (var conn = SQLiteHelper.GetConnection())
            {
                using (var trans = conn.BeginTransaction())
                {
                    using (var cmdInsertPai = conn.CreateCommand())
                    {
                        // The parent row stores the full raw line alongside its key fields, so the
                        // report can later lay out every field of the document.
                        cmdInsertPai.CommandText = $"INSERT INTO {prefixo}_C100 (Chv_Nfe, Num_Doc, Dt_Doc, Vl_Doc, LinhaCompleta) VALUES (@c,@n,@d,@v,@l)";
                        cmdInsertPai.Parameters.Add("@c", SqliteType.Text);
                        cmdInsertPai.Parameters.Add("@n", SqliteType.Text);
                        cmdInsertPai.Parameters.Add("@d", SqliteType.Text);
                        cmdInsertPai.Parameters.Add("@v", SqliteType.Real);
                        cmdInsertPai.Parameters.Add("@l", SqliteType.Text);

                        using (var cmdInsertFilhoC = conn.CreateCommand())
                        {
                            // Child rows are keyed by the NF-e access key of their parent and also
                            // keep the raw line.
                            cmdInsertFilhoC.CommandText = $"INSERT INTO {prefixo}_C_FILHOS (Chv_Nfe, Reg, LinhaCompleta) VALUES (@c,@r,@l)";
                            cmdInsertFilhoC.Parameters.Add("@c", SqliteType.Text);
                            cmdInsertFilhoC.Parameters.Add("@r", SqliteType.Text);
                            cmdInsertFilhoC.Parameters.Add("@l", SqliteType.Text);

                            using (var cmdInsertPaiD = conn.CreateCommand())
                            {
                                // Only D100 lines with Ind_Oper "0" ever reach this command, which
                                // is why the report filters on that value.
                                cmdInsertPaiD.CommandText = $"INSERT INTO {prefixo}_D100 (Chv_Cte, Num_Doc, Dt_Doc, Vl_Doc, Ind_Oper, LinhaCompleta) VALUES (@c,@n,@d,@v,@o,@l)";
                                cmdInsertPaiD.Parameters.Add("@c", SqliteType.Text);
                                cmdInsertPaiD.Parameters.Add("@n", SqliteType.Text);
                                cmdInsertPaiD.Parameters.Add("@d", SqliteType.Text);
                                cmdInsertPaiD.Parameters.Add("@v", SqliteType.Real);
                                cmdInsertPaiD.Parameters.Add("@o", SqliteType.Text);
                                cmdInsertPaiD.Parameters.Add("@l", SqliteType.Text);

                                using (var cmdInsertFilhoD = conn.CreateCommand())
                                {
                                    cmdInsertFilhoD.CommandText = $"INSERT INTO {prefixo}_D_FILHOS (Chv_Cte, Reg, LinhaCompleta) VALUES (@c,@r,@l)";
                                    cmdInsertFilhoD.Parameters.Add("@c", SqliteType.Text);
                                    cmdInsertFilhoD.Parameters.Add("@r", SqliteType.Text);
                                    cmdInsertFilhoD.Parameters.Add("@l", SqliteType.Text);

                                    using (var cmd0200 = conn.CreateCommand())
                                    {
                                        // In SQLite, INSERT OR REPLACE deletes any existing row
                                        // that conflicts on a uniqueness constraint, so a repeated
                                        // item code in a later line overwrites the earlier row
                                        // wherever such a constraint exists.
                                        cmd0200.CommandText = $"INSERT OR REPLACE INTO {prefixo}_0200 (Cod_Item, Descr, Cod_Barra, Ncm, Cest, Tipo_Item, Unid) VALUES (@c,@d,@b,@n,@s,@t,@u)";
                                        cmd0200.Parameters.Add("@c", SqliteType.Text);
                                        cmd0200.Parameters.Add("@d", SqliteType.Text);
                                        cmd0200.Parameters.Add("@b", SqliteType.Text);
                                        cmd0200.Parameters.Add("@n", SqliteType.Text);
                                        cmd0200.Parameters.Add("@s", SqliteType.Text);
                                        cmd0200.Parameters.Add("@t", SqliteType.Text);
                                        cmd0200.Parameters.Add("@u", SqliteType.Text);

                                        foreach (var arq in arquivos)
                                        {
                                            // The context is reset for each file, so a child line
                                            // at the start of a file cannot attach to a parent
                                            // left over from the previous file.
                                            string curNfe = "";
                                            string curCte = "";
                                            string curDocGlobal = "";

                                            using (var sr = new StreamReader(arq, cp1252))
                                            {
                                                string linha;
                                                while ((linha = sr.ReadLine()) != null)
                                                {
                                                    // Only lines that start with a pipe and have at
                                                    // least five characters are treated as registers;
                                                    // blank lines and other text are skipped.
                                                    if (string.IsNullOrWhiteSpace(linha) || linha.Length < 5 || linha[0] != '|') continue;
                                                    int nextPipe = linha.IndexOf('|', 1);
                                                    // A value of -1 (no second pipe) or 1 (an empty
                                                    // register between "||") means there is no register
                                                    // name to read.
                                                    if (nextPipe <= 1) continue;

                                                    // Example: for "|C100|0|1|...", nextPipe is 5 and
                                                    // Substring(1, 4) yields "C100".
                                                    string reg = linha.Substring(1, nextPipe - 1);

                                                    // 1. TABELA MESTRA 0200
                                                    if (reg == "0200")
                                                    {
                                                        // Because of the leading pipe, f[0] is empty, f[1]
                                                        // is the register and f[2] is the first data field.
                                                        var f = linha.Split('|');
                                                        if (f.Length > 2)
                                                        {
                                                            string c = f[2];
                                                            if (!string.IsNullOrEmpty(c))
                                                            {
                                                                // Field mapping: f[3] description, f[4] barcode,
                                                                // f[6] unit, f[7] item type, f[8] NCM and f[13]
                                                                // CEST; f[5] is not stored. Missing trailing fields
                                                                // become "", and unlike C100 the values are not
                                                                // trimmed.
                                                                cmd0200.Parameters["@c"].Value = c;
                                                                cmd0200.Parameters["@d"].Value = f.Length > 3 ? f[3] : "";
                                                                cmd0200.Parameters["@b"].Value = f.Length > 4 ? f[4] : "";
                                                                cmd0200.Parameters["@u"].Value = f.Length > 6 ? f[6] : "";
                                                                cmd0200.Parameters["@t"].Value = f.Length > 7 ? f[7] : "";
                                                                cmd0200.Parameters["@n"].Value = f.Length > 8 ? f[8] : "";
                                                                cmd0200.Parameters["@s"].Value = f.Length > 13 ? f[13] : "";
                                                                cmd0200.ExecuteNonQuery();
                                                            }
                                                        }
                                                    }
                                                    // 2. NOTA FISCAL MODELO 55
                                                    else if (reg == "C100")
                                                    {
                                                        var f = linha.Split('|');
                                                        // Every C100 switches the context to "C", even one
                                                        // with an empty key; its C170 children are then
                                                        // dropped by the empty-key check, and the report
                                                        // excludes empty keys.
                                                        curNfe = f.Length > 9 ? f[9].Trim() : "";
                                                        curCte = "";
                                                        curDocGlobal = "C";

                                                        cmdInsertPai.Parameters["@c"].Value = curNfe;
                                                        cmdInsertPai.Parameters["@n"].Value = f.Length > 8 ? f[8].Trim() : "";
                                                        cmdInsertPai.Parameters["@d"].Value = f.Length > 10 ? f[10].Trim() : "";
                                                        // When the line has fewer than 13 fields, the stored
                                                        // document value is 0.
                                                        cmdInsertPai.Parameters["@v"].Value = f.Length > 12 ? ParseDouble(f[12]) : 0d;
                                                        cmdInsertPai.Parameters["@l"].Value = linha;
                                                        cmdInsertPai.ExecuteNonQuery();
                                                    }
                                                    // 3. CONHECIMENTO DE TRANSPORTE
                                                    else if (reg == "D100")
                                                    {
                                                        var f = linha.Split('|');
                                                        // The operation indicator decides whether this D100
                                                        // becomes the current context at all.
                                                        string indOper = f.Length > 2 ? f[2].Trim() : "";

                                                        // Any D100 ends the C context, so a later C170
                                                        // cannot attach to the previous NF-e.
                                                        curNfe = "";

                                                        if (indOper == "0")
                                                        {
                                                            // Field mapping for a stored D100: key f[10], number
                                                            // f[9], date f[11], value f[15].
                                                            curCte = f.Length > 10 ? f[10].Trim() : "";
                                                            curDocGlobal = "D";

                                                            cmdInsertPaiD.Parameters["@c"].Value = curCte;
                                                            cmdInsertPaiD.Parameters["@n"].Value = f.Length > 9 ? f[9].Trim() : "";
                                                            cmdInsertPaiD.Parameters["@d"].Value = f.Length > 11 ? f[11].Trim() : "";
                                                            cmdInsertPaiD.Parameters["@v"].Value = f.Length > 15 ? ParseDouble(f[15]) : 0d;
                                                            cmdInsertPaiD.Parameters["@o"].Value = indOper;
                                                            cmdInsertPaiD.Parameters["@l"].Value = linha;
                                                            cmdInsertPaiD.ExecuteNonQuery();
                                                        }
                                                        else
                                                        {
                                                            // A D100 whose indicator is not "0" clears the
                                                            // context, so its D190 lines are ignored instead of
                                                            // being attached to an earlier document.
                                                            curCte = "";
                                                            curDocGlobal = "";
                                                        }
                                                    }
                                                    // 4. FILHOS DO C100
                                                    else if (curDocGlobal == "C" && reg == "C170")
                                                    {
                                                        // A C170 under a C100 with an empty key is
                                                        // discarded.
                                                        if (!string.IsNullOrEmpty(curNfe))
                                                        {
                                                            cmdInsertFilhoC.Parameters["@c"].Value = curNfe;
                                                            cmdInsertFilhoC.Parameters["@r"].Value = reg;
                                                            cmdInsertFilhoC.Parameters["@l"].Value = linha;
                                                            cmdInsertFilhoC.ExecuteNonQuery();
                                                        }
                                                    }
                                                    // 5. FILHOS DO D100
                                                    else if (curDocGlobal == "D" && reg == "D190")
                                                    {
                                                        // Likewise, a D190 is stored only when the current
                                                        // CT-e key is not empty.
                                                        if (!string.IsNullOrEmpty(curCte))
                                                        {
                                                            cmdInsertFilhoD.Parameters["@c"].Value = curCte;
                                                            cmdInsertFilhoD.Parameters["@r"].Value = reg;
                                                            cmdInsertFilhoD.Parameters["@l"].Value = linha;
                                                            cmdInsertFilhoD.ExecuteNonQuery();
                                                        }
                                                    }
                                                    // 6. DETECTAR RESET DE CONTEXTO
                                                    else if (curDocGlobal == "C" && reg.StartsWith("C1"))
                                                    {
                                                        // Continua imputando no C100 atual
                                                    }
                                                    else if (curDocGlobal == "D" && reg.StartsWith("D1"))
                                                    {
                                                        // Continua imputando no D100 atual
                                                    }
                                                    else
                                                    {
                                                        // Qualquer bloco diferente de Fiscal (C) ou Transporte (D) reseta o ponteiro
                                                        curDocGlobal = "";
                                                        curNfe = "";
                                                        curCte = "";
                                                    }
                                                }
                                            }
                                        }
                                        // A single commit is issued after every file has been
                                        // read; the using blocks then dispose the commands, the
                                        // transaction and the connection.
                                        trans.Commit();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The connection is not in a using block; the finally clause at the end disposes it after
        /// the nested local functions have used it.
        /// </summary>
        private static void GerarRelatorioExcelDivergencias()
        {
            var c = SQLiteHelper.GetConnection();

            // Keys compare case-insensitively, so item codes that differ only in letter case share
            // one entry.
            var map0200 = new Dictionary<string, Produto0200>(StringComparer.OrdinalIgnoreCase);

            // Copies every row of one 0200 table into map0200; a code that already exists is
            // overwritten, so the last table loaded wins.
            void Carregar0200(string tabela)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = $"SELECT Cod_Item, Descr, Cod_Barra, Ncm, Cest, Tipo_Item, Unid FROM {tabela}";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Cod_Item is read without a null check; the import never stores an
                            // empty or missing code.
                            var cod = r.GetString(0);
                            map0200[cod] = new Produto0200
                            {
                                CodItem = cod,
                                DescrItem = r.IsDBNull(1) ? "" : r.GetString(1),
                                CodBarra = r.IsDBNull(2) ? "" : r.GetString(2),
                                Ncm = r.IsDBNull(3) ? "" : r.GetString(3),
                                Cest = r.IsDBNull(4) ? "" : r.GetString(4),
                                TipoItem = r.IsDBNull(5) ? "" : r.GetString(5),
                                UnidInv = r.IsDBNull(6) ? "" : r.GetString(6)
                            };
                        }
                    }
                }
            }

            // Turns each result row into a 100-slot array: slot 0 holds the status, slots 1 up to
            // offsetFilho-1 hold the parent's fields starting with its register name, and the
            // child's columns start at offsetFilho. Slots that are never filled stay null.
            void Processar(string query, string baseStatus, List<string[]> listaDestino, int offsetFilho, bool isC100)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = query;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Column 0 is the parent line and column 1 is the child line, which is
                            // NULL when the LEFT JOIN found no child; column 2 is the difference
                            // text.
                            string lfis = r.GetString(0), lcon = r.IsDBNull(1) ? "" : r.GetString(1);
                            string diffC = r.IsDBNull(2) ? "" : r.GetString(2);
                            // Example: base "Divergência de Valor" with difference "(Fis: 100.5 /
                            // Con: 100)" gives "Divergência de Valor (Fis: 100.5 / Con: 100)".
                            string stat = string.IsNullOrEmpty(diffC) ? baseStatus : baseStatus + " " + diffC;

                            var fisArr = lfis.Split('|');
                            var conArr = string.IsNullOrEmpty(lcon) ? new string[0] : lcon.Split('|');

                            string[] pair = new string[100];
                            int ptr = 0;
                            pair[ptr++] = stat;

                            // Parent fields are cut off at offsetFilho, so with an offset of 30 at
                            // most 29 parent fields fit. The empty field after the final pipe is
                            // copied too.
                            for (int i = 1; i < fisArr.Length && ptr < offsetFilho; i++)
                            {
                                pair[ptr++] = fisArr[i];
                            }

                            // Jumps to a fixed column so that child columns line up in every row,
                            // whatever the parent's field count; the gap stays null.
                            ptr = offsetFilho;

                            if (isC100)
                            {
                                // Linha filha do C100 (C170)
                                if (conArr.Length > 1)
                                {
                                    // conArr[1] is the register name and conArr[2] the item
                                    // number.
                                    pair[ptr++] = conArr[1];
                                    pair[ptr++] = conArr.Length > 2 ? conArr[2] : "";

                                    // CÓDIGO DO ITEM: é o 4º campo da linha filha (índice 3)
                                    string codigoItem = conArr.Length > 3 ? conArr[3] : "";
                                    pair[ptr++] = codigoItem;

                                    // Colunas extras: Descrição, NCM, CodBarra, CEST
                                    string descrItem = "";
                                    string ncmCon = "";
                                    string codBarraCon = "";
                                    string cestCon = "";

                                    // The looked-up description, NCM, barcode and CEST are
                                    // inserted as four extra columns and left blank when the code
                                    // is not in either 0200 table.
                                    if (!string.IsNullOrEmpty(codigoItem) && map0200.TryGetValue(codigoItem, out var mApoio))
                                    {
                                        descrItem = mApoio.DescrItem;
                                        ncmCon = mApoio.Ncm;
                                        codBarraCon = mApoio.CodBarra;
                                        cestCon = mApoio.Cest;
                                    }

                                    pair[ptr++] = descrItem;
                                    pair[ptr++] = ncmCon;
                                    pair[ptr++] = codBarraCon;
                                    pair[ptr++] = cestCon;

                                    // Restante dos campos (a partir do índice 4, após Registro, Nº do Item e Código)
                                    for (int i = 4; i < conArr.Length && ptr < 100; i++)
                                    {
                                        pair[ptr++] = conArr[i];
                                    }
                                }
                            }
                            else
                            {
                                // Linha filha do D100 (D190)
                                for (int i = 1; i < conArr.Length && ptr < 100; i++)
                                {
                                    pair[ptr++] = conArr[i];
                                }
                            }

                            // A parent with n children yields n rows, each repeating the parent's
                            // fields; a parent with no children yields one row.
                            listaDestino.Add(pair);
                        }
                    }
                }
            }

            try
            {
                var lstC = new List<string[]>();
                var lstD = new List<string[]>();

                // The local functions capture the variable, not the instance, so they fill and
                // read this new dictionary.
                map0200 = new Dictionary<string, Produto0200>(StringComparer.OrdinalIgnoreCase);

                // Carrega ambos os 0200 para preenchimento cruzado (Fiscal e Contribuições)
                try { Carregar0200("CON_0200"); } catch { }
                try { Carregar0200("FIS_0200"); } catch { }

                // 1. Processa Documento FISCAL
                Processar(@"
                SELECT f.LinhaCompleta as LC100, fil.LinhaCompleta as LFilho, '' as Diff
                FROM FIS_C100 f 
                LEFT JOIN CON_C100 c ON f.Chv_Nfe = c.Chv_Nfe 
                LEFT JOIN FIS_C_FILHOS fil ON f.Chv_Nfe = fil.Chv_Nfe
                WHERE c.Chv_Nfe IS NULL AND f.Chv_Nfe <> ''
            ", "Faltante no Contrib.", lstC, 30, true);

                // Both sides hold the key but the values differ by more than 0.05. For example,
                // 100.00 against 100.04 is not reported, while 100.00 against 100.06 is. Several
                // CON rows with the same key multiply the output rows.
                Processar(@"
                SELECT f.LinhaCompleta as LC100, fil.LinhaCompleta as LFilho, '(Fis: ' || f.Vl_Doc || ' / Con: ' || c.Vl_Doc || ')' as Diff
                FROM FIS_C100 f 
                INNER JOIN CON_C100 c ON f.Chv_Nfe = c.Chv_Nfe 
                LEFT JOIN FIS_C_FILHOS fil ON f.Chv_Nfe = fil.Chv_Nfe
                WHERE ABS(f.Vl_Doc - c.Vl_Doc) > 0.05 AND f.Chv_Nfe <> ''
            ", "Divergência de Valor", lstC, 30, true);

                // CT-e rows use a child offset of 26, so D190 fields begin at slot 26.
                Processar(@"
                SELECT f.LinhaCompleta as LC100, fil.LinhaCompleta as LFilho, '' as Diff
                FROM FIS_D100 f 
                LEFT JOIN CON_D100 c ON f.Chv_Cte = c.Chv_Cte 
                LEFT JOIN FIS_D_FILHOS fil ON f.Chv_Cte = fil.Chv_Cte
                WHERE f.Ind_Oper = '0' AND c.Chv_Cte IS NULL AND f.Chv_Cte <> ''
            ", "D100 Faltante no Contrib.", lstD, 26, false);

                // Same 0.05 value tolerance as for C100, applied to CT-e with Ind_Oper '0'.
                Processar(@"
                SELECT f.LinhaCompleta as LC100, fil.LinhaCompleta as LFilho, '(Fis: ' || f.Vl_Doc || ' / Con: ' || c.Vl_Doc || ')' as Diff
                FROM FIS_D100 f 
                INNER JOIN CON_D100 c ON f.Chv_Cte = c.Chv_Cte 
                LEFT JOIN FIS_D_FILHOS fil ON f.Chv_Cte = fil.Chv_Cte
                WHERE f.Ind_Oper = '0' AND ABS(f.Vl_Doc - c.Vl_Doc) > 0.05 AND f.Chv_Cte <> ''
            ", "D100 Divergência de Valor", lstD, 26, false);

                // When no rows were found from any query, the user is told and no workbook is
                // produced.
                if (lstC.Count == 0 && lstD.Count == 0)
                {
                    MessageBox.Show("Nenhuma divergência ou nota faltante foi encontrada entre os arquivos!", "Cruzamento Perfeito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The NF-e rows and the CT-e rows go to the export as two separate lists.
                ExportarParaExcelDuasAbas(lstC, lstD);
            }
            finally
            {
                // Runs on both normal and exceptional exit; an exception then propagates to the
                // caller's catch, which logs it.
                c?.Dispose();
            }
        }
    }
}
