using System.Windows.Controls;

namespace BrareRia.Views
{
    /// <summary>
    /// The home page; its view model is IndexViewModel.
    /// </summary>
    public sealed partial class IndexView : UserControl
    {
        public IndexView()
        {
            InitializeComponent();
        }
    }
}
