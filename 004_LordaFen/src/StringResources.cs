/// <summary>
/// The resource-string lookup; it shares StringTable's ids and returns the same text for each.
/// </summary>
internal static class StringResources
{
    public static string bgg(int id) => StringTable.bgg(id);
}
