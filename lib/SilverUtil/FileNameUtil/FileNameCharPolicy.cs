namespace SilverUtil.FileNameUtil
{
    /// <summary>Which characters a sanitized file name may keep besides the safe ASCII ones.</summary>
    public enum FileNameCharPolicy
    {
        /// <summary>Letters of any script stay (Chinese names keep their characters).</summary>
        KeepUnicode,

        /// <summary>Only printable ASCII stays.</summary>
        AsciiOnly
    }
}
