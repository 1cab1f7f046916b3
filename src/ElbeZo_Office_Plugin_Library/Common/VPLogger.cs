using System;
using System.IO;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Writes the log file ElbeZo.log under the root directory.</summary>
    public static class VPLogger
    {
        private static readonly object _lock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        /// <summary>Appends one entry; a log that cannot be written loses the entry rather than failing the caller.</summary>
        internal static void Write(string level, string message)
        {
            try
            {
                var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {level} {message}{Environment.NewLine}";
                lock (_lock)
                {
                    File.AppendAllText(Settings.RootDirectory + "ElbeZo.log", entry);
                }
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine(level + " " + message);
            }
        }
    }
}
