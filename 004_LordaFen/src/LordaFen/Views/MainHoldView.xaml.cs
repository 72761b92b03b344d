/*
 * A user control that creates its own MainHoldViewModel as its DataContext, so its markup bindings
 * resolve against that model.
 */
using System.Windows;
using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// MainHoldView.xaml 的交互逻辑
    /// </summary>
    public partial class MainHoldView : UserControl
    {
        public MainHoldView()
        {
            InitializeComponent();
            this.DataContext = new MainHoldViewModel();
        }
    }
}
