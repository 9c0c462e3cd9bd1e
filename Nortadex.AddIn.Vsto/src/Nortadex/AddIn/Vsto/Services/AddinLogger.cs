/*
 * Writes add-in diagnostics to a text file under the user's local application data folder, and
 * keeps a short in-memory list of recent entries for display. Log only appends a timestamped line
 * to the file. Info, Warn and Error also queue a LogEntry. LogException writes up to three file
 * lines plus one ERROR entry. File failures are swallowed, so logging never throws into the
 * caller.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Threading;

namespace Nortadex.AddIn.Vsto.Services
{
    public static class AddinLogger
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortadex", "logs", "addin.log");
        private static readonly object _lock = new object();
        private static readonly ConcurrentQueue<LogEntry> _buffer = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// After each enqueue the oldest entries are dropped until at most 150 remain, so the 151st
        /// entry pushes out the first.
        /// </summary>
        private const int MaxBufferSize = 150;

        private static void Enqueue(string level, string message)
        {
            // Only the in-memory copy is shortened: a 400-character message keeps its first 300
            // characters plus an ellipsis, while the file line keeps the full text.
            _buffer.Enqueue(new LogEntry
            {
                Timestamp = DateTime.Now,
                Level     = level,
                Message   = message.Length > 300 ? message.Substring(0, 300) + "…" : message,
            });
            while (_buffer.Count > MaxBufferSize)
                _buffer.TryDequeue(out _);
        }

        public static LogEntry[] GetRecentEntries() => _buffer.ToArray();

        public static void Log(string message)
        {
            try
            {
                // The lock serializes the directory check, size check, truncation and append
                // across threads of this process.
                lock (_lock)
                {
                    var dir = Path.GetDirectoryName(LogPath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    var fi = new FileInfo(LogPath);
                    // Once the file is larger than 512000 bytes, it is replaced by a single marker
                    // line before this append, which keeps the file from growing without bound.
                    if (fi.Exists && fi.Length > 512000)
                        File.WriteAllText(LogPath, $"[log tronqué à {DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n");
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}\n");
                }
            }
            catch { }
        }

        public static void LogException(string context, Exception ex)
        {
            Log($"EXCEPTION in {context}: {ex.GetType().Name} — {ex.Message}");
            if (ex.InnerException != null)
                Log($"  InnerException: {ex.InnerException.GetType().Name} — {ex.InnerException.Message}");
            Log($"  Stack: {ex.StackTrace?.Split('\n')[0]?.Trim()}");
            Enqueue("ERROR", $"{context}: {ex.GetType().Name} — {ex.Message}");
        }

        public static void Info(string message)  { Log($"INFO  | {message}");  Enqueue("INFO",  message); }
        public static void Warn(string message)  { Log($"WARN  | {message}");  Enqueue("WARN",  message); }
        public static void Error(string message) { Log($"ERROR | {message}");  Enqueue("ERROR", message); }
        public static void Error(string context, Exception ex) => LogException(context, ex);
        public static string GetLogPath() => LogPath;
    }
}
