using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// The upload progress shown in a dialog host while files are sent; its DataContext is the
    /// progress model (Title, FileName, PercentText, Percent, IsIndeterminate, OverallText,
    /// OverallPercent, ShowOverall, HintText).
    /// </summary>
    public class SelroNexUploadProgressContent : UserControl
    {
        public SelroNexUploadProgressContent()
        {
            var panel = new StackPanel { Margin = new Thickness(20), Width = 320 };
            panel.Children.Add(Text("Title", 16, FontWeights.SemiBold));
            panel.Children.Add(Text("FileName", 12, FontWeights.Normal));
            var bar = new ProgressBar { Height = 6, Margin = new Thickness(0, 8, 0, 4), Maximum = 100 };
            bar.SetBinding(RangeBase.ValueProperty, new Binding("Percent"));
            bar.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
            panel.Children.Add(bar);
            panel.Children.Add(Text("PercentText", 12, FontWeights.Normal));
            var overall = new ProgressBar { Height = 6, Margin = new Thickness(0, 8, 0, 4), Maximum = 100 };
            overall.SetBinding(RangeBase.ValueProperty, new Binding("OverallPercent"));
            overall.SetBinding(VisibilityProperty, new Binding("ShowOverall") { Converter = new BooleanToVisibilityConverter() });
            panel.Children.Add(overall);
            panel.Children.Add(Text("OverallText", 12, FontWeights.Normal));
            panel.Children.Add(Text("HintText", 11, FontWeights.Normal));
            Content = panel;
        }

        private static TextBlock Text(string path, double size, FontWeight weight)
        {
            var block = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            block.SetBinding(TextBlock.TextProperty, new Binding(path));
            return block;
        }
    }
}
