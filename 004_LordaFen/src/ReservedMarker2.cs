using System;
using System.IO;
using Corel.Interop.VGCore;
using SilverUtil.Configuration;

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
        return File.Exists(path) ? path : null;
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
