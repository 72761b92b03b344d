/// <summary>
/// Messenger message carrying the task id the task centre is opened for; the string may be null.
/// </summary>
sealed class TextHolder
{
    readonly string _text;

    public TextHolder(string text)
    {
        _text = text;
    }

    public string GetText()
    {
        return _text;
    }
}
