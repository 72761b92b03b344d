using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Reads the image files dropped or picked for a new order into records (ImageFileParser): a file
/// that is not a supported image is skipped as invalid, a file given twice is reported once as a
/// duplicate, and no more than the free slots are read.
/// </summary>
internal static class ImageAppPackageUtil
{
    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };

    internal sealed class ReadResult
    {
        public List<SearchCriteria> Packages { get; } = new List<SearchCriteria>();

        /// <summary>Set when nothing could be read; the batch is then dropped.</summary>
        public string ErrorMessage { get; set; }
    }

    internal static ReadResult ReadPackages(IEnumerable<string> paths, int availableSlots)
    {
        var result = new ReadResult();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int taken = 0;
        foreach (string path in paths ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(path) || !ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) || !File.Exists(path))
            {
                continue;
            }

            if (!seen.Add(Path.GetFullPath(path)))
            {
                result.Packages.Add(new SearchCriteria { Title = path, Subtitle = Path.GetFileName(path), IsDuplicate = true });
                continue;
            }

            if (taken >= availableSlots)
            {
                continue;
            }

            SearchCriteria record = ImageFileParser.CreateFileRecord(path);
            record.IsValid = record.LowerLimit > 0 && record.UpperLimit > 0;
            taken++;
            result.Packages.Add(record);
        }

        if (seen.Count == 0)
        {
            result.ErrorMessage = "没有可添加的图片文件（支持 jpg、png、bmp、tif、gif）";
        }

        return result;
    }
}
