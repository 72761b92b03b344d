using System.Windows.Controls;
using BrareRia.ViewModels;

namespace BrareRia.Views
{
    /// <summary>
    /// The CDR tools page; a PageKey parameter (such as "plugin_install") opens one tool page in it.
    /// </summary>
    public sealed partial class Dashboard : UserControl
    {
        public Dashboard()
        {
            InitializeComponent();
            DataContext = new ChildPageViewModel(nameof(Dashboard));
        }
    }
}
