using System;
using System.IO;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>Uploads a local file to the store's storage and attaches it to an order.</summary>
    public static class AttachmentUploader
    {
        public static bool IsExistingFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try { return Path.IsPathRooted(path) && File.Exists(path); }
            catch (ArgumentException) { return false; }
        }

        public static long GetFileSize(string path) => IsExistingFilePath(path) ? new FileInfo(path).Length : 0L;

        /// <summary>
        /// Uploads the file under the store's folder for the order, then records it on the order as
        /// an attachment of the given kind. Gives null when the file does not exist.
        /// </summary>
        public static async Task<OrderAttachment> UploadAttachmentAsync(ISelroNexService service, ISelroNexFileUploadService uploadService,
            string orderNo, string filePath, string storeName, string kind, string mimeType, IProgress<int> progress)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            if (uploadService == null) throw new ArgumentNullException(nameof(uploadService));
            if (!IsExistingFilePath(filePath)) return null;
            string prefix = "selronex/" + (storeName ?? string.Empty).Trim('/') + "/" + (orderNo ?? string.Empty).Trim('/') + "/";
            SelroNexFileUploadResult uploaded = await uploadService.UploadFileAsync(filePath, prefix, progress).ConfigureAwait(false);
            if (uploaded == null) return null;
            return await service.AttachOrderFileAsync(orderNo, uploaded.StoragePath ?? uploaded.FileKey, kind,
                uploaded.OriginalName ?? Path.GetFileName(filePath), mimeType).ConfigureAwait(false);
        }

        /// <summary>Links an order line to one of the order's attachments.</summary>
        public static Task<OrderModel> UpdateOrderLineAsync(ISelroNexService service, string orderNo, string lineId, string attachmentId)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            return service.UpdateOrderLineAsync(orderNo, lineId, new { linkedAttachmentId = attachmentId });
        }
    }
}
