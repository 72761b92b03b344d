/*
 * Shows a filtered tail of two log files under the root folder. On construction it reads both
 * files in a fixed order and keeps the lines that contain a marker. It then displays at most the
 * last 100 of those lines. Read errors and empty results appear as text in the window rather than
 * as exceptions, and mouse-wheel scrolling is handled manually.
 */
namespace Installer.Ui
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Windows;
	using System.Windows.Input;

	public sealed partial class LogViewerWindow : Window
	{
		private static readonly string[] LineMarkers = new string[] { "-------------" };

		public LogViewerWindow()
		{
			this.InitializeComponent();
			this.LogText.Text = BuildLogText(100);
		}

		private static string BuildLogText(int maxLines)
		{
			try
			{
				var rootFolder = new SilverUtil.SilverPathUtil.SilverRootPath().RootFolderPath;
				var logPath = Path.Combine(rootFolder, "-----", "------", "------------");
				var previousLogPath = Path.Combine(rootFolder, "-----", "------", "---------------");
				var allLines = new List<string>();

				// previousLogPath is read first, so its lines come before those of logPath, and
				// the tail below drops them first.
				ReadLines(previousLogPath, allLines);
				ReadLines(logPath, allLines);

				if (allLines.Count == 0)
				{
					return "----------------: " + logPath;
				}

				var matched = new List<string>();
				foreach (var line in allLines)
				{
					// Lines with this text are left out even when they also contain a marker.
					if (line.Contains("-----------------"))
					{
						continue;
					}
					foreach (var marker in LineMarkers)
					{
						if (line.Contains(marker))
						{
							matched.Add(line);
							break;
						}
					}
				}

				if (matched.Count == 0)
				{
					return string.Format(
						"- ---------------- -\n----------------: {0}\n-----------------: {1}\n- ---------------- -\n----------------------------",
						logPath,
						allLines.Count);
				}

				// Keeps only the last maxLines matches, e.g. 250 matches with maxLines 100 gives
				// start 150.
				var start = matched.Count > maxLines ? matched.Count - maxLines : 0;
				var builder = new StringBuilder();
				for (var i = start; i < matched.Count; i++)
				{
					builder.AppendLine(matched[i]);
				}
				return builder.ToString();
			}
			catch (Exception ex)
			{
				return "----------------: " + ex.Message;
			}
		}

		/// <summary>
		/// Appends every line of the file to lines; a missing file adds nothing, and a read error
		/// keeps whatever was added before it.
		/// </summary>
		private static void ReadLines(string path, List<string> lines)
		{
			if (!File.Exists(path))
			{
				return;
			}

			try
			{
				// Sharing read, write and delete lets the file open while another process still
				// holds it for writing.
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
				{
					using (var reader = new StreamReader(stream, Encoding.Default))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							lines.Add(line);
						}
					}
				}
			}
			catch
			{
			}
		}

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Scrolls by a third of the wheel delta, e.g. a delta of 120 moves the offset 40
			// toward the top; marking the event handled stops the default scroll.
			this.LogScroller.ScrollToVerticalOffset(this.LogScroller.VerticalOffset - (e.Delta / 3));
			e.Handled = true;
		}
	}
}
