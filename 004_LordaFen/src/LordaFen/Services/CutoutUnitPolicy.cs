/*
 * Central constants for solid-colour and smart cutout: tuning values, UI titles and labels, and
 * the smart-cutout point price shown in its badge and tooltip.
 */
namespace LordaFen.Services
{
    /// <summary>
    /// 智能 / 纯色抠图的参数与展示常量（TASK-333-01 集中化）。
    /// </summary>
    public static class CutoutUnitPolicy
    {
        public const double Similarity = 0.1;
        public const double Blend = 0.6;
        public const int FeatherBandRadius = 3;
        public const int ExportMaxEdgePixels = 2048;
        public const int PointsSmart = 10;

        public const string SolidTitle = "纯色抠图";
        public const string SmartTitle = "智能抠图";
        public const string LocalTitle = "本地抠图";
        /// <summary>本地抠图模块标识，用于 AI_CLOUD_ADVANCED_FEATURE_DISABLED 的禁用标签（TASK-336-03）。</summary>
        public const string LocalModuleName = "CutoutLocal";

        /// <summary>
        /// "去除内洞"复选框旁的文字。
        /// </summary>
        public const string EatInnerHolesLabel = "去除内洞";
        /// <summary>
        /// "去除内洞"默认关闭。
        /// </summary>
        public const bool EatInnerHolesByDefault = false;

        /// <summary>
        /// Concatenating with an empty string renders PointsSmart as text, giving "10". The tooltip
        /// below embeds the same constant, so changing it updates both.
        /// </summary>
        public static string SmartBadgeText => ""+ PointsSmart;
        public static string SmartToolTip => string.Format("智能抠图 · {0} 积分 / 次；首次从策略拉取积分价", PointsSmart);
    }
}
