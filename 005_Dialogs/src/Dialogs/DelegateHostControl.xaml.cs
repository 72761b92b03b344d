/*
 * Code-behind whose constructor only loads this user control's XAML content.
 */
using System.Windows.Controls;

namespace Dialogs
{
    internal sealed partial class DelegateHostControl : UserControl
    {
        public DelegateHostControl()
        {
            InitializeComponent();
        }
    }
}
