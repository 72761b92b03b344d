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
        /// <summary>
        /// MemberIds and Permissions start empty rather than null on a new instance.
        /// </summary>
        public List<int> MemberIds { get; set; } = new List<int>();
        public string Name { get; set; }
        public List<string> Permissions { get; set; } = new List<string>();
        public RoleSummary Role { get; set; }
    }
}
