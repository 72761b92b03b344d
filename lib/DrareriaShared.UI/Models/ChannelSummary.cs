using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class ChannelSummary
    {
        public decimal Amount { get; set; }
        public string Channel { get; set; }
        public int Count { get; set; }
    

        public double Ratio { get; set; }
}
}
