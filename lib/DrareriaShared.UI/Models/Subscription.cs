using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class Subscription
    {
        public Entitlements Entitlements { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string PlanCode { get; set; }
        public string PlanName { get; set; }
        public string Status { get; set; }
    }
}
