/*
 * Appends timestamped ERROR and WARN entries to a log file under the app data root. Error and
 * Warning both funnel into Write, which creates the logs folder on demand and discards any
 * failure.
 */
using System;
using System.IO;
using NorvoVo.Configuration;

namespace NorvoVo.Services
{
    public static class AppLogService
    {
        /// <summary>
        /// Serializes appends from different threads in this process so entries do not interleave.
        /// </summary>
        private static readonly object SyncRoot = new();

        /// <summary>
        /// Recomputed on every access, so it follows the current value of
        /// ViewerOptions.AppDataRoot.
        /// </summary>
        public static string LogFilePath => Path.Combine(ViewerOptions.AppDataRoot, "logs", "norvovo.log");

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        public static void Warning(string message, Exception? exception = null)
        {
            Write("WARN", message, exception);
        }

        private static void Write(string level, string message, Exception? exception)
        {
            try
            {
                string? directory = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // A null exception interpolates as an empty string, so such an entry ends with a
                // blank line.
                string line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] [{level}] {message}{Environment.NewLine}{exception}{Environment.NewLine}";
                lock (SyncRoot)
                {
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch
            {
                // Logging must never break the app.
            }
        }
    }
}
