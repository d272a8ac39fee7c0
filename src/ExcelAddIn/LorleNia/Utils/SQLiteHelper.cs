/*
 * Manages one SQLite database file per user and the native SQLite library it needs. The static
 * constructor runs before any member is used. It extracts the native DLL embedded in the assembly
 * to a temp folder, rewriting it only when the bytes on disk differ, and then loads it into the
 * process. GetConnection opens a shared-cache connection to the fixed database path. The two
 * Recreate methods try to delete that same file and then create one of two table sets, so the
 * second call replaces the first schema unless the delete fails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Reflection;

namespace LorleNia.Utils
{
    public static class SQLiteHelper
    {
        /// <summary>
        /// Any exception here is logged and swallowed, so the type still initializes and its other
        /// methods stay usable even when extraction or loading fails.
        /// </summary>
        static SQLiteHelper()
        {
            try
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), "LorleNia_Native");
                if (!Directory.Exists(tempFolder)) Directory.CreateDirectory(tempFolder);

                string nativeDllPath = Path.Combine(tempFolder, "e_sqlite3.dll");
                // A null stream means the resource is absent, and then nothing is extracted or
                // loaded.
                using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorleNia.Resources.e_sqlite3.dll");
                if (resource != null)
                {
                    // The resource is buffered in memory because it is used twice: once to compare
                    // with the file on disk and once to write that file.
                    byte[] expected;
                    using (var ms = new MemoryStream())
                    {
                        resource.CopyTo(ms);
                        expected = ms.ToArray();
                    }
                    // Comparing the full content, not just checking that the file exists, replaces
                    // a stale or partial file from an earlier run. An identical file is left
                    // untouched, so a copy that another process may hold open is not rewritten.
                    bool needCopy = !MatchesContent(nativeDllPath, expected);
                    if (needCopy)
                    {
                        try
                        {
                            // FileMode.Create truncates an existing file, so a longer old copy
                            // cannot leave trailing bytes behind.
                            using var stream = new FileStream(nativeDllPath, FileMode.Create, FileAccess.Write);
                            stream.Write(expected, 0, expected.Length);
                        }
                        catch { /* Se estiver em uso, a verificação abaixo decide se pode ser carregada */ }
                    }
                    // Pré-carrega a DLL nativa explicitamente, antes que o ADO tente carregar o Bundle interno
                    if (MatchesContent(nativeDllPath, expected))
                    {
                        // The check above runs again even after a failed write. A locked file that
                        // already matches is still loaded, while a locked file that differs is
                        // skipped. The returned handle is ignored, and a failed load raises no
                        // error.
                        LoadLibrary(nativeDllPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao extrair e pré-carregar e_sqlite3.dll");
            }
        }

        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// Returns true only when the file exists and its bytes equal expected exactly. A missing
        /// file or one that cannot be read, such as a file locked by another process, yields false,
        /// which the constructor treats as needing a rewrite.
        /// </summary>
        private static bool MatchesContent(string path, byte[] expected)
        {
            try
            {
                if (!File.Exists(path)) return false;
                byte[] actual = File.ReadAllBytes(path);
                return actual.AsSpan().SequenceEqual(expected);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The path is the same for every call and does not depend on the workbook. This method
        /// does not create the folder; its callers do.
        /// </summary>
        private static string GetDbPath()
        {
            // Usando o AppData/Local para evitar restrição de permissão de gravação da pasta de add-ins ou do Excel
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dbFolder = Path.Combine(appData, "LorleNia");
            return Path.Combine(dbFolder, "SpedContribTemp.db");
        }

        public static SqliteConnection GetConnection()
        {
            string dbPath = GetDbPath();
            // Runs on every call and does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            // Adiciona Cache=Shared no connection string caso outros read/writers acessem
            var conn = new SqliteConnection($"Data Source={dbPath};Cache=Shared");
            // The connection is returned already open. The caller owns it and must dispose it, or
            // the file stays in use and the delete in the Recreate methods can fail.
            conn.Open();
            return conn;
        }

        public static void RecreateDatabase()
        {
            string dbPath = GetDbPath();
            string dbFolder = Path.GetDirectoryName(dbPath) ?? "";
            
            if (!string.IsNullOrEmpty(dbFolder) && !Directory.Exists(dbFolder))
            {
                Directory.CreateDirectory(dbFolder);
            }

            if (File.Exists(dbPath))
            {
                // Pooled connections keep the file open even after they are disposed, so the pools
                // are cleared first. The forced collection and finalizer wait release connections
                // that were dropped without disposal, before the delete is tried.
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                
                try
                {
                    // If this fails, rows from the earlier run stay in the tables that already
                    // existed.
                    File.Delete(dbPath);
                }
                catch
                {
                    // Se ainda não conseguir excluir por estar em uso, 
                    // segue e cria por cima apenas as tabelas que não existirem
                }
            }

            using (var conn = GetConnection())
            {
                // Os dados do SPED ficam gravados no arquivo físico, não em memória.
                string createQuery = @"
                CREATE TABLE IF NOT EXISTS C100 (IndOper TEXT, VlDoc REAL, Arquivo TEXT, Linha INTEGER);
                CREATE TABLE IF NOT EXISTS C170 (CstPis TEXT, Arquivo TEXT, Linha INTEGER);
                CREATE TABLE IF NOT EXISTS C180 (Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS A100 (IndOper TEXT, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS D100 (IndOper TEXT, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS F100 (Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS F120_F130 (Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS F500_F550 (Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS F600 (RetPis REAL, RetCofins REAL, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS M100 (Credito REAL, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS M500 (Credito REAL, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS M200 (Debito REAL, Recolher REAL, Arquivo TEXT);
                CREATE TABLE IF NOT EXISTS M600 (Debito REAL, Recolher REAL, Arquivo TEXT);
            ";
                // Microsoft.Data.Sqlite runs each statement of the text in turn. A failing
                // statement throws, and the statements after it do not run.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createQuery;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Follows the same delete-then-create steps as RecreateDatabase on the same file, but
        /// creates a different table set.
        /// </summary>
        public static void RecreateDatabaseCruzamento()
        {
            string dbPath = GetDbPath();
            string dbFolder = Path.GetDirectoryName(dbPath) ?? "";
            
            if (!string.IsNullOrEmpty(dbFolder) && !Directory.Exists(dbFolder))
            {
                Directory.CreateDirectory(dbFolder);
            }

            if (File.Exists(dbPath))
            {
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                
                try
                {
                    // A failed delete is ignored here too, so existing tables keep their rows.
                    File.Delete(dbPath);
                }
                catch
                {
                }
            }

            using (var conn = GetConnection())
            {
                // Cod_Item is the primary key of both 0200 tables, so a second insert of the same
                // item code into either table fails unless the insert handles the conflict. The
                // other tables accept duplicate rows. CON_C_FILHOS and CON_D_FILHOS get no index.
                string createQuery = @"
                CREATE TABLE IF NOT EXISTS FIS_C100 (Chv_Nfe TEXT, Num_Doc TEXT, Dt_Doc TEXT, Vl_Doc REAL, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS FIS_C_FILHOS (Chv_Nfe TEXT, Reg TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS FIS_D100 (Chv_Cte TEXT, Num_Doc TEXT, Dt_Doc TEXT, Vl_Doc REAL, Ind_Oper TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS FIS_D_FILHOS (Chv_Cte TEXT, Reg TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS FIS_0200 (Cod_Item TEXT PRIMARY KEY, Descr TEXT, Cod_Barra TEXT, Ncm TEXT, Cest TEXT, Tipo_Item TEXT, Unid TEXT);
                
                CREATE TABLE IF NOT EXISTS CON_C100 (Chv_Nfe TEXT, Num_Doc TEXT, Dt_Doc TEXT, Vl_Doc REAL, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS CON_C_FILHOS (Chv_Nfe TEXT, Reg TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS CON_D100 (Chv_Cte TEXT, Num_Doc TEXT, Dt_Doc TEXT, Vl_Doc REAL, Ind_Oper TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS CON_D_FILHOS (Chv_Cte TEXT, Reg TEXT, LinhaCompleta TEXT);
                CREATE TABLE IF NOT EXISTS CON_0200 (Cod_Item TEXT PRIMARY KEY, Descr TEXT, Cod_Barra TEXT, Ncm TEXT, Cest TEXT, Tipo_Item TEXT, Unid TEXT);

                CREATE INDEX IF NOT EXISTS idx_fis_c100_chv ON FIS_C100 (Chv_Nfe);
                CREATE INDEX IF NOT EXISTS idx_con_c100_chv ON CON_C100 (Chv_Nfe);
                CREATE INDEX IF NOT EXISTS idx_fis_cfilhos_chv ON FIS_C_FILHOS (Chv_Nfe);
                CREATE INDEX IF NOT EXISTS idx_fis_d100_chv ON FIS_D100 (Chv_Cte);
                CREATE INDEX IF NOT EXISTS idx_con_d100_chv ON CON_D100 (Chv_Cte);
                CREATE INDEX IF NOT EXISTS idx_fis_dfilhos_chv ON FIS_D_FILHOS (Chv_Cte);
            ";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createQuery;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
