using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// Task counts for the current staff member. TotalCount is set on its own and is not summed
    /// from the other counts here.
    /// </summary>
    public class MyTasksSummary
    {
        public int AssignedCount { get; set; }
        public int CreatedCount { get; set; }
        public int CustomerServiceTodoCount { get; set; }
        public int PendingAdvanceCount { get; set; }
        public int ProtectionConfigTodoCount { get; set; }
        public int RechargeTodoCount { get; set; }
        public int ReconciliationTodoCount { get; set; }
        public int ReminderTodoCount { get; set; }
        public int ReviewingCount { get; set; }
        public int StaffCredentialTodoCount { get; set; }
        public int StaffInvitationTodoCount { get; set; }
        public int StorefrontTodoCount { get; set; }
        public int SubmittedCount { get; set; }
        public int TotalCount { get; set; }
        public int UnassignedCount { get; set; }
        public int UrgentCount { get; set; }
    }
}
