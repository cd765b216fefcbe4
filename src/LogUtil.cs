/*
 * Appends timestamped debug lines to a per-name file in the device folder's Logs directory, but
 * only after Init has turned logging on and set that file. Any failure during Init turns logging
 * off, and failures while writing are ignored.
 */
using System;
using System.IO;

namespace MitaLia
{
    /// <summary>
    /// Debug log. Logging is on when Init is asked for it, or when a file named "debug" lies in
    /// the log folder.
    /// </summary>
    internal static class LogUtil
    {
        /// <summary>
        /// Serializes appends from several threads, so lines don't interleave or collide on the
        /// file.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _logFile;

        internal enum IndentType
        {
            None
        }

        internal static bool IsDebug { get; private set; }

        internal static string LogFolder
        {
            get { return Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, "Logs"); }
        }

        internal static void Init(string name, bool isDebug, bool append)
        {
            try
            {
                IsDebug = isDebug || File.Exists(Path.Combine(LogFolder, "debug"));
                if (!IsDebug)
                    return;
                Directory.CreateDirectory(LogFolder);
                _logFile = Path.Combine(LogFolder, name + ".log");
                // Without append, each run starts a fresh log by deleting the previous one.
                if (!append && File.Exists(_logFile))
                    File.Delete(_logFile);
            }
            catch
            {
                IsDebug = false;
            }
        }

        internal static void LogDebugMessage(string message)
        {
            LogDebugMessage(message, IndentType.None);
        }

        internal static void LogDebugMessage(string message, IndentType indent)
        {
            if (!IsDebug || _logFile == null)
                return;
            try
            {
                lock (_lock)
                {
                    // Timestamps are local time with milliseconds.
                    File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
