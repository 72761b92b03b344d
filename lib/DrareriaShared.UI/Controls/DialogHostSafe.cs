using System;
using MaterialDesignThemes.Wpf;

namespace DrareriaShared.UI.Controls
{
    public static class DialogHostSafe
    {
        /// <summary>Closes the dialog open on that host with the parameter; does nothing when the host is missing or closed.</summary>
        public static void Close(object dialogIdentifier, object parameter)
        {
            try
            {
                if (DialogHost.GetDialogSession(dialogIdentifier) != null) DialogHost.Close(dialogIdentifier, parameter);
            }
            catch (InvalidOperationException) { }
        }
    }
}
