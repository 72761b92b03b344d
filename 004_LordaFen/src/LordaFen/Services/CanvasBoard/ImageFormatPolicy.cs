/*
 * Identifies image bytes by their header through DownloadHelper.DetectImageExtension and builds
 * everything else on that one answer. MimeOf maps the extension to a MIME type, and
 * NeedsConversion says whether the bytes must become PNG. WithDetectedExtension renames a path to
 * match its bytes, and ExtensionOfFile reads a file's first 16 bytes with .png as the fallback.
 */
using System;
using System.IO;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 按魔数识别图片格式，判断是否需要归一至目标格式（当前只有 PNG）。
    /// </summary>
    public static class ImageFormatPolicy
    {
        /// <summary>识别魔数得到扩展名（含点），未知返回 null。</summary>
        public static string ExtensionOf(byte[] bytes)
        {
            return DownloadHelper.DetectImageExtension(bytes);
        }

        /// <summary>该扩展名的 MIME，未知返回 application/octet-stream。</summary>
        public static string MimeOf(byte[] bytes)
        {
            var ext = ExtensionOf(bytes);

            // Comparisons ignore case; any extension other than these five, including a null from
            // detection, falls through to application/octet-stream.
            if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
                return "image/png";
            if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase))
                return "image/jpeg";
            if (string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase))
                return "image/webp";
            if (string.Equals(ext, ".bmp", StringComparison.OrdinalIgnoreCase))
                return "image/bmp";
            if (string.Equals(ext, ".gif", StringComparison.OrdinalIgnoreCase))
                return "image/gif";

            return "application/octet-stream";
        }

        /// <summary>需要转 PNG 且当前不是 PNG。</summary>
        public static bool NeedsConversion(SourceImageFormat want, byte[] bytes)
        {
            if (want != SourceImageFormat.Png)
                return false;

            // Unrecognised bytes give a null extension, which is not .png, so they are reported as
            // needing conversion.
            return !string.Equals(ExtensionOf(bytes), ".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>把路径扩展名换成字节真实格式。后端探测不到扩展名时会用 application/octet-stream 上传。</summary>
        public static string WithDetectedExtension(string path, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;

            var ext = ExtensionOf(bytes);
            // Path.ChangeExtension replaces the last extension or appends one if there is none, so
            // "a/b.jpg" holding PNG bytes becomes "a/b.png". Undetectable bytes keep the path as
            // given.
            return ext == null ? path : Path.ChangeExtension(path, ext);
        }

        /// <summary>读文件头识别扩展名（含点）；文件不存在、读不了或格式未知时返回 .png。</summary>
        public static string ExtensionOfFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return ".png";

            try
            {
                // FileShare.ReadWrite lets the header be read while another handle has the file
                // open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var head = new byte[16];
                    var read = stream.Read(head, 0, head.Length);
                    // For a file shorter than 16 bytes, the buffer is trimmed so detection sees
                    // only the bytes actually read, not trailing zeros.
                    if (read < head.Length) Array.Resize(ref head, read);
                    return ExtensionOf(head) ?? ".png";
                }
            }
            catch
            {
                // Any failure to open or read also yields .png, so this method never returns null.
                return ".png";
            }
        }
    }
}
