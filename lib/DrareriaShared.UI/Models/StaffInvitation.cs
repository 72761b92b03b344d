using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StaffInvitation
    {
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int InvitationId { get; set; }
        public string InviteeName { get; set; }
        public string InviteeUid { get; set; }
        public StaffMemberBrief InviterMember { get; set; }
        public bool IsExpired { get; set; }
        public DateTime? RespondedAt { get; set; }
        public string RoleCode { get; set; }
        public string RoleName { get; set; }
        public string Status { get; set; }
        public string StoreId { get; set; }
        public string StoreName { get; set; }
        public string StoreNickname { get; set; }
    

        /// <summary>
        /// Status is compared ordinally, so "Pending" is not pending. IsExpired is read as stored,
        /// and ExpiresAt is not checked against the clock here.
        /// </summary>
        public bool IsPending => Status == "pending" && !IsExpired;
}
}
