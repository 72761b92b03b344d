using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class TierItem
    {
        public string Code { get; set; }
        /// <summary>
        /// Descriptions starts as an empty list; the strings start null.
        /// </summary>
        public List<string> Descriptions { get; set; } = new List<string>();
        public bool IsOwnerOnly { get; set; }
        public bool IsSensitive { get; set; }
        public string Label { get; set; }
        public string MinPlan { get; set; }
    }
}
