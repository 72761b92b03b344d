namespace DrareriaShared.UI.Models
{
    /// <summary>The permissions the store settings page checks.</summary>
    public static class AppPermissions
    {
        public const string UserView = SelroNexPermission.StaffView;
        public const string RoleView = SelroNexPermission.RoleView;
        public const string StoreEdit = SelroNexPermission.StoreEdit;
    }
}
