namespace SilverUtil.FileNameUtil
{
    /// <summary>How a naming template stores its connector between parts.</summary>
    public static class FileNameNamingRules
    {
        /// <summary>No connector: the parts are joined directly.</summary>
        public const string ConnectorNone = "";

        /// <summary>Every part after the first is wrapped in brackets instead of being joined by a text.</summary>
        public const string ConnectorBracket = "()";
    }
}
