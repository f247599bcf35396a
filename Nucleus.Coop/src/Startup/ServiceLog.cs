using System;
using System.Globalization;
using System.IO;
using Nucleus.Bridge;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// The services' diagnostics log, a text file in the data folder. Thread-safe, and it never
    /// throws: a line that can't be written is dropped.
    /// </summary>
    public static class ServiceLog
    {
        private static readonly object Gate = new object();

        private static string FilePath { get; } = Path.Combine(NucleusPaths.Data, "debug-log.txt");

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warn(string message, Exception exception = null) => Write("WARN", message, exception);

        public static void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

        /// <summary>The bridge host's diagnostics, at their own level.</summary>
        public static void Bridge(BridgeLogEntry entry)
        {
            string message = "bridge: " + entry.Message;
            switch (entry.Level)
            {
                case BridgeLogLevel.Error: Error(message, entry.Exception); break;
                case BridgeLogLevel.Warning: Warn(message, entry.Exception); break;
                case BridgeLogLevel.Info: Info(message); break;
                default: Write("DEBUG", message, entry.Exception); break;
            }
        }

        private static void Write(string level, string message, Exception exception)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message
                + (exception == null ? "" : Environment.NewLine + exception) + Environment.NewLine;
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line);
                }
            }
            catch (Exception)
            {
                // The log is best effort.
            }
        }
    }
}
