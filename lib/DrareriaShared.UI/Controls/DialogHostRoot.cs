namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// The identifiers of the dialog hosts: the dialog windows' own host, and the store's order
    /// host, which the store module shows on under a hidden string id (its lookup gives the id's
    /// text, so this is that text).
    /// </summary>
    public static class DialogHostRoot
    {
        public const string MainIdentifier = "RootDialog";
        public const string SelroNexIdentifier = "-1226114202";
    }
}
