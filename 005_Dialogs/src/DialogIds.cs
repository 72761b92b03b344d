/// <summary>
/// The identifier of the dialog host the store's dictionary and role dialogs show their popups
/// on (kept under a hidden string id, as their own Show calls name it).
/// </summary>
internal static class DialogIds
{
    internal static readonly string SelroNexRootDialog = ResourceStrings.fqv(-1226135241);
}
