/*
 * Holds the outcome of one image edit in one of three shapes: inline bytes, a URL or a remote task
 * id. The static factories set Kind together with only the field that shape uses, leaving the rest
 * null.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 编辑结果（一段 PNG 字节对应一次编辑回流）。
    /// 三种返回源对应不同的字段填充方式。
    /// </summary>
    public sealed class EditResult
    {
        /// <summary>
        /// Tells the caller which of the other properties to read. The factories never set
        /// RawBodyForLog, so it has to be filled in separately.
        /// </summary>
        public EditResultKind Kind { get; set; }

        /// <summary>InlineBytes 时有值，PNG/JPEG 等原始字节。</summary>
        public byte[] Bytes { get; set; }

        /// <summary>InlineBytes 时有值，MIME 类型（如 image/png）。</summary>
        public string MimeType { get; set; }

        /// <summary>Url 时有值，图片 HTTP URL；调用方负责下载。</summary>
        public string Url { get; set; }

        /// <summary>RemoteTask 时有值，后续用 CheckImageTask 轮询。</summary>
        public string TaskId { get; set; }

        /// <summary>解析时保留原始响应体（用于日志调试）。</summary>
        public string RawBodyForLog { get; set; }

        public static EditResult FromBytes(byte[] bytes, string mime)
        {
            // Nothing is checked here, so null bytes or a null mime type are stored as given.
            return new EditResult { Kind = EditResultKind.InlineBytes, Bytes = bytes, MimeType = mime };
        }

        public static EditResult FromUrl(string url)
        {
            return new EditResult { Kind = EditResultKind.Url, Url = url };
        }

        /// <summary>
        /// Only TaskId is set here; Bytes, MimeType and Url all stay null.
        /// </summary>
        public static EditResult FromTask(string taskId)
        {
            return new EditResult { Kind = EditResultKind.RemoteTask, TaskId = taskId };
        }
    }
}
