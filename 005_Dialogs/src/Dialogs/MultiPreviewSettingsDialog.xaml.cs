/*
 * A window whose constructor loads its XAML and binds it to a new MultiPreviewSettingsViewModel.
 */
using System.Windows;

namespace Dialogs
{
    public sealed partial class MultiPreviewSettingsWindow : Window
    {
        public MultiPreviewSettingsWindow()
        {
            InitializeComponent();
            DataContext = new BrareRia.ViewModels.MultiPreviewSettingsViewModel();
        }
    }
}
