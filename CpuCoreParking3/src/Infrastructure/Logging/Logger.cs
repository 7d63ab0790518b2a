/*
 * Implements ILogger by appending one line per call to a single log file in the user's local
 * application data folder. Each public method only picks a level and shapes the text. All of them
 * go through Write, which lets only one thread append at a time.
 */
using System;
using System.IO;

namespace Melnezo.Quickcpu.Infrastructure.Logging
{
    /// <summary>
    /// Appends timestamped lines to the application log under LocalApplicationData.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Static, so every Logger instance in the process shares the same lock.
        /// </summary>
        private static readonly object _sync = new object();

        public static string LogFilePath
        {
            get
            {
                // Recomputed on each access from a fixed folder name and file name.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuickCPU", "application.log");
            }
        }

        public void Information(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(string message, Exception exception)
        {
            // The exception's ToString is used, so its type, message and stack trace all go into
            // the entry.
            Write("ERROR", $"{message}: {exception}");
        }

        public void Error(string message, string stackTrace)
        {
            Write("ERROR", $"{message}{Environment.NewLine}{stackTrace}");
        }

        public void Error(string message, string errorMessage, string stackTrace)
        {
            Write("ERROR", $"{message}: {errorMessage}{Environment.NewLine}{stackTrace}");
        }

        private static void Write(string level, string message)
        {
            lock (_sync)
            {
                // Runs before every append because AppendAllText fails when the folder is missing;
                // it does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                // Lines take the form "yyyy-MM-dd HH:mm:ss [ERROR] text" in local time. A message
                // containing newlines continues on the following lines without a prefix.
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}
