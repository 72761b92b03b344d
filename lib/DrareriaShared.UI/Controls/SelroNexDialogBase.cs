using System.Windows;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// The window every store and toolbox dialog derives from: centred on its owner, kept out of
    /// the task bar, sized to its content unless the dialog sets a size.
    /// </summary>
    public class SelroNexDialogBase : Window
    {
        public SelroNexDialogBase()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;
        }

        /// <summary>
        /// Shows the dialog modally; its owner's content is dimmed until the dialog closes.
        /// </summary>
        protected static bool? ShowDialogWithOverlay(Window dialog)
        {
            UIElement content = dialog.Owner?.Content as UIElement;
            double opacity = content?.Opacity ?? 1d;
            if (content != null) content.Opacity = 0.5;
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                if (content != null) content.Opacity = opacity;
            }
        }
    }
}
