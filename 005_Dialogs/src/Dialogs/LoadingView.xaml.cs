/*
 * A loading indicator view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Dialogs
{
    internal sealed partial class LoadingView : UserControl
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
