using System.Globalization;

/// <summary>
/// The assembly's hidden-string lookup. It decodes nothing and holds no text: each id stands
/// for itself and reads as its invariant decimal text.
/// </summary>
internal static class StringTable
{
    public static string bgg(int id) => id.ToString(CultureInfo.InvariantCulture);

    public static string Get(int id) => bgg(id);

    public static string GetString(int id) => bgg(id);
}
