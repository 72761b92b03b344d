/// <summary>
/// Holds a display label and a separate tag string, read and written through GetTag and SetTag.
/// </summary>
internal sealed class LabelItem
{
    private string _tag;

    public string GetTag()
    {
        return _tag;
    }

    public void SetTag(string tag)
    {
        _tag = tag;
    }

    public string Label { get; set; }
}
