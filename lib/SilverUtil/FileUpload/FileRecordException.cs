using System;

namespace SilverUtil.FileUpload
{
    /// <summary>
    /// The file-record API refused: StatusCode is the HTTP status (0 without a response), Code the
    /// API's own code (0 when the body had none), Message its text (may be null).
    /// </summary>
    public sealed class FileRecordException : Exception
    {
        private readonly string message;

        public FileRecordException(int statusCode, int code, string message)
            : base(message)
        {
            StatusCode = statusCode;
            Code = code;
            this.message = message;
        }

        public int StatusCode { get; }

        public int Code { get; }

        public override string Message
        {
            get { return message; }
        }
    }
}
