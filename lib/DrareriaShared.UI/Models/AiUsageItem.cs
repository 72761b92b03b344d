using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class AiUsageItem
    {
        public StaffMemberBrief OperatorMember { get; set; }
        public int? OperatorMemberId { get; set; }
        public string OperatorName { get; set; }
        public int Rank { get; set; }
        public string StaffNo { get; set; }
        public int TotalPoints { get; set; }
        public int UsageCount { get; set; }
    }
}
