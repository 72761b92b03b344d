namespace DrareriaShared.UI.Models
{
    /// <summary>The fixed codes and owner of the offline demo store.</summary>
    public static class MockStore
    {
        public static class Plan
        {
            public const string Free = "free";
            public const string Pro = "pro";
            public const string Team = "team";
            public const string Business = "business";
        }

        public static class OrderFlow
        {
            public const string Coarse = "coarse";
            public const string Detailed = "detailed";
        }

        /// <summary>
        /// static readonly fixes only the reference. The object is shared, so a change to its
        /// properties is seen by every reader.
        /// </summary>
        public static readonly StaffMemberBrief OwnerMember = new StaffMemberBrief
        {
            MemberId = 2,
            StaffNo = Constant.StaffNoManager,
            Nickname = Constant.NicknameManager,
            AvatarUrl = Constant.AvatarManager
        };
    }
}
