/*
 * Hosts a converter view model and accepts files dragged onto it. On drop, only existing files
 * ending in `.dxf` (case-insensitive) are kept, and the list is sent through `ToolboxMessenger`
 * under the `ImportDxfFiles` token.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using LordaFen.Common;
using LordaFen.ViewModels;

namespace LordaFen.Views
{
    public partial class FileManagerView : UserControl
    {
        public FileManagerView()
        {
            InitializeComponent();
            DataContext = new CdrConverterViewModel();
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Yields null when the drop carries no file list; the method then does nothing.
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths == null)
            {
                return;
            }

            // 只筛选 DXF 文件
            List<string> dxfPaths = new List<string>();
            foreach (string filePath in paths)
            {
                // `File.Exists` excludes directories, so a folder named `x.dxf` is skipped while
                // `A.DXF` is kept.
                if (File.Exists(filePath) && filePath.EndsWith(".dxf", System.StringComparison.OrdinalIgnoreCase))
                {
                    dxfPaths.Add(filePath);
                }
            }

            // No message is sent if nothing qualifies.
            if (dxfPaths.Count == 0)
            {
                return;
            }

            // 发送导入请求
            ToolboxMessenger.Current.Send(dxfPaths, "ImportDxfFiles");
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // The copy cursor is shown for any file drop, including non-DXF files; filtering
            // happens only in `OnDrop`.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        }
    }
}
