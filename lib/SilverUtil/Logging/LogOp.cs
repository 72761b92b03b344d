namespace SilverUtil.Logging
{
    /// <summary>Operation tags that start a log message.</summary>
    public static class LogOp
    {
        /// <summary>
        /// Each tag ends with a space so that the message text can be appended directly.
        /// </summary>
        public const string VIEW_CTOR_START = "[view ctor start] ";

        public const string VIEW_CTOR_END = "[view ctor end] ";

        public const string VIEW_CTOR_FAIL = "[view ctor fail] ";

        public const string INPUT_IMAGE_ADD_ERR = "[input image add error] ";
    }
}
