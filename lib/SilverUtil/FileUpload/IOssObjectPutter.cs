using System;
using System.Threading.Tasks;

namespace SilverUtil.FileUpload
{
    /// <summary>Puts one local file into object storage with a temporary credential.</summary>
    public interface IOssObjectPutter
    {
        Task PutAsync(OssCredential credential, string localFilePath, string mimeType, IProgress<long> bytesProgress);
    }
}
