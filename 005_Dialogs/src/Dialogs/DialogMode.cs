namespace Dialogs
{
    /// <summary>Whether the role name dialog creates a role or renames one.</summary>
    internal enum DialogMode
    {
        Create,
        Rename
    }
}
