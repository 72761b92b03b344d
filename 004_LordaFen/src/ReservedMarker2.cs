using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using Corel.Interop.VGCore;
using SilverUtil.Configuration;
using Bitmap = System.Drawing.Bitmap;
using Image = System.Drawing.Image;

/// <summary>
/// Exports CorelDRAW shapes to picture files in the client's temp folder, and removes such files.
/// </summary>
internal static partial class ReservedMarker2
{
    internal enum ExportFormat
    {
        Png,
        Jpeg
    }

    /// <summary>
    /// Selects the shape and exports it as a new file named after fileName; returns the file's
    /// path, or null when there is no document or nothing was written. The resolution and the
    /// longest edge are what the host renders the export at.
    /// </summary>
    public static string ExportShape(IVGApplication application, Shape shape, string fileName, ExportFormat format, int resolution, int maxEdge)
    {
        if (application?.ActiveDocument == null || shape == null)
        {
            return null;
        }

        string folder = Path.Combine(Path.GetTempPath(), DrareriaEnvironment.CLIENT_TEMP_DIR);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, (string.IsNullOrWhiteSpace(fileName) ? "shape" : fileName) + "_" + Guid.NewGuid().ToString("N")
            + (format == ExportFormat.Png ? ".png" : ".jpg"));
        shape.CreateSelection();
        application.ActiveDocument.Export(path, format == ExportFormat.Png ? cdrFilter.cdrPNG : cdrFilter.cdrJPEG, cdrExportRange.cdrSelection, null, null);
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

    public static string dzc(Application app, Shape shape, string namePrefix, ExportFormat format, int maxWidth, int maxHeight)
    {
        return ExportShapeToFile(app, shape, namePrefix, format, maxWidth, maxHeight);
    }

    /// <summary>The pixel size from the file's header; false (0 x 0) when it is not an image.</summary>
    public static bool dzc(string path, out int width, out int height)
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

    /// <summary>Deletes the file when it exists; unlike <see cref="DeleteFile"/> a failure is
    /// thrown to the caller.</summary>
    public static void kyg(string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            File.Delete(path);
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

    /// <summary>
    /// Deletes the file when it exists; a blank path or a failed delete is ignored.
    /// </summary>
    public static void DeleteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
