using System;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>Uploads a local file to the store's file storage under a key prefix.</summary>
    public interface ISelroNexFileUploadService
    {
        Task<SelroNexFileUploadResult> UploadFileAsync(string localFilePath, string objectKeyPrefix, IProgress<int> progress = null);
    }
}
