namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>邀请状态（后台与演示数据写入 StaffInvitation.Status 的值）。</summary>
    public static class InvitationStatuses
    {
        /// <summary>
        /// Status is a plain string, so this exact text is what marks an invitation pending.
        /// </summary>
        public const string Pending = "pending";
    }
}
