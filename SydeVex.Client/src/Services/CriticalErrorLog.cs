using System;
using System.IO;
using SydeVex.Core.Diagnostics;

namespace SydeVex.Client.Services
{
    /// <summary>
    /// Appends dated entries to SydeVex.Client.log next to the program. Writing never throws: a log
    /// that cannot be written must not take the application down with it.
    /// </summary>
    public static class CriticalErrorLog
    {
        private static readonly object Gate = new object();
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "SydeVex.Client.log");

        /// <summary>The Core classes' log: their Warn and Error lines go to the same file.</summary>
        public static readonly ILogSink Sink = new FileSink();

        public static void Write(string message, Exception? exception)
        {
            try
            {
                string entry = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " " + message
                    + (exception == null ? string.Empty : Environment.NewLine + exception) + Environment.NewLine;
                lock (Gate) File.AppendAllText(LogPath, entry);
            }
            catch
            {
            }
        }

        private sealed class FileSink : ILogSink
        {
            public void Write(LogLevel level, string message)
            {
                if (level >= LogLevel.Warn) CriticalErrorLog.Write(level + ": " + message, null);
            }
        }
    }
}
