using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class RoleImpactReport
    {
        public List<object> AddedPermissions { get; set; }
        public int AffectedMemberCount { get; set; }
        public int AffectedStaffCount { get; set; }
        public List<MemberPermissionChange> Changes { get; set; }
        public List<object> RemovedPermissions { get; set; }
        public RoleSummary Role { get; set; }
    }
}
