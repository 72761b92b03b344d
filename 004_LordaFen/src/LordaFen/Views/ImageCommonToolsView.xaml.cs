/*
 * Code-behind for a tools page that binds a new ImageToolsViewModel and forwards three button
 * clicks to static ServiceCommands calls. The back button sends a NamespaceHolder message naming
 * the tool selection page through ToolboxMessenger.
 */
using LordaFen.Common;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// ImageCommonToolsView.xaml 的交互逻辑
    /// </summary>
    public partial class ImageCommonToolsView : UserControl
    {
        public ImageCommonToolsView()
        {
            this.InitializeComponent();
            // A fresh view model is created for each view instance, so no state is shared between
            // instances.
            this.DataContext = new ImageToolsViewModel();
        }

        private void OnVectorizeClick(object sender, RoutedEventArgs e)
        {
            // The call's result is not awaited, so the click handler returns at once.
            ServiceCommands.RunVectorizeProAsync();
        }

        private void OnNestingStatusClick(object sender, RoutedEventArgs e)
        {
            ServiceCommands.ShowNestingStatus();
        }

        private void OnImageCompareClick(object sender, RoutedEventArgs e)
        {
            ServiceCommands.ShowImageCompare();
        }

        private void BackToPrevious_OnClick(object sender, RoutedEventArgs e)
        {
            ToolboxMessenger.Current.Send(new NamespaceHolder("工具选择页面"));
        }
    }
}
