using System.Windows;
using System.Windows.Controls;

namespace SilverUtil
{
    /// <summary>Attached properties that toolbar button styles read.</summary>
    public static class ToolbarButtonProps
    {
        /// <summary>True for a button that opens a panel rather than running an action.</summary>
        public static readonly DependencyProperty IsPanelTypeProperty =
            DependencyProperty.RegisterAttached("IsPanelType", typeof(bool), typeof(ToolbarButtonProps), new PropertyMetadata(false));

        public static bool GetIsPanelType(Button button)
        {
            return (bool)button.GetValue(IsPanelTypeProperty);
        }

        public static void SetIsPanelType(Button button, bool value)
        {
            button.SetValue(IsPanelTypeProperty, value);
        }
    }
}
