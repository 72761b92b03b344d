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
    }
}
