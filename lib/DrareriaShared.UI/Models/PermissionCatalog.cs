using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionCatalog
    {
        /// <summary>
        /// All three collections start empty rather than null.
        /// </summary>
        public List<PermissionGroup> Groups { get; set; } = new List<PermissionGroup>();
        public Dictionary<string, string> PlanLabels { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, int> PlanTiers { get; set; } = new Dictionary<string, int>();
    }
}
