namespace SilverUtil.FileUpload
{
    /// <summary>
    /// The temporary storage credential the file-record API hands out for one object (names as in
    /// its JSON).
    /// </summary>
    public sealed class OssCredential
    {
        public string accessKeyId { get; set; }

        public string accessKeySecret { get; set; }

        public string securityToken { get; set; }

        public string bucket { get; set; }

        /// <summary>Host of the storage region, or a full http(s) base URL.</summary>
        public string endpoint { get; set; }

        public string objectKey { get; set; }
    }
}
