using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class RoleImpactReport
    {
        /// <summary>
        /// The list properties start empty, never null, unless a caller assigns null.
        /// </summary>
        public List<string> AddedPermissions { get; set; } = new List<string>();
        public int AffectedMemberCount { get; set; }
        public int AffectedStaffCount { get; set; }
        public List<MemberPermissionChange> Changes { get; set; } = new List<MemberPermissionChange>();
        public List<string> RemovedPermissions { get; set; } = new List<string>();
        public RoleSummary Role { get; set; }
    }
}
