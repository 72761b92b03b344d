using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StageRecord
    {
        public bool Assignable { get; set; }
        public StaffMemberBrief Assignee { get; set; }
        public DateTime? ClosedAt { get; set; }
        /// <summary>
        /// EnteredAt is non-nullable and reads as DateTime.MinValue when unset; the other times can
        /// be null.
        /// </summary>
        public DateTime EnteredAt { get; set; }
        public DateTime? ReviewedAt { get; set; }
        public StaffMemberBrief Reviewer { get; set; }
        public bool ReviewerEnabled { get; set; }
        public string StageCode { get; set; }
        public string StageName { get; set; }
        public string Status { get; set; }
        public DateTime? SubmittedAt { get; set; }
    }
}
