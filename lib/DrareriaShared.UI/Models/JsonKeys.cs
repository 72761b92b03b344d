namespace DrareriaShared.UI.Models
{
    /// <summary>The JSON keys of the store back end's replies.</summary>
    public static class JsonKeys
    {
        /// <summary>
        /// JObject lookups are case-sensitive, so each value must match the reply's camelCase
        /// spelling exactly. The constants are kept in alphabetical order.
        /// </summary>
        public const string Active = "active";
        public const string AddedPermissions = "addedPermissions";
        public const string Address = "address";
        public const string AffectedStaffCount = "affectedStaffCount";
        public const string Allowed = "allowed";
        public const string BusinessHours = "businessHours";
        public const string CategoryId = "categoryId";
        public const string CategoryName = "categoryName";
        public const string Code = "code";
        public const string Color = "color";
        public const string CountsAgainstPackageSeats = "countsAgainstPackageSeats";
        public const string CreatedAt = "createdAt";
        public const string Data = "data";
        public const string Description = "description";
        public const string Disabled = "disabled";
        public const string DishReminder = "dishReminder";
        public const string EditablePermissions = "editablePermissions";
        public const string EffectivePermissions = "effectivePermissions";
        public const string IsOverflow = "isOverflow";
        public const string LoginName = "loginName";
        public const string MissingPermissions = "missingPermissions";
        /// <summary>
        /// Material.FromJson and ToCreateJson write their keys as literals, so changing Name or
        /// SortOrder here does not reach them.
        /// </summary>
        public const string Name = "name";
        public const string PageNumber = "pageNumber";
        public const string PageSize = "pageSize";
        public const string Password = "password";
        public const string Permission = "permission";
        public const string Permissions = "permissions";
        public const string Phone = "phone";
        public const string RemainSeats = "remainSeats";
        public const string RemovedPermissions = "removedPermissions";
        public const string Role = "role";
        public const string RolePermissions = "rolePermissions";
        public const string SortOrder = "sortOrder";
        public const string StaffAllow = "staffAllow";
        public const string StaffDeny = "staffDeny";
        public const string StaffId = "staffId";
        public const string TotalElements = "totalElements";
    }
}
