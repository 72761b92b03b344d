namespace DrareriaShared.UI.Controls
{
    /// <summary>The identifiers of the dialog hosts of the main window and of the store window.</summary>
    public static class DialogHostRoot
    {
        public const string MainIdentifier = "RootDialog";
        public const string SelroNexIdentifier = "SelroNexDialog";
    }
}
