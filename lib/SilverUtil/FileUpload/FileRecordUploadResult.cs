namespace SilverUtil.FileUpload
{
    /// <summary>A finished upload: the record's key and the URL the file can be fetched from.</summary>
    public sealed class FileRecordUploadResult
    {
        public string FileKey { get; set; }

        public string Url { get; set; }
    }
}
