using System.Windows.Controls;

namespace BrareRia.SelroNex.Views
{
    /// <summary>The store's settings page: a card per module, each opening its dialog (SelroNexSettingsViewModel).</summary>
    internal sealed partial class SelroNexSettingsView : UserControl
    {
        public SelroNexSettingsView()
        {
            InitializeComponent();
        }
    }
}
