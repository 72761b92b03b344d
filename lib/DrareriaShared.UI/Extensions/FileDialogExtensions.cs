using System;
using Microsoft.Win32;

namespace DrareriaShared.UI.Extensions
{
    /// <summary>
    /// File dialogs whose filter is a looked-up text.
    /// </summary>
    public static class FileDialogExtensions
    {
        /// <summary>Sets the filter; one the dialog refuses is left out, and the dialog then lists every file.</summary>
        public static void SetFilterOrNone(this FileDialog dialog, string filter)
        {
            try
            {
                dialog.Filter = filter;
            }
            catch (ArgumentException)
            {
            }
        }
    }
}
