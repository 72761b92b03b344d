/*
 * Builds a search record for an image file from its size on disk, its image metadata and hints
 * parsed from its file name, and works out a physical size for it. CreateFileRecord reads the
 * metadata, passes the pixel dimensions to ParseFileName, and then takes the physical size from
 * the first available source: two metadata pairs, a size found in the name, the stored resolution,
 * or an assumed 96 dots per inch. ParseFileName uses four regular expressions to pull out a size
 * and a number and to strip noise, which leaves a short key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using DrareriaShared.UI.Models;

internal static class ImageFileParser
{
    /// <summary>
    /// The explicit pattern is tried first; this general one is scanned match by match, and the
    /// first plausible size wins.
    /// </summary>
    private static readonly Regex SizeRegex = new Regex(ResourceStrings.fqv(-1226147326), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ExplicitSizeRegex = new Regex(ResourceStrings.fqv(-1226146871), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NumberRegex = new Regex(ResourceStrings.fqv(-1226146976), RegexOptions.CultureInvariant);
    private static readonly Regex NoiseRegex = new Regex(ResourceStrings.fqv(-1226146615), RegexOptions.CultureInvariant);

    /// <summary>
    /// Title keeps the full path and Subtitle the bare file name, which ParseFileName reads later.
    /// </summary>
    internal static SearchCriteria CreateFileRecord(string path)
    {
        SearchCriteria record = new SearchCriteria { Title = path, Subtitle = Path.GetFileName(path) };
        // If the file length cannot be read, Id stays unset and the record is still built.
        try
        {
            record.Id = new FileInfo(path).Length;
        }
        catch
        {
        }

        ImageInfo info;
        RangeFilter range;
        if (ImageMetadataReader.TryReadImageInfo(path, out info))
        {
            record.LowerLimit = info.PixelWidth;
            record.UpperLimit = info.PixelHeight;
            // Orientation values outside 1 to 8 fall back to 1, the unrotated EXIF orientation.
            record.Level = info.Orientation >= 1 && info.Orientation <= 8 ? info.Orientation : 1;
            record.MinPrice = info.DpiX;
            record.MaxPrice = info.DpiY;
            // IncludeArchived is only set true here, when both pixel dimensions are positive, and
            // it gates the physical-size block below.
            record.IncludeArchived = info.PixelWidth > 0 && info.PixelHeight > 0;
            record.Keyword = info.fto;
            record.Tag = info.ftp;
            record.Category = info.ftq;
            record.Author = info.ftr;
            record.Editor = info.fts;
            record.Region = info.ftt;
            string displayUnit = DrareriaImageMetadata.NormalizeDisplayUnit(info.ftn);
            string fallbackUnit = DrareriaImageMetadata.NormalizeDisplayUnit(info.ftm);
            // The normalized ftn value is used unless ftn is empty or normalizes to the value that
            // GetUnitFactor maps to factor 1; otherwise the normalized ftm value is used.
            record.Locale = !string.IsNullOrEmpty(info.ftn) && displayUnit != ResourceStrings.fqv(-1226151701) ? displayUnit : fallbackUnit;
        }
        else
        {
            // The metadata could not be read, so no pixel dimensions are filled in from it.
            record.SortOrder = ResourceStrings.fqv(-1226146590);
        }

        // The pixel dimensions are passed so that a unitless size in the name that only repeats
        // them is not taken as a physical size.
        range = ParseFileName(record.Subtitle, record.LowerLimit, record.UpperLimit);
        record.Address = range.Key;
        record.Version = range.Scale;

        if (record.IncludeArchived)
        {
            // Sources are tried in order and the first complete one wins; Kind records which one
            // was used, and both metadata pairs share the same Kind.
            if (info.ftk.HasValue && info.ftl.HasValue)
            {
                record.Latitude = info.ftk;
                record.Longitude = info.ftl;
                record.Kind = ResourceStrings.fqv(-1226147298);
            }
            else if (info.fti.HasValue && info.ftj.HasValue)
            {
                record.Latitude = info.fti;
                record.Longitude = info.ftj;
                record.Kind = ResourceStrings.fqv(-1226147298);
            }
            else if (range.HasBounds())
            {
                record.Latitude = range.Minimum;
                record.Longitude = range.Maximum;
                record.Kind = ResourceStrings.fqv(-1226147091);
            }
            else if (record.MinPrice.HasValue && record.MaxPrice.HasValue && record.MinPrice.Value > 0d && record.MaxPrice.Value > 0d)
            {
                // EXIF orientations 5 to 8 turn the image a quarter turn, so the horizontal and
                // vertical resolutions swap.
                bool rotated = record.Level >= 5 && record.Level <= 8;
                double horizontalResolution = rotated ? record.MaxPrice.Value : record.MinPrice.Value;
                double verticalResolution = rotated ? record.MinPrice.Value : record.MaxPrice.Value;
                // Each value is divided by its dots per inch, and the result is multiplied by 25.4
                // to turn inches into millimetres.
                record.Latitude = record.ResolveFirstValue() / horizontalResolution * 25.4;
                record.Longitude = record.ResolveSecondValue() / verticalResolution * 25.4;
                record.Kind = ResourceStrings.fqv(-1226147081);
            }
            else
            {
                // With no resolution known, 96 dots per inch is assumed, e.g. 1920 gives 1920 / 96
                // * 25.4 = 508.
                record.Latitude = record.ResolveFirstValue() / 96d * 25.4;
                record.Longitude = record.ResolveSecondValue() / 96d * 25.4;
                record.Kind = ResourceStrings.fqv(-1226147309);
            }
        }

        return record;
    }

    /// <summary>
    /// Minimum and Maximum receive a size read from the name, Scale receives a number from 1 to
    /// 9999, and Key receives the name with those parts and noise removed; an empty or blank name
    /// gives only an empty Key.
    /// </summary>
    internal static RangeFilter ParseFileName(string fileName, int pixelWidth, int pixelHeight)
    {
        RangeFilter result = new RangeFilter();
        string cleaned;
        string baseName = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            result.Key = string.Empty;
            return result;
        }

        Match sizeMatch = null;
        Match explicitMatch = ExplicitSizeRegex.Match(baseName);
        Match numberMatch;
        int number;
        double width, height;
        // A match from the explicit pattern is preferred but must still pass TryReadSize; if it
        // fails, the general pattern is scanned instead.
        if (explicitMatch.Success && TryReadSize(explicitMatch, true, pixelWidth, pixelHeight, out width, out height))
        {
            result.Minimum = width;
            result.Maximum = height;
            result.Tag = explicitMatch.Value;
            sizeMatch = explicitMatch;
        }
        else
        {
            foreach (Match candidate in SizeRegex.Matches(baseName))
            {
                double candidateWidth, candidateHeight;
                if (TryReadSize(candidate, false, pixelWidth, pixelHeight, out candidateWidth, out candidateHeight))
                {
                    result.Minimum = candidateWidth;
                    result.Maximum = candidateHeight;
                    result.Tag = candidate.Value;
                    sizeMatch = candidate;
                    break;
                }
            }
        }

        numberMatch = NumberRegex.Match(baseName);
        // Only a number from the named group that lies between 1 and 9999 is kept; otherwise Scale
        // and Description stay unset.
        if (numberMatch.Success
            && int.TryParse(numberMatch.Groups[ResourceStrings.fqv(-1226146801)].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            && number >= 1 && number <= 9999)
        {
            result.Scale = number;
            result.Description = numberMatch.Value;
        }

        // string.Replace removes every occurrence of the matched text, not just the matched
        // position.
        cleaned = baseName;
        if (sizeMatch != null)
        {
            cleaned = cleaned.Replace(sizeMatch.Value, ResourceStrings.fqv(-1226146809));
        }
        if (result.Description != null)
        {
            cleaned = cleaned.Replace(result.Description, ResourceStrings.fqv(-1226146809));
        }
        // After noise removal, leading and trailing spaces and the listed separators, including
        // the full-width comma and the ideographic comma, are trimmed.
        cleaned = NoiseRegex.Replace(cleaned, ResourceStrings.fqv(-1226146809)).Trim(new char[] { ' ', '_', '-', '—', '·', '+', '.', ',', '，', '、' });
        // If stripping leaves nothing, the whole base name is used instead.
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = baseName;
        }
        // Keys are cut to 60 characters and trimmed again.
        if (cleaned.Length > 60)
        {
            cleaned = cleaned.Substring(0, 60).Trim();
        }
        result.Key = cleaned;
        return result;
    }

    /// <summary>
    /// Reads two numbers from the match's named groups with invariant culture and scales each one
    /// by its unit factor.
    /// </summary>
    private static bool TryReadSize(Match match, bool isExplicit, int pixelWidth, int pixelHeight, out double width, out double height)
    {
        width = 0d;
        height = 0d;
        double widthFactor, heightFactor;
        string widthUnit, heightUnit;
        bool withoutUnits;
        double widthValue, heightValue;
        if (!double.TryParse(match.Groups[ResourceStrings.fqv(-1226146753)].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthValue)
            || !double.TryParse(match.Groups[ResourceStrings.fqv(-1226146761)].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightValue))
        {
            return false;
        }

        widthUnit = match.Groups[ResourceStrings.fqv(-1226146769)].Value;
        heightUnit = match.Groups[ResourceStrings.fqv(-1226146778)].Value;
        withoutUnits = string.IsNullOrEmpty(widthUnit) && string.IsNullOrEmpty(heightUnit);
        // Without units, both factors are 1; if only one side has a unit, the other side uses its
        // factor too, e.g. a factor-10 unit turns 30 and 20 into 300 and 200.
        if (withoutUnits)
        {
            widthFactor = 1d;
            heightFactor = 1d;
        }
        else if (string.IsNullOrEmpty(widthUnit))
        {
            heightFactor = GetUnitFactor(heightUnit);
            widthFactor = heightFactor;
        }
        else if (string.IsNullOrEmpty(heightUnit))
        {
            widthFactor = GetUnitFactor(widthUnit);
            heightFactor = widthFactor;
        }
        else
        {
            widthFactor = GetUnitFactor(widthUnit);
            heightFactor = GetUnitFactor(heightUnit);
        }

        // An unrecognized unit gives factor 0, which rejects the match.
        if (widthFactor <= 0d || heightFactor <= 0d)
        {
            return false;
        }

        width = widthValue * widthFactor;
        height = heightValue * heightFactor;
        // Both scaled sides must lie between 5 and 100000.
        if (width < 5d || height < 5d || width > 100000d || height > 100000d)
        {
            return false;
        }
        // A general, unitless match within 1 of the pixel dimensions, such as 1920 and 1080 in the
        // name of a 1920 by 1080 image, is taken as the pixel size and rejected.
        if (!isExplicit && withoutUnits && pixelWidth > 0 && pixelHeight > 0
            && Math.Abs(width - pixelWidth) < 1d && Math.Abs(height - pixelHeight) < 1d)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares the trimmed, lower-cased unit against two spellings per factor, giving 1, 10 or
    /// 1000; anything else gives 0.
    /// </summary>
    private static double GetUnitFactor(string unit)
    {
        string normalized = (unit ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized == ResourceStrings.fqv(-1226151701) || normalized == ResourceStrings.fqv(-1226146723))
        {
            return 1d;
        }
        if (normalized == ResourceStrings.fqv(-1226146734) || normalized == ResourceStrings.fqv(-1226146743))
        {
            return 10d;
        }
        if (normalized == ResourceStrings.fqv(-1226153462) || normalized == ResourceStrings.fqv(-1226146690))
        {
            return 1000d;
        }
        return 0d;
    }
}
