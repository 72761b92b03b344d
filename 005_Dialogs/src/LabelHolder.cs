/// <summary>
/// A suggestion shown under an assistant answer: its text and the source it points at.
/// </summary>
internal sealed class LabelHolder
{
    private string note;

    public string Label { get; set; }

    public void SetNote(string value)
    {
        note = value;
    }

    /// <summary>The page key the suggestion points at.</summary>
    public string GetNote()
    {
        return note;
    }
}
