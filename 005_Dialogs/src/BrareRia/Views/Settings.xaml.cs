using System.Windows.Controls;
using BrareRia.ViewModels;

namespace BrareRia.Views
{
    /// <summary>
    /// The settings page.
    /// </summary>
    public sealed partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
            DataContext = new ChildPageViewModel(nameof(Settings));
        }
    }
}
