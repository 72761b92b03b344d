/// <summary>
/// What a licence loader found: empty means nothing stands against use; otherwise the name of what
/// was found, its size and whether it checked out.
/// </summary>
internal sealed class ParseOutcome
{
    public bool IsEmpty { get; set; }

    public string Name { get; set; }

    public long Size { get; set; }

    public bool IsValid { get; set; }
}
