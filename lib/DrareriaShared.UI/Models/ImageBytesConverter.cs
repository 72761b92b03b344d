using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace DrareriaShared.UI.Models
{
    /// <summary>Turns encoded image bytes (PNG, JPEG, ...) into a frozen bitmap for binding.</summary>
    public static class ImageBytesConverter
    {
        /// <summary>Null or empty bytes, or bytes that do not decode, give null.</summary>
        public static BitmapImage ToBitmapImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                var image = new BitmapImage();
                using (var stream = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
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
