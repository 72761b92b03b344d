/*
 * Re-encodes image bytes in any format WPF can decode as a single-frame PNG.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace LordaFen.Utils
{
    /// <summary>图片统一转 PNG 字节。</summary>
    public static class PngConverter
    {
        /// <summary>任意支持格式字节 → PNG 字节。数据为空时抛 <see cref="ArgumentException"/>。</summary>
        public static byte[] ToPng(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) throw new ArgumentException("图片数据为空", "bytes");

            var encoder = new PngBitmapEncoder();
            using (var ms = new MemoryStream(bytes))
            {
                // OnLoad decodes the whole image at once, so the input stream can be disposed
                // before the encoder saves. Only the first frame is taken.
                encoder.Frames.Add(BitmapFrame.Create(ms,
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
            using (var outMs = new MemoryStream())
            {
                encoder.Save(outMs);
                return outMs.ToArray();
            }
        }
    }
}
