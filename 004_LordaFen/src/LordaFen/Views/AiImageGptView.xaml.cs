/*
 * Accepts files dropped on the image area and passes their paths to AiImageGptViewModel. With any
 * other DataContext the drop is ignored.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LordaFen.ViewModels;
using Microsoft.Win32;

namespace LordaFen.Views
{
	public partial class AiImageGptView : UserControl
	{
		 public AiImageGptView()
		{
			InitializeComponent();
		}

		 private void OnImageDrop(object sender, DragEventArgs e)
		{
			var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
			// A drop without file data yields null here. Null or empty path entries are filtered
			// out before the hand-off.
			if (paths == null || paths.Length == 0) return;
			(DataContext as AiImageGptViewModel)?.AddGptImagesFromFilePaths(paths.Where(p => !string.IsNullOrEmpty(p)));
		}

		 private void OnImageDragOver(object sender, DragEventArgs e)
		{
			// The copy cursor is shown only for file drags.
			e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}
	}
}
