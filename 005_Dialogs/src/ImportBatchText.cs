/// <summary>
/// Texts of the CorelDRAW import batch.
/// </summary>
internal static class ImportBatchText
{
    /// <summary>
    /// The message of an import batch that stopped at a file: how many went in before it, and
    /// which one failed.
    /// </summary>
    public static string StoppedAt(int imported, int total, string failedName)
    {
        return string.Format("{0}/{1}: {2}", imported, total, failedName);
    }
}
