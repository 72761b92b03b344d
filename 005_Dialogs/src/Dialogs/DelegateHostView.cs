/*
 * Code-behind that only loads the control's markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dialogs
{
	internal sealed partial class DelegateHostView : System.Windows.Controls.UserControl
	{
		public DelegateHostView()
		{
			InitializeComponent();
		}
	}
}
