using System.Threading.Tasks;

namespace SilverUtil.FileUpload
{
    /// <summary>How FileUploadPipeline reaches the file-record API: one JSON POST.</summary>
    public interface IFileRecordTransport
    {
        Task<FileRecordHttpResult> PostJsonAsync(string url, string jsonBody, int timeoutMs);
    }
}
