using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PointsUsageEntry
    {
        public int Balance { get; set; }
        public int BalanceAfter { get; set; }
        public int BalanceTemp { get; set; }
        public int ChangeAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> Descriptions { get; set; } = new List<string>();
        public string FlowNo { get; set; }
        public StaffMemberBrief OperatorMember { get; set; }
        /// <summary>
        /// OperatorMemberId and OrderId are nullable, so an entry may have neither, while the
        /// balance fields are plain ints.
        /// </summary>
        public int? OperatorMemberId { get; set; }
        public string OperatorName { get; set; }
        public int? OrderId { get; set; }
        public string StaffNo { get; set; }
    }
}
