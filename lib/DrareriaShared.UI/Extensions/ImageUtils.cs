using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DrareriaShared.UI.Extensions
{
    /// <summary>
    /// Local copies of the store's images. A reference is a local path or a web address; a web
    /// image is kept in the temp folder under a name taken from its address.
    /// </summary>
    public static class ImageUtils
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The local file of a reference: the path itself, or the cache file of a web address; null for none.</summary>
        public static string ResolvePath(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            if (!Uri.TryCreate(reference, UriKind.Absolute, out var uri) || uri.IsFile) return reference;
            string folder = Path.Combine(Path.GetTempPath(), "SelroNex", "images");
            string ext = Path.GetExtension(uri.AbsolutePath);
            using (var sha = SHA1.Create())
            {
                string name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(reference))).Replace("-", string.Empty);
                return Path.Combine(folder, name + (string.IsNullOrEmpty(ext) ? ".img" : ext));
            }
        }

        /// <summary>A file name made of the code and the reference's extension, e.g. "R1024.jpg".</summary>
        public static string BuildFileName(string reference, string code)
        {
            string ext = string.IsNullOrEmpty(reference) ? string.Empty : Path.GetExtension(reference.Split('?')[0]);
            string name = string.IsNullOrEmpty(code) ? Path.GetFileNameWithoutExtension(reference ?? string.Empty) : code;
            return name + ext;
        }

        /// <summary>The image decoded to the given width, fetched into the cache first when it is on the web; null on failure.</summary>
        public static async Task<BitmapImage> LoadBitmapAsync(string reference, int decodePixelWidth)
        {
            string path = ResolvePath(reference);
            if (path == null) return null;
            try
            {
                if (!File.Exists(path) && Uri.TryCreate(reference, UriKind.Absolute, out var uri) && !uri.IsFile)
                {
                    byte[] bytes = await Client.GetByteArrayAsync(uri).ConfigureAwait(false);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, bytes);
                }
                if (!File.Exists(path)) return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                if (decodePixelWidth > 0) image.DecodePixelWidth = decodePixelWidth;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
