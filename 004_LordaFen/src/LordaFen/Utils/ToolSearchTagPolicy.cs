namespace LordaFen.Utils
{
    /// <summary>无 WPF / 视图模型依赖，便于 LordaFenTools.Tests 直接引用（避免测试引入整个 LordaFenTools.Common）。</summary>
    public static class ToolSearchTagPolicy
    {
        public static string Label(bool requiresLogin, bool isLoggedIn, bool hasPanel)
        {
            // The login check comes first, so a tool needing login shows 未登录 even without a panel;
            // null means no tag.
            if (requiresLogin && !isLoggedIn) return "未登录";
            if (!hasPanel) return null;
            return "内置";
        }

        /// <summary>Among tools not yet added, those usable without login come first.</summary>
        public static int DisabledSortOrder(bool requiresLogin) => requiresLogin ? 1 : 0;
    }
}
