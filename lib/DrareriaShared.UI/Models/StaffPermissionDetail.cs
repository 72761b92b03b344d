using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StaffPermissionDetail
    {
        /// <summary>
        /// All lists start empty on a new instance. Effective is stored as given; nothing here
        /// derives it from RoleBaseline, Allows or Denies.
        /// </summary>
        public List<string> Allows { get; set; } = new List<string>();
        public List<string> Denies { get; set; } = new List<string>();
        public bool EditablePermissions { get; set; }
        public List<string> Effective { get; set; } = new List<string>();
        public int MemberId { get; set; }
        public List<string> Missing { get; set; } = new List<string>();
        public List<PermissionOverride> Overrides { get; set; } = new List<PermissionOverride>();
        public string Role { get; set; }
        public List<string> RoleBaseline { get; set; } = new List<string>();
        public string RoleCode { get; set; }
        public List<string> RolePermissions { get; set; } = new List<string>();
        public string UnmanagedRoleReason { get; set; }
    }
}
