/// <summary>
/// Immutable notice entry holding a key, title, text and flag, all set once in the constructor. The
/// key and flag are read through methods, and the title and text through properties.
/// </summary>
internal sealed class NoticeItem
{
    private readonly string _key;
    private readonly string _title;
    private readonly string _text;
    private readonly bool _flagged;

    public NoticeItem(string key, string title, string text, bool flagged)
    {
        _key = key;
        _title = title;
        _text = text;
        _flagged = flagged;
    }

    public string GetKey()
    {
        return _key;
    }

    public string Title
    {
        get { return _title; }
    }

    public string Text
    {
        get { return _text; }
    }

    public bool IsFlagged()
    {
        return _flagged;
    }
}
