using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class RoleDetail
    {
        public string Code { get; set; }
        public bool IsActive { get; set; }
        public bool IsPreset { get; set; }
        public List<int> MemberIds { get; set; }
        public string Name { get; set; }
        public List<string> Permissions { get; set; }
        public RoleSummary Role { get; set; }
    }
}
