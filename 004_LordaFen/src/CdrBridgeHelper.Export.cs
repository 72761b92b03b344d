using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

internal static partial class CdrBridgeHelper
{
    /// <summary>
    /// Re-encodes an exported image into the target file as PNG, or JPEG ("jpg"/"jpeg") with the
    /// given quality (1 to 100). Gives the target path, or null after a failure toast.
    /// </summary>
    private static async Task<string> ExportAsync(string sourcePath, string targetPath, string format, IntPtr windowHandle, int quality)
    {
        try
        {
            await Task.Run(() =>
            {
                BitmapFrame frame = BitmapDecoder.Create(new Uri(sourcePath, UriKind.Absolute),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                bool jpeg = string.Equals(format, "jpg", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(format, "jpeg", StringComparison.OrdinalIgnoreCase);
                BitmapEncoder encoder = jpeg
                    ? new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, quality)) }
                    : (BitmapEncoder)new PngBitmapEncoder();
                encoder.Frames.Add(frame);
                using (FileStream file = File.Create(targetPath))
                {
                    encoder.Save(file);
                }
            });
            return targetPath;
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(windowHandle, "导出图片失败：" + ex.Message, true, 3000);
            return null;
        }
    }
}
