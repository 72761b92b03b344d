/*
 * Moves images between the WPF clipboard and byte arrays or bitmaps. TryExtract reads a file-drop
 * list in preference to PNG bytes, TryGetMarker reads a custom string format, and TryReadDib
 * decodes an uncompressed 24- or 32-bit device-independent bitmap. For writing, WriteDropFile and
 * EncodePng prepare the pieces and BuildPayload combines them. A payload holds a PNG stream, a
 * plain bitmap, an optional file path and an optional marker string, and TrySetImage places it
 * with retries. A marker written this way can later be read back with TryGetMarker to recognise
 * the payload.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Utils
{
    public static class ClipboardImage
    {
        /// <summary>
        /// The same format name is used for reading and writing PNG bytes, so TryExtract finds the
        /// PNG data that BuildPayload stores.
        /// </summary>
        public const string PngFormat = "PNG";

        /// <summary>
        /// On true, exactly one output is set: files when a non-empty file-drop list is present,
        /// which wins even if PNG data is also there, otherwise png. On false both stay null.
        /// </summary>
        public static bool TryExtract(IDataObject data, out string[] files, out byte[] png)
        {
            files = null;
            png = null;
            if (data == null)
                return false;

            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                var list = data.GetData(DataFormats.FileDrop) as string[];
                if (list != null && list.Length > 0)
                {
                    files = list;
                    return true;
                }
            }

            if (data.GetDataPresent(PngFormat))
            {
                try
                {
                    var value = data.GetData(PngFormat);
                    // PNG data may arrive as a MemoryStream or as a byte array, and empty data of
                    // either kind counts as absent. Read errors in this branch are logged and give
                    // false instead of throwing.
                    var stream = value as MemoryStream;
                    if (stream != null && stream.Length > 0)
                    {
                        png = stream.ToArray();
                        return true;
                    }

                    var bytes = value as byte[];
                    if (bytes != null && bytes.Length > 0)
                    {
                        png = bytes;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn("ClipboardImage.TryExtract", "PNG clipboard read failed: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the format holds a non-empty string. Data of another type leaves value
        /// null and returns false, and clipboard errors are logged instead of thrown.
        /// </summary>
        public static bool TryGetMarker(IDataObject data, string format, out string value)
        {
            value = null;
            if (data == null || string.IsNullOrEmpty(format))
                return false;

            try
            {
                if (!data.GetDataPresent(format))
                    return false;

                value = data.GetData(format) as string;
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ClipboardImage.TryGetMarker", "Clipboard marker read failed: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Each call builds a fresh object with its own PNG stream. The file-drop entry is added
        /// only if the file exists at this moment, and the marker only when both its format and
        /// value are non-empty. SetImage is always called, so a bitmap is required; TrySetImage
        /// checks for null before building.
        /// </summary>
        public static DataObject BuildPayload(BitmapSource opaqueBitmap, byte[] png, string dropPath, string markerFormat, string markerValue)
        {
            var payload = new DataObject();
            if (png != null && png.Length > 0)
            {
                var pngStream = new MemoryStream(png);
                pngStream.Position = 0;
                payload.SetData(PngFormat, pngStream);
            }

            payload.SetImage(opaqueBitmap);
            if (!string.IsNullOrEmpty(dropPath) && File.Exists(dropPath))
                payload.SetData(DataFormats.FileDrop, new[] { dropPath });

            if (!string.IsNullOrEmpty(markerFormat) && !string.IsNullOrEmpty(markerValue))
                payload.SetData(markerFormat, markerValue);

            return payload;
        }

        /// <summary>
        /// Makes up to three attempts and rebuilds the payload each time. It sleeps 50 ms after the
        /// first and second failures, so a failing clipboard costs about 100 ms before false is
        /// returned.
        /// </summary>
        public static bool TrySetImage(BitmapSource opaqueBitmap, byte[] png, string dropPath, string markerFormat, string markerValue)
        {
            if (opaqueBitmap == null)
                return false;

            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // The second argument asks the clipboard to keep the data after this process
                    // exits.
                    Clipboard.SetDataObject(BuildPayload(opaqueBitmap, png, dropPath, markerFormat, markerValue), true);
                    return true;
                }
                catch (Exception ex)
                {
                    if (attempt == 2)
                    {
                        LocalLogger.Warn("ClipboardImage.TrySetImage", "Clipboard write gave up after 3 attempts: " + ex.Message);
                        return false;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }

            return false;
        }

        /// <summary>
        /// Writes to one fixed file under the temp folder, so each call overwrites the previous
        /// output. Returns that path, or null for empty input or a failed write.
        /// </summary>
        public static string WriteDropFile(byte[] png)
        {
            if (png == null || png.Length == 0)
                return null;

            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "LordaFen", "RemoveBg");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "output.png");
                File.WriteAllBytes(file, png);
                return file;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ClipboardImage.WriteDropFile", "PNG drop-file write failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a frozen Bgra32 bitmap or null. Anything shorter than 40 bytes, the size of the
        /// basic BITMAPINFOHEADER, is rejected before any field is read.
        /// </summary>
        public static BitmapSource TryReadDib(IDataObject data)
        {
            if (data == null)
                return null;

            var value = data.GetData(DataFormats.Dib);
            var stream = value as MemoryStream;
            var bytes = stream != null ? stream.ToArray() : value as byte[];
            if (bytes == null || bytes.Length < 40)
                return null;

            try
            {
                // Fields are read at their BITMAPINFOHEADER offsets: size, width, height, bit
                // count and compression. Pixel data is taken to start right after the header.
                var headerSize = BitConverter.ToInt32(bytes, 0);
                var width = BitConverter.ToInt32(bytes, 4);
                var bitsPerPixel = BitConverter.ToInt16(bytes, 14);
                var compression = BitConverter.ToInt32(bytes, 16);
                var heightRaw = BitConverter.ToInt32(bytes, 8);
                // A negative height marks top-down rows. Zero height, a non-positive width, a
                // header size outside the buffer, or any compression other than none (0) ends with
                // null.
                if (width <= 0 || heightRaw == 0)
                    return null;
                if (headerSize < 40 || headerSize > bytes.Length)
                    return null;
                if (compression != 0)
                    return null;

                int i;
                int j;
                switch (bitsPerPixel)
                {
                    // Other bit depths fall through the switch to the final null. For 32-bit data,
                    // alpha is copied only when the header is at least 56 bytes and its alpha mask
                    // at offset 52 is non-zero. Otherwise every pixel is made opaque (255).
                    case 24:
                    case 32:
                        // The DIB picture data is padded to a DWORD boundary.
                        var hasAlpha = bitsPerPixel == 32 && headerSize >= 56 && BitConverter.ToInt32(bytes, 52) != 0;
                        var bytesPerPixel = bitsPerPixel / 8;
                        // Width 3 at 24 bits is 9 bytes per row, which (9 + 3) / 4 * 4 rounds up
                        // to a 12-byte stride.
                        var strideBytes = ((width * bytesPerPixel) + 3) / 4 * 4;
                        var topDown = heightRaw < 0;
                        var height = Math.Abs(heightRaw);
                        var pixelStart = headerSize;
                        // The size check uses long so that stride times height cannot wrap before
                        // it is compared with the buffer length.
                        if (pixelStart + ((long)strideBytes * height) > bytes.Length)
                            return null;

                        var pixels = new byte[(width * 4) * height];
                        for (i = 0; i < height; i++)
                        {
                            // Bottom-up data is read from the last source row first: with height
                            // 2, output row 0 comes from source row 1.
                            var sourceRow = pixelStart + ((topDown ? i : height - 1 - i) * strideBytes);
                            var targetRow = i * (width * 4);
                            for (j = 0; j < width; j++)
                            {
                                var source = sourceRow + (j * bytesPerPixel);
                                var target = targetRow + (j * 4);
                                // Blue, green and red keep their stored order, which already
                                // matches Bgra32.
                                pixels[target] = bytes[source];
                                pixels[target + 1] = bytes[source + 1];
                                pixels[target + 2] = bytes[source + 2];
                                pixels[target + 3] = hasAlpha ? bytes[source + 3] : (byte)255;
                            }
                        }

                        // Uses 96 DPI and a tightly packed stride of width * 4. Freezing lets the
                        // bitmap be used from other threads.
                        var image = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
                        image.Freeze();
                        return image;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ClipboardImage.TryReadDib", "DIB clipboard decode failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Encodes a single frame to PNG bytes. A null source or a failed encode returns null, and
        /// the failure is logged.
        /// </summary>
        public static byte[] EncodePng(BitmapSource source)
        {
            if (source == null)
                return null;

            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ClipboardImage.EncodePng", "PNG encode failed: " + ex.Message);
                return null;
            }
        }
    }
}
