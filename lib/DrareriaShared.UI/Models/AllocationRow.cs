using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class AllocationRow
    {
        public decimal Amount { get; set; }
        public bool IsCurrent { get; set; }
        public string OrderNo { get; set; }
    

        public decimal Allocated => Amount;
}
}
