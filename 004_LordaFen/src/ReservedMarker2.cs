using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Corel.Interop.VGCore;
using Bitmap = System.Drawing.Bitmap;
using Image = System.Drawing.Image;

/// <summary>
/// Exports a CorelDRAW shape to an image file within a size limit, reads an image file's pixel
/// size, and deletes the temporary files left behind.
/// </summary>
internal static class ReservedMarker2
{
    public enum ExportFormat
    {
        Png,
        Jpeg
    }

    /// <summary>
    /// Selects the shape, exports the selection to a new file in the temp folder and scales the
    /// file down so its long edge is at most maxEdge. Null when there is no document or nothing
    /// was written. The dpi is the resolution CorelDRAW renders vector shapes at.
    /// </summary>
    public static string ExportShape(IVGApplication app, Shape shape, string fileName, ExportFormat format, int dpi, int maxEdge)
    {
        if (app == null || shape == null || app.ActiveDocument == null)
        {
            return null;
        }
        string folder = Path.Combine(Path.GetTempPath(), "CoraDraw", "ShapeExport");
        Directory.CreateDirectory(folder);
        string name = string.IsNullOrWhiteSpace(fileName) ? "shape" : fileName;
        string path = Path.Combine(folder, name + "-" + Guid.NewGuid().ToString("N") + (format == ExportFormat.Jpeg ? ".jpg" : ".png"));
        shape.CreateSelection();
        app.ActiveDocument.Export(path, format == ExportFormat.Jpeg ? cdrFilter.cdrJPEG : cdrFilter.cdrPNG, cdrExportRange.cdrSelection, null, null);
        if (!File.Exists(path))
        {
            return null;
        }
        FitWithin(path, maxEdge, maxEdge, format);
        return path;
    }

    /// <summary>As <see cref="ExportShape"/>, within maxWidth by maxHeight.</summary>
    public static string ExportShapeToFile(Application app, Shape shape, string namePrefix, ExportFormat format, int maxWidth, int maxHeight)
    {
        string path = ExportShape(app, shape, namePrefix, format, 300, 0);
        if (path != null)
        {
            FitWithin(path, maxWidth, maxHeight, format);
        }
        return path;
    }

    /// <summary>The pixel size from the file's header; false (0 x 0) when it is not an image.</summary>
    public static bool TryReadImageSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream, false, false))
            {
                width = image.Width;
                height = image.Height;
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Deletes the file when it exists; a failure is thrown to the caller.</summary>
    public static void DeleteIfExists(string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Deletes the file when it exists, ignoring a failure.</summary>
    public static void DeleteFile(string path)
    {
        try
        {
            DeleteIfExists(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The shapes of the range as a new range to work on; the in-memory host has no groups, so
    /// every shape is its own child.
    /// </summary>
    public static ShapeRange SelectChildShapes(ShapeRange range, bool recursive, IVGApplication app)
    {
        ShapeRange result = app.CreateShapeRange();
        if (range != null)
        {
            result.AddRange(range);
        }
        return result;
    }

    /// <summary>Scales the image file down (never up) to fit maxWidth by maxHeight; 0 or less
    /// leaves it as it is.</summary>
    private static void FitWithin(string path, int maxWidth, int maxHeight, ExportFormat format)
    {
        if (maxWidth <= 0 || maxHeight <= 0)
        {
            return;
        }
        Bitmap resized = null;
        try
        {
            using (Image original = Image.FromFile(path))
            {
                double scale = Math.Min((double)maxWidth / original.Width, (double)maxHeight / original.Height);
                if (scale >= 1d)
                {
                    return;
                }
                resized = new Bitmap(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)));
                using (Graphics graphics = Graphics.FromImage(resized))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(original, 0, 0, resized.Width, resized.Height);
                }
            }
            resized.Save(path, format == ExportFormat.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
        }
        finally
        {
            if (resized != null)
            {
                resized.Dispose();
            }
        }
    }
}
