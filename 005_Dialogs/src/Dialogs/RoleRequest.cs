namespace Dialogs
{
    /// <summary>
    /// What the role name dialog (RoleEditorDialog2) hands back: the name, and when creating, the
    /// code of the role whose permissions the new one copies (null for none).
    /// </summary>
    internal sealed class RoleRequest
    {
        public string Name { get; set; }

        public string CopyFromCode { get; set; }
    }
}
