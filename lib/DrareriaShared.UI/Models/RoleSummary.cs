using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class RoleSummary
    {
        public string Code { get; set; }
        public bool IsActive { get; set; }
        public bool IsPreset { get; set; }
        public int MemberCount { get; set; }
        public string Name { get; set; }
        public int PermissionCount { get; set; }
        /// <summary>
        /// SortOrder is a string, so ordering by it is textual: "10" sorts before "9".
        /// </summary>
        public string SortOrder { get; set; }
    }
}
