namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 结果槽角色常量与"占位名"拼接（纯助手，无业务状态）。
    /// </summary>
    public static class ResultRole
    {
        public const string Object = "object";
        public const string Background = "background";

        /// <summary>
        /// 为选中卡片拼结果占位名：
        /// role 为空 → 源名本身；role 为 "background" → 源名 + "_背景修复"；
        /// role 为 "object" → 源名 + "_抠图"；否则（未知角色）→ 源名 + "_" + role。
        /// 角色匹配忽略大小写。
        /// </summary>
        public static string PlaceholderName(string sourceName, string role)
        {
            // A blank role returns the source name unchanged, including a null name.
            if (string.IsNullOrWhiteSpace(role)) return sourceName;
            if (string.Equals(role, Background, System.StringComparison.OrdinalIgnoreCase))
                return sourceName + "_背景修复";
            if (string.Equals(role, Object, System.StringComparison.OrdinalIgnoreCase))
                return sourceName + "_抠图";
            // An unknown role is appended with its own casing. For example "Poster" with "Glow"
            // gives "Poster_Glow".
            return sourceName + "_" + role;
        }
    }
}
