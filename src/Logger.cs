/*
 * Writes timestamped lines to the console and appends them to logs.txt beside the executable. One
 * shared lock keeps lines from concurrent callers from interleaving in either output.
 */
using System;
using System.IO;

namespace PrintAgentService
{
    // Sends logs to Console + Log file.
    public static class Logger
    {
        private static readonly object _lock = new();
        private static readonly string _logPath = Path.Combine(AppContext.BaseDirectory, "logs.txt");
        public static void Write(string message)
        {
            // The timestamp uses local time.
            var formatted = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            lock (_lock)
            {
                Console.WriteLine(formatted);
                File.AppendAllText(_logPath, formatted + Environment.NewLine);
            }
        }
    }
}
