using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionCatalog
    {
        public List<PermissionGroup> Groups { get; set; }
        public int PermissionCount { get; set; }
        public Dictionary<string, string> PlanLabels { get; set; }
        public Dictionary<string, int> PlanTiers { get; set; }
        public List<object> Roles { get; set; }
    }
}
