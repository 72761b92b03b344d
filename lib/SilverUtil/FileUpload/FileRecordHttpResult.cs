namespace SilverUtil.FileUpload
{
    /// <summary>Outcome of one transport call: the HTTP status and the body or the error text.</summary>
    public sealed class FileRecordHttpResult
    {
        /// <summary>
        /// Private so that results come only from Ok or Fail. Ok always leaves ErrorMessage null,
        /// and Fail always leaves Body null.
        /// </summary>
        private FileRecordHttpResult(bool success, int statusCode, string body, string errorMessage)
        {
            Success = success;
            StatusCode = statusCode;
            Body = body;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public int StatusCode { get; }

        public string Body { get; }

        public string ErrorMessage { get; }

        public static FileRecordHttpResult Ok(int statusCode, string body)
        {
            return new FileRecordHttpResult(true, statusCode, body, null);
        }

        /// <summary>
        /// The error text may itself be a JSON envelope; the pipeline tries to read code and msg
        /// from it.
        /// </summary>
        public static FileRecordHttpResult Fail(int statusCode, string errorMessage)
        {
            return new FileRecordHttpResult(false, statusCode, null, errorMessage);
        }
    }
}
