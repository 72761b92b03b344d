/*
 * Hosts the main view as a UserControl whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace BrareRia.SelroNex.Views
{
    /// <summary>
    /// 广告管主框架 UserControl。
    /// </summary>
    public sealed partial class SelroNexMainView : System.Windows.Controls.UserControl
    {
        public SelroNexMainView()
        {
            InitializeComponent();
        }
    }
}
