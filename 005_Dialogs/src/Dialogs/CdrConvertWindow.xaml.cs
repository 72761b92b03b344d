using System.Windows;
using BrareRia.ViewModels;

namespace Dialogs
{
    /// <summary>
    /// The CDR version conversion window over CdrConvertViewModel; files dropped on it are added.
    /// </summary>
    internal sealed partial class CdrConvertWindow : Window
    {
        public CdrConvertWindow()
        {
            InitializeComponent();
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            (DataContext as CdrConvertViewModel)?.AddFiles(paths);
        }
    }
}
