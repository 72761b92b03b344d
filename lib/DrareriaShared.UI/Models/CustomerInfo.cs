using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// A customer with order counts, balances, tags and phone numbers. Tags and PhoneList start as
    /// empty lists, so they are null only if set to null.
    /// </summary>
    public class CustomerInfo
    {
        public string Address { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string CustomerId { get; set; }
        public int FormalOrderCount { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime? LastOrderDate { get; set; }
        public string MaskedPhone { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public int PhoneId { get; set; }
        public int QuotationOrderCount { get; set; }
        public string Remark { get; set; }
        public List<CustomerTag> Tags { get; set; } = new List<CustomerTag>();
        public decimal TotalBalance { get; set; }
        public int TotalOrders { get; set; }
    

        public int Id { get; set; }

        public string Group { get; set; }

        public string SourceDetail { get; set; }

        public string Nickname { get; set; }

        public string Gender { get; set; }

        public decimal Debt { get; set; }

        public decimal Credit { get; set; }

        public decimal CreditAmount { get; set; }

        public DateTime? LatestOrderTime { get; set; }

        /// <summary>
        /// Each entry carries both a masked and a full number; see CustomerPhone for how they fall
        /// back.
        /// </summary>
        public List<CustomerPhone> PhoneList { get; set; } = new List<CustomerPhone>();
}
}
