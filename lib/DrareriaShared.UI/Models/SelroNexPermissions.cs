namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// Aliases only: they hold the same strings as the SelroNexPermission codes they name.
    /// </summary>
    public static class SelroNexPermissions
    {
        public const string TagManage = SelroNexPermission.CustomerTagManage;
        public const string TagManageAssign = SelroNexPermission.CustomerTagAssign;
    }
}
