/// <summary>
/// The material editor popup's host (the material dialog's own) and the result it closes with
/// on save, which the material dialog checks for.
/// </summary>
internal static class ContentDialog
{
    internal const string DialogHostId = "RootDialog";

    internal const string DialogOk = "SAVE";
}
