using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionGroup
    {
        public string GroupKey { get; set; }
        public string GroupName { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public List<PermissionItem> Permissions { get; set; } = new List<PermissionItem>();
        public int SortOrder { get; set; }
        public List<TierItem> Tiers { get; set; } = new List<TierItem>();
    }
}
