// Stand-in for the Aliyun OSS SDK's PutObjectResult: the reply to an upload.
namespace Aliyun.OSS
{
    public class PutObjectResult
    {
        internal PutObjectResult(string eTag)
        {
            this.ETag = eTag;
        }

        public string ETag { get; }
    }
}
