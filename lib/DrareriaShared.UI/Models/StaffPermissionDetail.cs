using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StaffPermissionDetail
    {
        public List<string> Allows { get; set; }
        public List<string> Denies { get; set; }
        public bool EditablePermissions { get; set; }
        public List<string> Effective { get; set; }
        public int MemberId { get; set; }
        public List<string> Missing { get; set; }
        public List<PermissionOverride> Overrides { get; set; }
        public string Role { get; set; }
        public List<string> RoleBaseline { get; set; }
        public string RoleCode { get; set; }
        public List<string> RolePermissions { get; set; }
        public string UnmanagedRoleReason { get; set; }
    }
}
