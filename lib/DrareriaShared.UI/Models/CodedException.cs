using System;

namespace DrareriaShared.UI.Models
{
    /// <summary>A failure the store back end reported with its own error code.</summary>
    public class CodedException : Exception
    {
        private readonly int _code;

        public CodedException(int code, string message) : base(message)
        {
            _code = code;
        }

        public CodedException(int code, string message, Exception innerException) : base(message, innerException)
        {
            _code = code;
        }

        public int GetCode() => _code;
    }
}
