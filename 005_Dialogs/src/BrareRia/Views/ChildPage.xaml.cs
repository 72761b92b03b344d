using System.Windows.Controls;
using BrareRia.ViewModels;

namespace BrareRia.Views
{
    /// <summary>
    /// The page shown beside the settings in the secondary region (the about page).
    /// </summary>
    public sealed partial class ChildPage : UserControl
    {
        public ChildPage()
        {
            InitializeComponent();
            DataContext = new ChildPageViewModel(nameof(ChildPage));
        }
    }
}
