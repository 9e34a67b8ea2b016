/*
 * Info, Warn and Error all go through Write, which appends one line to a single log file in the
 * program folder, prefixed with the local time to the millisecond and the level.
 */
using System;
using System.IO;

namespace AlraTec
{
    /// <summary>Appends timestamped lines to launcher.log beside the program.</summary>
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's full text, stack trace included, follows on its own lines, so one
            // entry can span several lines.
            Write("ERROR", message + Environment.NewLine + ex);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine;
            // The parallel downloads log from several threads at once.
            lock (Sync)
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launcher.log"), line);
        }
    }
}
