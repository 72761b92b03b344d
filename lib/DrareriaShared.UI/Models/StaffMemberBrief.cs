using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StaffMemberBrief
    {
        public string AvatarUrl { get; set; }
        public int MemberId { get; set; }
        public string Nickname { get; set; }
        public string StaffNo { get; set; }
    

        /// <summary>
        /// StaffId here is StaffNo, a string, unlike StaffMember.StaffId, which is an int.
        /// </summary>
        public string StaffId => StaffNo;

        public string Name => Nickname;
}
}
