/*
 * Image tool view code-behind. Its constructor brackets the XAML load with debug log entries, and
 * on failure it logs the exception under the constructor-failure op and then rethrows it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Common;
using LordaFen.ViewModels;
using SilverUtil.Logging;

namespace LordaFen.Views
{
	public partial class AiImageToolView : UserControl
	{
		 public AiImageToolView()
		{
			try { LocalLogger.Write(LogSeg.IMAGE_TOOL, LogOp.VIEW_CTOR_START, LogLevel.Debug, string.Empty, 0); InitializeComponent(); LocalLogger.Write(LogSeg.IMAGE_TOOL, LogOp.VIEW_CTOR_END, LogLevel.Debug, string.Empty, 0); }
			catch (Exception ex) { LocalLogger.Error(LogSeg.IMAGE_TOOL, LogOp.VIEW_CTOR_FAIL + ex, string.Empty, 0); throw; }
		}
	}
}
