using System.Globalization;

/// <summary>
/// The lookups through which the code reads the strings it hides. They decode nothing and hold no
/// text: each id reads as its own invariant decimal text, the same for every call with that id.
/// </summary>
internal static class ResourceStrings
{
    internal static string fqv(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Get(int id)
    {
        return fqv(id);
    }

    internal static string GetString(int id)
    {
        return fqv(id);
    }
}
