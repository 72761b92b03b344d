using System.IO;
using System.Windows.Media.Imaging;

namespace DrareriaShared.UI.Models
{
    public static class ImageBytesConverter
    {
        /// <summary>A frozen image decoded from encoded bytes; null for no bytes or bytes that are no image.</summary>
        public static BitmapImage ToBitmapImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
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
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
