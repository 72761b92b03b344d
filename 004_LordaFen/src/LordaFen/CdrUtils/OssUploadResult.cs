namespace LordaFen.CdrUtils
{
    /// <summary>Error codes the CorelDRAW side reports for an upload or scan it did not finish.</summary>
    public static class OssUploadResult
    {
        /// <summary>The user cancelled the operation in CorelDRAW.</summary>
        public const string ErrorCdrCancelled = "E_CDR_CANCELLED";
    }
}
