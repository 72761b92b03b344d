using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Path and JSON helpers that need no instance state.
/// </summary>
public static class TextUtilities
{
    /// <summary>
    /// fullPath must begin with basePath, because the prefix is cut by length without being
    /// compared. For example, "C:\app" and "C:\app\bin\x.dll" give "bin\x.dll". A fullPath shorter
    /// than basePath makes Substring throw.
    /// </summary>
    public static string GetRelativePath(string basePath, string fullPath)
    {
        return fullPath.Substring(basePath.Length).TrimStart('\\', '/');
    }

    /// <summary>
    /// Returns null for blank input, non-object text, a missing or empty section, or any parse
    /// error, and never throws.
    /// </summary>
    public static Dictionary<string, string> ParseJsonMap(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            json = json.Trim();
            // Only an object can deserialize into a dictionary, so arrays and scalars stop here.
            if (json[0] != '{')
            {
                return null;
            }

            Dictionary<string, object> _parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (_parsed == null || !_parsed.ContainsKey(CallerGuard.dw(-778271841)))
            {
                return null;
            }

            Dictionary<string, object> _data = _parsed[CallerGuard.dw(-778271841)] as Dictionary<string, object>;
            if (_data == null || _data.Count == 0)
            {
                return null;
            }

            // Keys are matched ignoring case, so input keys that differ only in case keep the
            // later value.
            Dictionary<string, string> _result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> _item in _data)
            {
                // Numbers, booleans, nested objects and nulls all become empty strings rather than
                // text.
                _result[_item.Key] = _item.Value as string ?? string.Empty;
            }

            return _result;
        }
        catch
        {
            return null;
        }
    }
}
