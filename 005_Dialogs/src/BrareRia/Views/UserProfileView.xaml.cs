/*
 * Code-behind for a profile view that only loads its XAML.
 */
using System.Windows.Controls;

namespace BrareRia.Views;

public sealed partial class UserProfileView : UserControl
{
    public UserProfileView()
    {
        InitializeComponent();
    }
}
