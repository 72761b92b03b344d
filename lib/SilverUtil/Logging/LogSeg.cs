namespace SilverUtil.Logging
{
    /// <summary>Log categories of the image tools.</summary>
    public static class LogSeg
    {
        /// <summary>
        /// Written verbatim into the bracketed category field of a LocalLogger line.
        /// </summary>
        public const string JIMENG_IMG = "JimengImg";

        public const string NANO_IMG = "NanoImg";

        public const string QWEN_IMG = "QwenImg";

        public const string IMAGE_TOOL = "ImageTool";
    }
}
