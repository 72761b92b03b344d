namespace LordaFen.Utils.Naming
{
    /// <summary>文件名的一段：连接符或某个片段的取值，Label 为片段名。</summary>
    public sealed class FileNamePart
    {
        /// <summary>
        /// Empty for connector parts. For a value part it is the segment's Name or DisplayName.
        /// </summary>
        public string Label { get; set; }
        public string Text { get; set; }
        public bool IsConnector { get; set; }
    }
}
