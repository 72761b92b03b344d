namespace LordaFen.Common
{
    /// <summary>AI 生图页的提示文本。</summary>
    public static class AiImageHints
    {
        public const string PlatformLoginRequired = "请先登录后再使用";
        /// <summary>
        /// Ends with a full-width colon so that a failure detail can follow it.
        /// </summary>
        public const string OpenPromptCommunityFailedPrefix = "打开提示词社区失败：";
        public const string RequestFailed = "请求失败";
    }
}
