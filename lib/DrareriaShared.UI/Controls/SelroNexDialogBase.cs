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
        /// Shows the dialog modally with its owner dimmed behind it; the owner is restored when the
        /// dialog closes.
        /// </summary>
        public static bool? ShowDialogWithOverlay(Window dialog)
        {
            Window owner = dialog.Owner;
            double opacity = owner?.Opacity ?? 1d;
            if (owner != null) owner.Opacity = 0.6;
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                if (owner != null) owner.Opacity = opacity;
            }
        }
    }
}
