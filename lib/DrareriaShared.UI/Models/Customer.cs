using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class Customer
    {
        public List<CustomerAddress> Addresses { get; set; }
        public string CorpPhone { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public string CreatorDisplay { get; set; }
        public StaffMemberBrief CreatorMember { get; set; }
        public string Credit { get; set; }
        public string CreditAmount { get; set; }
        public string CustomerId { get; set; }
        public string Debt { get; set; }
        public int FormalOrderCount { get; set; }
        public string Gender { get; set; }
        public string Group { get; set; }
        public int Id { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime? LastOrderDate { get; set; }
        public string LatestOrderTime { get; set; }
        public string Mark { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public List<CustomerPhone> Phones { get; set; }
        public CustomerAddress PrimaryAddress { get; set; }
        public string PrimaryPhone { get; set; }
        public int QuotationOrderCount { get; set; }
        public string Remark { get; set; }
        public string SourceDetail { get; set; }
        public List<string> TagIds { get; set; }
        public List<CustomerTag> Tags { get; set; }
        public decimal TotalBalance { get; set; }
        public int TotalOrders { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
    }
}
