// Stand-in for the Aliyun OSS SDK's OssException: the service refused a request.
using System;

namespace Aliyun.OSS
{
    public class OssException : Exception
    {
        public OssException(string errorCode, string message, int statusCode, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            this.StatusCode = statusCode;
        }

        public string ErrorCode { get; }

        public int StatusCode { get; }
    }
}
