using System.Windows;
using System.Windows.Controls;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// Tells the user how to reach customer support about an order or a subscription; closed by
    /// its button.
    /// </summary>
    public class SupportContactDialog : SelroNexDialogBase
    {
        public SupportContactDialog()
        {
            Title = "联系客服";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            var close = new Button { Content = "知道了", MinWidth = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
            close.Click += (s, e) => Close();
            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 360 };
            panel.Children.Add(new TextBlock { Text = "请在官网联系在线客服，并提供订单号或账号 UID，客服会尽快为你核实处理。", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(close);
            var root = new DockPanel();
            var titleBar = new SelroNexTitleBar { Title = Title };
            DockPanel.SetDock(titleBar, Dock.Top);
            root.Children.Add(titleBar);
            root.Children.Add(panel);
            Content = root;
        }
    }
}
