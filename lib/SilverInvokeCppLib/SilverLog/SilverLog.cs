using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SilverInvokeCppLib.SilverLog
{
	/// <summary>
	/// The shared system log: one line per call, appended to SilverSystem.log in the log folder.
	/// </summary>
	public static class SilverLog
	{
		/// <summary>
		/// Source names that callers pass where a file name would go.
		/// </summary>
		public static class Category
		{
			public const string Main = "Main";
		}

		private static readonly object writeLock = new object();

		/// <summary>
		/// %LOCALAPPDATA%\Drareria\Log\SilverSystem.log
		/// </summary>
		public static readonly string LogFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drareria", "Log");

		private static readonly string LogFilePath = Path.Combine(LogFolderPath, "SilverSystem.log");

		/// <summary>
		/// Writes "time [level] [file:line] message". A failure to write is swallowed, so logging never breaks
		/// the caller.
		/// </summary>
		public static void WriteSystemLog(SilverLogLevel level, string message, string file = null, int line = 0)
		{
			string source = string.IsNullOrEmpty(file) ? string.Empty : string.Format(CultureInfo.InvariantCulture, " [{0}:{1}]", file, line);
			string text = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}]{2} {3}{4}", DateTime.Now, level, source, message, Environment.NewLine);
			try
			{
				lock (writeLock)
				{
					Directory.CreateDirectory(LogFolderPath);
					File.AppendAllText(LogFilePath, text, Encoding.UTF8);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
