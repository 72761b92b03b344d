namespace LordaFen.Common
{
    /// <summary>即梦 4.5 参考图生图时记录的默认模型。</summary>
    public static class AiImageDefaults
    {
        /// <summary>
        /// Key stored with the record; the label below is only its display text.
        /// </summary>
        public const string JimengModelKey = "jimeng_4.5";
        public const string JimengModelLabel = "即梦 4.5";
    }
}
