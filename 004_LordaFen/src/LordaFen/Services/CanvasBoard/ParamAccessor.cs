/*
 * Reading and writing share the same key dispatch, compared ignoring case, so a key reads back
 * from the place it was written. OperationDraft writes defaults and OperationGate reads values
 * through these methods.
 */
namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 读写操作参数草稿的键值。
/// Prompt / Model / Strength 映射到强类型字段；
/// 其余一律进入 Extra，名字完全由操作定义决定。
/// </summary>
public static class ParamAccessor
{
    public const string KeyPrompt = "prompt";
    public const string KeyModel = "model";
    public const string KeyStrength = "strength";

    public static bool TryGetString(EditRequest? request, string? key, out string? value)
    {
        value = null;
        // A null request or blank key fails with value null. The three typed keys then report true
        // even when their field is empty, so callers must test the value itself, as HasParamValue
        // does.
        if (request == null || string.IsNullOrWhiteSpace(key)) return false;
        if (string.Equals(key, KeyPrompt, System.StringComparison.OrdinalIgnoreCase))
        {
            value = request.Prompt;
            return true;
        }
        if (string.Equals(key, KeyModel, System.StringComparison.OrdinalIgnoreCase))
        {
            value = request.Model;
            return true;
        }
        if (string.Equals(key, KeyStrength, System.StringComparison.OrdinalIgnoreCase))
        {
            // Strength is rendered in the invariant culture, so 0.75 reads back as "0.75".
            value = request.Strength?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        // For any other key the result is whether Extra holds that key.
        return request.Extra.TryGetValue(key!, out value);
    }

    public static bool SetString(EditRequest? request, string? key, string? value)
    {
        if (request == null || string.IsNullOrWhiteSpace(key)) return false;
        if (string.Equals(key, KeyPrompt, System.StringComparison.OrdinalIgnoreCase))
        {
            request.Prompt = value;
            return true;
        }
        if (string.Equals(key, KeyModel, System.StringComparison.OrdinalIgnoreCase))
        {
            request.Model = value;
            return true;
        }
        if (string.Equals(key, KeyStrength, System.StringComparison.OrdinalIgnoreCase))
        {
            // An unparseable value, including null or "0,75", clears Strength to null yet still
            // returns true; "0.75" stores 0.75.
            request.Strength = double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsedStrength)
                ? parsedStrength
                : null;
            return true;
        }

        request.Extra[key!] = value;
        return true;
    }

    public static bool SetNumber(EditRequest? request, string? key, double value)
    {
        // Goes through the string path, so a strength number is formatted and then parsed back in
        // the invariant culture.
        return SetString(request, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
