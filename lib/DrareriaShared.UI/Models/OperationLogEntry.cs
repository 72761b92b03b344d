using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class OperationLogEntry
    {
        public string Action { get; set; }
        public bool CanNavigate { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Starts as an empty list and is kept apart from Description; neither is filled from the
        /// other.
        /// </summary>
        public List<string> Descriptions { get; set; } = new List<string>();
        public string EntityDisplay { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string FieldChanged { get; set; }
        public LogLevel Level { get; set; }
        public string LogId { get; set; }
        public string NewValue { get; set; }
        public string OldValue { get; set; }
        /// <summary>
        /// May be null; OperatorMemberId and OperatorName are set separately, not derived from it.
        /// </summary>
        public StaffMemberBrief OperatorMember { get; set; }
        public int? OperatorMemberId { get; set; }
        public string OperatorName { get; set; }
        public string Reason { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
