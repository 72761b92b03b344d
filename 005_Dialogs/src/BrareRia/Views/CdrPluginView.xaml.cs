using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrareRia.ViewModels;
using Dialogs;
using LordaFen.Services;
using Microsoft.Win32;

namespace BrareRia.Views
{
    /// <summary>
    /// The CDR plug-in page (CdrPluginViewModel); its tools also open the CDR preview of picked
    /// files and the module manager.
    /// </summary>
    internal sealed partial class CdrPluginView : UserControl
    {
        private readonly IModuleService moduleService;

        public CdrPluginView(IModuleService moduleService)
        {
            this.moduleService = moduleService;
            InitializeComponent();
        }

        /// <summary>
        /// One picked file opens its preview; several open the multi-file preview.
        /// </summary>
        private void OnPreviewClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "CorelDRAW (*.cdr)|*.cdr", Multiselect = true };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            List<string> paths = dialog.FileNames.ToList();
            if (paths.Count == 1)
            {
                ShowPreview(paths[0]);
                return;
            }

            // An item of the multi-file preview asks for its own preview window.
            MultiPreviewWindow multiPreview = new MultiPreviewWindow(paths);
            multiPreview.AddPathHandler((string path) => ShowPreview(path));
            multiPreview.Show();
        }

        private void ShowPreview(string path)
        {
            new CdrPreviewWindow { DataContext = new CdrFilePreviewViewModel(path, moduleService) }.Show();
        }

        private void OnModulesClick(object sender, RoutedEventArgs e)
        {
            moduleService.NavigateToModulePage(null, null);
        }
    }
}
