/*
 * Shrinks an image whose longest side exceeds a limit, turns it upright from its EXIF orientation,
 * and writes the result to a new temporary file. A first open reads only the size and orientation,
 * and a second open decodes the image at the reduced size. Any failure is logged and returns null,
 * which is the same value returned when no shrinking is needed, so the caller falls back to the
 * original image.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrareRia.Common;
using SilverUtil.Logging;

/// <summary>
/// 位图最长边预处理：把超过阈值的图片按 EXIF 方向旋正并缩小到阈值，输出到 Silver 临时目录。
/// 失败返回 null => 调用方原样使用原图。
/// </summary>
internal static class ImageResizer
{
    /// <summary>
    /// 把 sourcePath 缩放到最长边 &lt;= maxLongSide，写到临时文件。
    /// 返回输出路径；未超阈值/失败返回 null（让原图兜底）。
    /// </summary>
    internal static string ResizeImage(string sourcePath, int maxLongSide)
    {
        try
        {
            int width, height, exifOrientation;
            // DelayCreation with no caching reads only what the size and orientation need here;
            // the full decode happens in the second open below.
            using (FileStream fs = File.OpenRead(sourcePath))
            {
                BitmapFrame probe = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                width = probe.PixelWidth;
                height = probe.PixelHeight;
                exifOrientation = ReadExifOrientation(probe);
            }
            int longSide = Math.Max(width, height);
            if (longSide <= maxLongSide)
            {
                return null;
            }
            // Example: a 4000×3000 photo with a limit of 2000 gives a longSide of 4000 and a scale
            // of 0.5.
            double scale = (double)maxLongSide / longSide;

            BitmapImage bitmap = new BitmapImage();
            using (FileStream sourceStream = File.OpenRead(sourcePath))
            {
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the bitmap stays usable after the
                // source stream is closed at the end of this using block.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = sourceStream;
                // Only the longer side's decode size is set, so the decoder keeps the aspect
                // ratio. For 4000×3000 at scale 0.5, DecodePixelWidth is 2000 and the height
                // follows as 1500. Math.Max keeps the result at least one pixel.
                if (width >= height)
                {
                    bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Round(width * scale));
                }
                else
                {
                    bitmap.DecodePixelHeight = Math.Max(1, (int)Math.Round(height * scale));
                }
                bitmap.EndInit();
            }
            bitmap.Freeze();

            BitmapSource source = bitmap;
            int rotateDegrees;
            // Orientation values 3, 6 and 8 map to 180, 90 and 270 degrees; any other value,
            // including the fallback 1, leaves the image unrotated.
            switch (exifOrientation)
            {
                case 3:
                    rotateDegrees = 180;
                    break;
                case 6:
                    rotateDegrees = 90;
                    break;
                case 8:
                    rotateDegrees = 270;
                    break;
                default:
                    rotateDegrees = 0;
                    break;
            }
            if (rotateDegrees != 0)
            {
                source = new TransformedBitmap(bitmap, new RotateTransform(rotateDegrees));
                source.Freeze();
            }

            bool isJpeg = IsJpegPath(sourcePath);   /* 保持原格式：JPG 走 JpegBitmapEncoder，其余走 PNG */
            BitmapEncoder encoder;
            if (!isJpeg)
            {
                encoder = new PngBitmapEncoder();
            }
            else
            {
                encoder = new JpegBitmapEncoder();
                ((JpegBitmapEncoder)encoder).QualityLevel = 85;
            }
            encoder.Frames.Add(BitmapFrame.Create(source));

            // A new GUID keeps each output name unique inside the Silver temp folder, and the
            // extension matches the chosen encoder.
            string outputFile = Path.Combine(
                SilverUtil.SilverPathUtil.SilverRootPath.GetSilverTempFolderPathIfNotExsistsCreate(),
                "ImagePreproc_" + Guid.NewGuid().ToString("N") + (isJpeg ? ".jpg" : ".png"));
            using (FileStream output = File.Create(outputFile))
            {
                encoder.Save(output);
            }
            return outputFile;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(ImageResizer), "预处理失败，回退原图：" + ex.Message, string.Empty, 0);
            return null;
        }
    }

    private static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            // Returns 1 when there is no metadata, when there is no orientation entry, or when the
            // query or the conversion throws.
            return frame.Metadata is BitmapMetadata meta && meta.GetQuery("System.Photo.Orientation") is object value
                ? Convert.ToInt32(value)
                : 1;
        }
        catch
        {
            return 1;
        }
    }

    private static bool IsJpegPath(string path)
    {
        string ext = Path.GetExtension(path);
        return string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase);
    }
}
