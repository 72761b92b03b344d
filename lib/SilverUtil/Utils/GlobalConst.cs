namespace SilverUtil.Utils
{
    /// <summary>Names shared across the suite.</summary>
    public static class GlobalConst
    {
        /// <summary>The conversion service's name, used as its log source.</summary>
        public const string JSERVICENAME = "CdrConvertService";
    }
}
