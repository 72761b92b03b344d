using System.Windows.Controls;

namespace BrareRia.Views
{
    /// <summary>
    /// The module manager page (ModuleManagerViewModel).
    /// </summary>
    internal sealed partial class ModuleManagerView : UserControl
    {
        public ModuleManagerView()
        {
            InitializeComponent();
        }
    }
}
