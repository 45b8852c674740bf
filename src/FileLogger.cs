/*
 * Appends timestamped lines to a log file in a two-level subfolder of the user's local application
 * data folder. The static constructor creates that folder once and sets the path. AppendLog writes
 * each line under a shared lock, and AppendException flattens an exception and its inner chain
 * into one formatted message before passing it to AppendLog. AppendLog swallows its own failures.
 * If path setup failed, every message is dropped.
 */
namespace App.Printing
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Простой файловый логгер: каждый вызов — отдельная строка со временем.
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Shared by every writer, so the size check, the delete and the append run as one step per
        /// call and lines from different threads don't interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Stays null when the constructor fails, which makes AppendLog return without writing.
        /// </summary>
        private static string logPath;
        static FileLogger()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.GetString18(), Resources.StringTable.GetString343());
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                logPath = Path.Combine(dir, Resources.StringTable.GetString344());
            }
            catch { }
        }

        public static void AppendLog(string message)
        {
            try
            {
                // The line is formatted with local time before the path check, so a format error
                // is swallowed by the same catch.
                string line = string.Format(Resources.StringTable.GetString345(), DateTime.Now, message);
                if (string.IsNullOrEmpty(logPath)) return;
                lock (SyncRoot)
                {
                    // ротация при превышении 5 МБ
                    if (File.Exists(logPath) && new FileInfo(logPath).Length > 5242880L)
                    {
                        // Rotation keeps no backup: the old content is discarded, and if the
                        // delete fails the append still goes to the oversized file.
                        try
                        {
                            File.Delete(logPath);
                        }
                        catch { }
                    }
                    // AppendAllText creates the file again after rotation has removed it.
                    File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void AppendException(string message, Exception exception)
        {
            if (exception != null)
            {
                string innerDetails = Resources.StringTable.GetString136();
                // Walks the inner chain from outermost to innermost and adds each one's type name,
                // message and stack trace; the outer exception contributes only its message and
                // trace.
                for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
                {
                    innerDetails = innerDetails + Resources.StringTable.GetString346() + inner.GetType().FullName + Resources.StringTable.GetString347() + inner.Message + Resources.StringTable.GetString211() + inner.StackTrace;
                }
                AppendLog(string.Format(Resources.StringTable.GetString348(), message, exception.Message, innerDetails, exception.StackTrace));
            }
            else
            {
                // With a null exception, only the caller's message is logged.
                AppendLog(string.Format(Resources.StringTable.GetString349(), message));
            }
        }
    }
}
