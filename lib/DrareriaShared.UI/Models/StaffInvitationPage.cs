using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StaffInvitationPage
    {
        public List<StaffInvitation> Items { get; set; } = new List<StaffInvitation>();
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<StaffInvitation> Received { get; set; } = new List<StaffInvitation>();
        public List<StaffInvitation> Sent { get; set; } = new List<StaffInvitation>();
        /// <summary>
        /// TotalElements and TotalPages are stored as given and are not derived from Items here.
        /// </summary>
        public int TotalElements { get; set; }
        public int TotalPages { get; set; }
    }
}
