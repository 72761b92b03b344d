using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One row of the dashboard's top debtors: a customer's unpaid total, order count and rank.
    /// </summary>
    public class DebtorSummary
    {
        public string CustomerName { get; set; }
        public int OrderCount { get; set; }
        public decimal UnpaidAmount { get; set; }
    

        public int Rank { get; set; }
}
}
