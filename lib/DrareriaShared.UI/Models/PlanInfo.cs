using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PlanInfo
    {
        public int AiPointsMonthly { get; set; }
        public Entitlements Entitlements { get; set; }
        public bool IsCurrent { get; set; }
        public string PlanCode { get; set; }
        public string PlanName { get; set; }
        /// <summary>
        /// Price in fen, a hundredth of a yuan, as a whole number.
        /// </summary>
        public long PriceYearlyFen { get; set; }
        public bool Upgradable { get; set; }
    }
}
