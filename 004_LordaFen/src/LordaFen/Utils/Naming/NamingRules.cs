namespace LordaFen.Utils.Naming
{
    /// <summary>
    /// 命名格式编辑界面里的连接符选项。空格与下划线即保存值；“无”和括号由编辑界面换成
    /// FileNameNamingRules 的保存值。
    /// </summary>
    public static class NamingRules
    {
        public const string ConnectorSpace = " ";
        public const string ConnectorUnderscore = "_";
        public const string ConnectorBracket = "()";
        /// <summary>
        /// This is a display label only. BuildParts compares the saved connector with
        /// FileNameNamingRules values, not with these.
        /// </summary>
        public const string ConnectorNone = "无";
    }
}
