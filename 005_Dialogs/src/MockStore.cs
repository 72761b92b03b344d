using DrareriaShared.UI.Models;

/// <summary>
/// 假数据服务的固定取值：店主（SeedStaff 的 1 号成员）、套餐代码与流程粒度。
/// </summary>
internal static class MockStore
{
    public static readonly StaffMemberBrief OwnerMember = new StaffMemberBrief { MemberId = 1, StaffNo = "S-001", Nickname = "Admin" };

    internal static class Plan
    {
        public const string Free = "free";
        public const string Pro = "pro";
        public const string Team = "team";
        public const string Business = "business";
    }

    internal static class OrderFlow
    {
        public const string Coarse = "coarse";
        public const string Detailed = "detailed";
    }
}
