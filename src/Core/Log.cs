using System;
using System.Globalization;
using System.IO;

namespace AspisGuard.Core {
    /// <summary>One line per message, with time and level, in a daily file under AppPaths.Logs.</summary>
    public static class Log {
        private static readonly object Gate = new object();

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Threat(string message) { Write("THREAT", message); }
        public static void Error(string message, Exception ex) { Write("ERROR", ex == null ? message : message + ": " + ex.Message); }

        private static void Write(string level, string message) {
            // Logging never throws; a line that cannot be written is lost.
            try {
                DateTime now = DateTime.Now;
                string file = Path.Combine(AppPaths.Logs, "aspisguard-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                string line = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + level + "] " + message + Environment.NewLine;
                lock (Gate) File.AppendAllText(file, line);
            } catch { }
        }
    }
}
