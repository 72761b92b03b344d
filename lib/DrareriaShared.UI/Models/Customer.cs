using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    public class Customer
    {
        public List<CustomerAddress> Addresses { get; set; } = new List<CustomerAddress>();
        public string CorpPhone { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public string CreatorDisplay { get; set; }
        public StaffMemberBrief CreatorMember { get; set; }
        public decimal Credit { get; set; }
        public decimal CreditAmount { get; set; }
        public string CustomerId { get; set; }
        public decimal Debt { get; set; }
        public int FormalOrderCount { get; set; }
        public string Gender { get; set; }
        public string Group { get; set; }
        public int Id { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime? LastOrderDate { get; set; }
        public DateTime? LatestOrderTime { get; set; }
        public string Mark { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public List<CustomerPhone> Phones { get; set; } = new List<CustomerPhone>();
        /// <summary>The primary address, else the first one.</summary>
        public CustomerAddress PrimaryAddress => Addresses?.FirstOrDefault(a => a.IsPrimary) ?? Addresses?.FirstOrDefault();
        /// <summary>The primary phone's number, else the first one's, else <see cref="Phone"/>.</summary>
        public string PrimaryPhone => (Phones?.FirstOrDefault(p => p.IsPrimary) ?? Phones?.FirstOrDefault())?.Number ?? Phone;
        public int QuotationOrderCount { get; set; }
        public string Remark { get; set; }
        public string SourceDetail { get; set; }
        public List<string> TagIds { get; set; } = new List<string>();
        public List<CustomerTag> Tags { get; set; } = new List<CustomerTag>();
        public decimal TotalBalance { get; set; }
        public int TotalOrders { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
    }
}
