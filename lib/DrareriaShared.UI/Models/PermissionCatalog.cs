using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionCatalog
    {
        public List<PermissionGroup> Groups { get; set; } = new List<PermissionGroup>();
        public int PermissionCount { get; set; }
        public Dictionary<string, string> PlanLabels { get; set; }
        public Dictionary<string, int> PlanTiers { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }
}
