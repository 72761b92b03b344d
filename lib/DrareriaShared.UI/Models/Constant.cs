namespace DrareriaShared.UI.Models
{
    /// <summary>Stage codes, stage states and the demo staff of the offline store.</summary>
    public static class Constant
    {
        public const string StageSigning = "signing";
        public const string StageStatusChanging = "changing";
        public const string StagePrinting = "printing";
        public const string StageInstalling = "installing";
        public const string StageDelivering = "delivering";
        public const string StageComparing = "comparing";
        public const string StageFinish = OrderStatus.Completed;

        public const string StageNotEntered = "not_entered";
        public const string StagePending = "waiting";
        public const string StagePendingDeliver = OrderStatus.Confirmed;
        public const string StagePass = "approved";
        public const string StageStatusUnderReview = "submitted";
        public const string StageStatusCompleted = "completed";
        public const string StageStatusCanceled = "canceled";
        public const string StageStatusNotSigned = OrderStatus.InProgress;

        public const string StaffNoStaff1 = "S003";
        public const string StaffNoManager = "S001";
        public const string StaffNoDeputyManager = "S002";
        public const string NicknameStaff1 = "设计师";
        public const string NicknameManager = "店长";
        public const string NicknameDeputyManager = "副店长";
        public const string AvatarStaff1 = "";
        public const string AvatarManager = "";
        public const string AvatarDeputyManager = "";
    }
}
