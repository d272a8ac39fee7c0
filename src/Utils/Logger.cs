/*
 * Appends timestamped log entries to text files in a Logs folder under the user's application
 * data, with errors and info messages kept in separate files for each day. The static constructor
 * creates the folder once before either method runs. Each call opens, appends to and closes its
 * file, and any failure while writing is swallowed.
 */
using System;
using System.IO;

namespace LorleNia.Utils
{
    public static class Logger
    {
        private static readonly string LogDirectory;

        static Logger()
        {
            // Cria a pasta de logs na pasta segura do Windows (AppData)
            LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorleNia", "Logs");
            if (!Directory.Exists(LogDirectory)) Directory.CreateDirectory(LogDirectory);
        }

        public static void LogError(Exception ex, string message = "")
        {
            try
            {
                // The name comes from the local date, so a new file starts each day.
                string logFile = Path.Combine(LogDirectory, $"ErrorLog_{DateTime.Now:yyyyMMdd}.txt");
                // `true` appends to an existing file instead of overwriting it.
                using (StreamWriter writer = new StreamWriter(logFile, true))
                {
                    writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] ERROR: {message}");
                    writer.WriteLine(ex.ToString());
                    // The 50-dash line separates entries, since the exception text can span
                    // several lines.
                    writer.WriteLine(new string('-', 50));
                }
            }
            catch { /* Se não conseguir salvar o log, falha silenciosamente para não quebrar o Excel */ }
        }

        public static void LogInfo(string message)
        {
            try
            {
                string logFile = Path.Combine(LogDirectory, $"InfoLog_{DateTime.Now:yyyyMMdd}.txt");
                using (StreamWriter writer = new StreamWriter(logFile, true))
                {
                    writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] INFO: {message}");
                }
            }
            catch { }
        }
    }
}
