using System.Windows;
using System.Windows.Controls;

namespace DrareriaShared.UI.Controls
{
    /// <summary>The stages of an order side by side, in their order; bind ItemsSource to the stages.</summary>
    public class StageProgressBar : ItemsControl
    {
        public StageProgressBar()
        {
            DisplayMemberPath = "StageName";
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }
}
