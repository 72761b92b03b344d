namespace LordaFen.Common
{
    /// <summary>首页与 AI 页共用的文本。</summary>
    public static class HomeText
    {
        /// <summary>
        /// Label shown for a template that has no name of its own.
        /// </summary>
        public const string AiUnnamedTemplateLabel = "未命名模板";
    }
}
