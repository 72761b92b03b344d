using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PlanListResult
    {
        /// <summary>
        /// Held apart from each plan's IsCurrent; nothing here ties the two together.
        /// </summary>
        public string CurrentPlan { get; set; }
        public List<PlanInfo> Plans { get; set; } = new List<PlanInfo>();
    }
}
