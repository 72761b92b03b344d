/*
 * Holds one input image's bytes and MIME type together with its role, pixel size and local path.
 * ReplaceBytes swaps the bytes and MIME type in one step and drops LocalPath, since the file on
 * disk no longer matches the new bytes.
 */
using System.IO;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 一张可抠的输入图：角色、字节、格式、像素尺寸与本地路径。
    /// </summary>
    public sealed class ImageInput
    {
        public ImageInput(ImageRole role, byte[] bytes, string mimeType)
        {
            Role = role;
            Bytes = bytes;
            MimeType = mimeType;
        }

        public ImageRole Role { get; }
        public byte[] Bytes { get; private set; }

        /// <summary>与字节相符的 MIME。</summary>
        public string MimeType { get; set; }

        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }

        /// <summary>原图在本地磁盘的路径。</summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// Null bytes report a length of zero instead of throwing.
        /// </summary>
        public long ByteLength { get { return Bytes != null ? Bytes.Length : 0; } }

        public string FileNameForLog
        {
            get { return !string.IsNullOrEmpty(LocalPath) ? Path.GetFileName(LocalPath) : "(内存)"; }
        }

        /// <summary>换格式 / 缩图后替换字节与 MIME，并清除本地路径。</summary>
        public void ReplaceBytes(byte[] bytes, string mimeType)
        {
            // Pixel size is not touched here; after resizing, the caller must set PixelWidth and
            // PixelHeight itself.
            Bytes = bytes;
            MimeType = mimeType;
            LocalPath = null;
        }
    }
}
