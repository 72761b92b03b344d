/*
 * Jimeng image view. The constructor logs around the XAML load, and on failure it logs the
 * exception and rethrows. The drag handlers accept only file drops and send the paths to the view
 * model bound as DataContext. Exceptions inside the drag handlers are caught, and drop failures
 * are logged, so neither handler lets a failure propagate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Common;
using LordaFen.ViewModels;
using SilverUtil.Logging;

namespace LordaFen.Views
{
	public partial class AiImageJimengView : UserControl
	{
		 public AiImageJimengView()
		{
			// Debug entries before and after InitializeComponent show whether the XAML load
			// finished. A start entry with no end entry marks a failed load.
			try { LocalLogger.Write(LogSeg.JIMENG_IMG, LogOp.VIEW_CTOR_START, LogLevel.Debug, string.Empty, 0); InitializeComponent(); LocalLogger.Write(LogSeg.JIMENG_IMG, LogOp.VIEW_CTOR_END, LogLevel.Debug, string.Empty, 0); }
			catch (Exception ex) { LocalLogger.Error(LogSeg.JIMENG_IMG, LogOp.VIEW_CTOR_FAIL + ex, string.Empty, 0); throw; }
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
				if (e?.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
				string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
				if (paths == null || paths.Length == 0) return;
				var vm = DataContext as AiImageJimengViewModel;
				// The Jimeng view model is tried first, then AiImageToolViewModel. If DataContext
				// is neither, the drop does nothing.
				if (vm != null) vm.AddJimeng45ImagesFromFilePaths(paths);
				else
				{
					var parent = DataContext as AiImageToolViewModel;
					if (parent != null) parent.AddJimeng45ImagesFromFilePaths(paths);
				}
			}
			catch (Exception ex) { LocalLogger.Error(LogSeg.JIMENG_IMG, LogOp.INPUT_IMAGE_ADD_ERR + ex, string.Empty, 0); }
		}
	}
}
