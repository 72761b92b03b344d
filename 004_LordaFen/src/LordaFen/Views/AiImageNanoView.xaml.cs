/*
 * Nano image view. The constructor logs the XAML load and rethrows after logging a failure. File
 * drops on the image area go to AiImageToolViewModel, the only DataContext type this view forwards
 * to. Exceptions in the drag handlers are caught, so a failed drop is logged and does not
 * propagate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Common;
using LordaFen.ViewModels;
using SilverUtil.Logging;

namespace LordaFen.Views
{
	public partial class AiImageNanoView : UserControl
	{
		 public AiImageNanoView()
		{
			// Matching start and end debug entries bracket InitializeComponent. If the end entry
			// is missing, the load failed.
			try { LocalLogger.Write(LogSeg.NANO_IMG, LogOp.VIEW_CTOR_START, LogLevel.Debug, string.Empty, 0); InitializeComponent(); LocalLogger.Write(LogSeg.NANO_IMG, LogOp.VIEW_CTOR_END, LogLevel.Debug, string.Empty, 0); }
			catch (Exception ex) { LocalLogger.Error(LogSeg.NANO_IMG, LogOp.VIEW_CTOR_FAIL + ex, string.Empty, 0); throw; }
		}

		 private void OnImageDragOver(object sender, DragEventArgs e)
		{
			try
			{
				e.Handled = true;
				e.Effects = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			}
			catch { e.Handled = true; e.Effects = DragDropEffects.None; }
		}

		 private void OnImageDrop(object sender, DragEventArgs e)
		{
			try
			{
				// The file-drop check is repeated at drop time because DragOver's result does not
				// stop a drop event from firing.
				if (e?.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
				string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
				if (paths == null || paths.Length == 0) return;
				var vm = DataContext as AiImageToolViewModel;
				// With any other DataContext the paths are dropped silently.
				if (vm != null) vm.AddNanoImagesFromFilePaths(paths);
			}
			catch (Exception ex) { LocalLogger.Error(LogSeg.NANO_IMG, LogOp.INPUT_IMAGE_ADD_ERR + ex, string.Empty, 0); }
		}
	}
}
