/// <summary>
/// The material editor popup's host (the material dialog's own) and the result it closes with
/// on save, which the material dialog checks for.
/// </summary>
internal static class ContentDialog
{
    internal const string DialogHostId = DrareriaShared.UI.Controls.DialogHostRoot.MainIdentifier;

    internal const string DialogOk = "SAVE";
}
