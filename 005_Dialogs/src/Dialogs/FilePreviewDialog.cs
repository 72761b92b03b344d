/*
 * Shows an image preview in a dialog, falling back to a plain panel when no image can be loaded.
 * The constructor stores the paths and title, shows the title as the message text and starts
 * loading at once. Loading tries the source path only when the title has an image extension, then
 * the fallback path if one is given, and shows the fallback panel when neither yields an image.
 * Each attempt reads a local file off the UI thread, decodes it fully and freezes it before
 * display. Download and Close act on the stored source path and title.
 */
using DrareriaShared.UI.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dialogs
{
    /// <summary>
    /// 圖檔預覽視窗（繼承 SelroNexDialogBase）。
    /// 依序嘗試載入來源路徑與備用路徑，皆無法預覽時改顯示替代面板。
    /// </summary>
    internal sealed partial class FilePreviewDialog : SelroNexDialogBase
    {
        private readonly string sourcePath;
        private readonly string title;
        private readonly string fallbackUrl;

        internal FilePreviewDialog(string sourcePath, string title, string fallbackUrl = null)
        {
            InitializeComponent();
            this.sourcePath = sourcePath;
            this.title = title;
            this.fallbackUrl = fallbackUrl;
            messageText.Text = title ?? string.Empty;

            // Not awaited: as async void it lets the constructor return and the dialog show while
            // the file read is still running.
            LoadPreview();
        }

        private async void LoadPreview()
        {
            // 標題為圖檔名稱時才先嘗試來源路徑
            if (IsImageFile(title))
            {
                // Example: a title of "photo.JPG" gives ".jpg" and tries sourcePath; a title of
                // "Report" has no extension, so loading goes straight to the fallback path.
                if (await TryLoadImageAsync(sourcePath))
                    return;
            }
            // The fallback path goes through the same File.Exists check, so it loads only if it
            // names an existing local file.
            if (!string.IsNullOrEmpty(fallbackUrl) && await TryLoadImageAsync(fallbackUrl))
                return;
            ShowFallback();
        }

        private static bool IsImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // GetExtension returns the last dot-prefixed extension, and lower-casing makes the
            // match case-insensitive, e.g. "scan.TIFF" gives ".tiff".
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg"
                || ext == ".bmp" || ext == ".gif" || ext == ".tif"
                || ext == ".tiff" || ext == ".webp";
        }

        /// <summary>
        /// 僅依本機實際存在的檔案來解碼。
        /// </summary>
        private async Task<bool> TryLoadImageAsync(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return false;

                // The whole file is read on the thread pool so the UI stays responsive; the
                // continuation resumes on the UI thread, where previewImage can be set.
                var bytes = await Task.Run(() => File.ReadAllBytes(filePath));
                if (bytes == null || bytes.Length == 0)
                    return false;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image no longer depends
                // on the MemoryStream, and Freeze makes it immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();

                previewImage.Source = image;
                return true;
            }
            catch (Exception)
            {
                // Any failure, including unreadable files or bytes that are not a decodable image,
                // becomes false so the caller moves on to the next source.
                return false;
            }
        }

        private void ShowFallback()
        {
            previewImage.Visibility = Visibility.Collapsed;
            fallbackPanel.Visibility = Visibility.Visible;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Downloads sourcePath even when the preview came from the fallback path.
            FileDownloader.Download(this, sourcePath, title);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
