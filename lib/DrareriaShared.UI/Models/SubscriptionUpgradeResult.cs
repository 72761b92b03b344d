using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class SubscriptionUpgradeResult
    {
        /// <summary>
        /// DeductionCents holds whole cents in an int, unlike StoreInfo's decimal amounts.
        /// </summary>
        public int DeductionCents { get; set; }
        public string OrderId { get; set; }
        public string PayUrl { get; set; }
    }
}
