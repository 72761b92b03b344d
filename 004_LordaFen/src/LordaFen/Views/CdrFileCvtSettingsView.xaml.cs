using System.Windows;

namespace LordaFen.Views
{
    /// <summary>
    /// The conversion's output settings: where results go and how existing files are treated.
    /// </summary>
    public partial class CdrFileCvtSettingsView : Window
    {
        public CdrFileCvtSettingsView()
        {
            InitializeComponent();
            DataContext = new ConvertSettingsViewModel();
        }
    }
}
