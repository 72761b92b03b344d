/*
 * Shared helpers that build watermark job request JSON and read request parameters and image
 * paths. Each helper returns null rather than throwing when an input is absent.
 */
using LordaFen.Services.CanvasBoard;
using Newtonsoft.Json;
using System.Collections.Generic;

internal static class WatermarkRequestHelpers
{
    public static string BuildRequestBody(string operation, IReadOnlyDictionary<ImageRole, string> images, KeyValuePair<string, object>[] extraFields)
    {
        // The base body always carries the operation, the source path (which may be null) and a
        // fixed third field. The mask path is added only when it is non-blank.
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            [StringTable.bgg(-533198416)] = operation,
            [StringTable.bgg(-533179980)] = GetImagePath(images, ImageRole.Source),
            [StringTable.bgg(-533178971)] = StringTable.bgg(-533178984)
        };

        string maskPath = GetImagePath(images, ImageRole.Mask);
        if (!string.IsNullOrWhiteSpace(maskPath))
        {
            body[StringTable.bgg(-533198403)] = maskPath;
        }

        if (extraFields != null)
        {
            for (int i = 0; i < extraFields.Length; i++)
            {
                object value = extraFields[i].Value;
                if (value == null)
                {
                    continue;
                }

                // Null values are skipped, and strings are kept only when non-blank, while other
                // types pass through. Later keys overwrite earlier ones, including the base
                // fields. Example: extras (a, null), (b, " "), (c, 3) add only c.
                string text = value as string;
                if (text == null || !string.IsNullOrWhiteSpace(text))
                {
                    body[extraFields[i].Key] = value;
                }
            }
        }

        return JsonConvert.SerializeObject(body);
    }

    public static string GetRequestParam(EditRequest request, string name)
    {
        string value;
        if (request == null || !ParamAccessor.TryGetString(request, name, out value))
        {
            return null;
        }

        return value;
    }

    public static bool HasTrueFlag(EditRequest request, string name)
    {
        string value = GetRequestParam(request, name);
        bool flag;
        // Only text that bool.TryParse reads as true, such as true or True, counts. Values like
        // yes or 1, or a missing parameter, give false.
        return !string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out flag) && flag;
    }

    public static string GetImagePath(IReadOnlyDictionary<ImageRole, string> images, ImageRole role)
    {
        if (images == null)
        {
            return null;
        }

        string path;
        if (!images.TryGetValue(role, out path))
        {
            return null;
        }

        return path;
    }
}
