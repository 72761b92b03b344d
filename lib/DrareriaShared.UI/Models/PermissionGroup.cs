using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionGroup
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Starts empty rather than null, so tiers can be added directly.
        /// </summary>
        public List<TierItem> Tiers { get; set; } = new List<TierItem>();
    }
}
