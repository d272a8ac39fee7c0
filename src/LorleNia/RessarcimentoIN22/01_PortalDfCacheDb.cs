/*
 * Keeps a local SQLite cache that maps each NF-e key to a JSON-serialized list of NfeItemPortal
 * items, along with an origin label and the time it was written. Every public method except an
 * empty-input ObterEmLote first calls EnsureInitialized, which creates the table once per process,
 * and then opens a fresh connection that the caller disposes. Reads either fetch one key or filter
 * a batch of keys, and writes upsert one key or a whole batch in a single transaction. Counting
 * and clearing work on the whole table.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LorleNia.Utils;

namespace LorleNia.RessarcimentoIN22
{
    // 🏛️ BANCO DE DADOS CACHE NFE PORTAL DF SQLITE (LOCAL AppData)
    internal static class PortalDfCacheDb
    {
        /// <summary>
        /// The lock and flag make table creation run once per process; the flag is set only after
        /// CREATE succeeds, so a failed attempt is retried on the next call.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _initialized = false;

        /// <summary>
        /// Resolves the path under LocalApplicationData\LorleNia and creates that folder if it is
        /// missing, so the first Open can create the file.
        /// </summary>
        private static string GetDbPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorleNia");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "PortalDfNfeCache.db");
        }

        private static void EnsureInitialized()
        {
            // This fast path skips the lock; the second check inside the lock handles a thread
            // that finished initialization while this one was waiting.
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                try
                {
                    // The helper connection is opened and disposed at once, and any exception it
                    // raises is ignored, so a failure there never blocks creating the cache table.
                    using (LorleNia.Utils.SQLiteHelper.GetConnection()) { } 
                }
                catch { }

                using (var conn = OpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // IF NOT EXISTS makes this safe on every start, and the primary key on
                        // ChaveNfe gives the single row per key that the ON CONFLICT upserts rely
                        // on.
                        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS NFE_CACHE (
                        ChaveNfe TEXT PRIMARY KEY,
                        Origem TEXT NOT NULL,
                        DataConsulta TEXT NOT NULL,
                        ItensJson TEXT NOT NULL
                    );
                ";
                        cmd.ExecuteNonQuery();
                        _initialized = true;
                    }
                }
            }
        }

        private static SqliteConnection OpenConnection()
        {
            var conn = new SqliteConnection($"Data Source={GetDbPath()};Cache=Shared");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Returns null when the key is absent, its JSON is blank or the JSON fails to deserialize,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public static List<NfeItemPortal> ObterPorChave(string chave)
        {
            EnsureInitialized();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT ItensJson FROM NFE_CACHE WHERE ChaveNfe = $chv;";
                    cmd.Parameters.AddWithValue("$chv", chave);
                    // ExecuteScalar yields null when no row matches, and the as-cast turns any
                    // non-string value into null as well.
                    string json = cmd.ExecuteScalar() as string;
                    if (string.IsNullOrWhiteSpace(json)) return null;
                    try { return JsonSerializer.Deserialize<List<NfeItemPortal>>(json); } catch { return null; }
                }
            }
        }

        /// <summary>
        /// Matching ignores case. All rows are read and filtered in memory, so the cost grows with
        /// the table size rather than with the number of requested keys. Result keys keep the
        /// stored casing: asking for "abc" when "ABC" is stored adds retorno["ABC"], which a lookup
        /// with "abc" still finds.
        /// </summary>
        public static Dictionary<string, List<NfeItemPortal>> ObterEmLote(IEnumerable<string> chaves)
        {
            Dictionary<string, List<NfeItemPortal>> retorno = new Dictionary<string, List<NfeItemPortal>>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> set = new HashSet<string>(chaves, StringComparer.OrdinalIgnoreCase);
            // An empty key set returns before the database is touched, and a null sequence throws
            // from the HashSet constructor.
            if (set.Count == 0) return retorno;

            EnsureInitialized();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT ChaveNfe, ItensJson FROM NFE_CACHE;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string k = reader.GetString(0);
                            if (set.Contains(k))
                            {
                                try
                                {
                                    var h = JsonSerializer.Deserialize<List<NfeItemPortal>>(reader.GetString(1));
                                    // Empty or unreadable entries are left out, so a missing key
                                    // in the result means there is no usable cached data for it.
                                    if (h != null && h.Count > 0) retorno[k] = h;
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return retorno;
        }

        public static void SalvarLote(Dictionary<string, List<NfeItemPortal>> lote, string origem = "XML_LOCAL")
        {
            if (lote == null || lote.Count == 0) return;
            EnsureInitialized();
            // One local timestamp in a sortable text format is shared by every row in the batch.
            string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using (var conn = OpenConnection())
            {
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"
                INSERT INTO NFE_CACHE (ChaveNfe, Origem, DataConsulta, ItensJson)
                VALUES ($chv, $orig, $dt, $json)
                ON CONFLICT(ChaveNfe) DO UPDATE SET
                    Origem = excluded.Origem,
                    DataConsulta = excluded.DataConsulta,
                    ItensJson = excluded.ItensJson;
            ";
                        // The parameters are created once and reused; only the key and the JSON
                        // change on each row.
                        var pChv = cmd.Parameters.Add("$chv", SqliteType.Text);
                        var pOri = cmd.Parameters.Add("$orig", SqliteType.Text);
                        var pDt = cmd.Parameters.Add("$dt", SqliteType.Text);
                        var pJson = cmd.Parameters.Add("$json", SqliteType.Text);
                        pOri.Value = origem; pDt.Value = dt;

                        foreach (var kvp in lote)
                        {
                            // Invalid entries are skipped silently. If any insert throws, Commit
                            // is never reached and disposing the transaction rolls back the whole
                            // batch.
                            if (string.IsNullOrWhiteSpace(kvp.Key) || kvp.Value == null || kvp.Value.Count == 0) continue;
                            pChv.Value = kvp.Key;
                            pJson.Value = JsonSerializer.Serialize(kvp.Value);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Upserts a single key, overwriting its origin, date and items; its default origin differs
        /// from the one used by SalvarLote.
        /// </summary>
        public static void SalvarChave(string chave, List<NfeItemPortal> itens, string origem = "PORTAL_DF")
        {
            if (string.IsNullOrWhiteSpace(chave) || itens == null || itens.Count == 0) return;
            EnsureInitialized();
            string json = JsonSerializer.Serialize(itens);
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                INSERT INTO NFE_CACHE (ChaveNfe, Origem, DataConsulta, ItensJson)
                VALUES ($chv, $orig, $dt, $json)
                ON CONFLICT(ChaveNfe) DO UPDATE SET
                    Origem = excluded.Origem,
                    DataConsulta = excluded.DataConsulta,
                    ItensJson = excluded.ItensJson;
            ";
                    cmd.Parameters.AddWithValue("$chv", chave);
                    cmd.Parameters.AddWithValue("$orig", origem);
                    cmd.Parameters.AddWithValue("$dt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("$json", json);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Any failure, including one during initialization, is reported as 0, the same value as an
        /// empty cache.
        /// </summary>
        public static int ContarChavesEmCache()
        {
            try
            {
                EnsureInitialized();
                using (var conn = OpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(1) FROM NFE_CACHE;";
                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Deletes every row but keeps the table, so the initialized flag stays valid.
        /// </summary>
        public static void LimparCache()
        {
            EnsureInitialized();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM NFE_CACHE;";
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
