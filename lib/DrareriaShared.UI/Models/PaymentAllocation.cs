using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// PaymentModel keeps a list of these in its Allocations.
    /// </summary>
    public class PaymentAllocation
    {
        public decimal Amount { get; set; }
        public string OrderNameSnapshot { get; set; }
        public string OrderNo { get; set; }
    

        public string OrderId { get; set; }
}
}
