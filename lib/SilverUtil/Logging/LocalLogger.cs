using System;
using System.IO;
using System.Text;
using SilverInvokeCppLib.SilverLog;

namespace SilverUtil.Logging
{
    /// <summary>
    /// The app's own log: one line per call, appended to a daily file under
    /// %LOCALAPPDATA%\Drareria\Log (beside the system log). Logging never throws into the caller.
    /// </summary>
    public static class LocalLogger
    {
        /// <summary>Category names shared by several callers.</summary>
        public static class Category
        {
            public const string Error = "Error";
        }

        /// <summary>Category of the AI image tool lines.</summary>
        public const string AiImageChannel = "AiImage";

        private static readonly object SyncRoot = new object();

        public static void Write(string category, string message, LogLevel level = LogLevel.Info, string file = "", int line = 0)
        {
            string text = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}", DateTime.Now, level, category, message);
            if (!string.IsNullOrEmpty(file))
            {
                text += string.Format(" ({0}:{1})", file, line);
            }
            try
            {
                lock (SyncRoot)
                {
                    string dir = SilverLog.LogFolderPath;
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "local-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // A log that cannot be written must not break the caller.
            }
        }

        public static void Debug(string category, string message, string file = "", int line = 0)
        {
            Write(category, message, LogLevel.Debug, file, line);
        }

        public static void Info(string category, string message, string file = "", int line = 0)
        {
            Write(category, message, LogLevel.Info, file, line);
        }

        public static void Warn(string category, string message, string file = "", int line = 0)
        {
            Write(category, message, LogLevel.Warn, file, line);
        }

        public static void Error(string category, string message, string file = "", int line = 0)
        {
            Write(category, message, LogLevel.Error, file, line);
        }

        /// <summary>Writes the exception with its stack; detail (such as a response body) follows it.</summary>
        public static void Exception(string category, Exception exception, LogLevel level = LogLevel.Error, string detail = "", int line = 0)
        {
            string message = exception == null ? "(null exception)" : exception.ToString();
            if (!string.IsNullOrEmpty(detail))
            {
                message += Environment.NewLine + detail;
            }
            Write(category, message, level, string.Empty, line);
        }
    }
}
