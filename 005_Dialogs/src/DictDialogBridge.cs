/// <summary>
/// The results the dictionary entry editor closes its popup with, which DictTableDialog reads:
/// save or delete (any other result is a cancel).
/// </summary>
internal static class DictDialogBridge
{
    internal static readonly string SaveOkParameter = DialogResults.Save;

    internal static readonly string SaveDeleteParameter = ResourceStrings.fqv(-1226135205);
}
