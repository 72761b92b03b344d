using DrareriaShared.UI.Controls;

namespace DrareriaShared.UI.Services
{
    public static class DialogHostService
    {
        /// <summary>The identifier of the main window's dialog host.</summary>
        public const string RootDialogId = DialogHostRoot.MainIdentifier;
    }
}
