/// <summary>
/// Mutable status holder for a view, with message and note text, an enabled flag that starts true,
/// and a busy flag. StatusText and ActionText each pick one of two string-table entries depending
/// on busy, so SetBusy switches both texts at once. HasNote is true only when the note is
/// non-empty.
/// </summary>
internal sealed class StatusMessage
{
    private string _message;
    private string _note;
    private bool _busy;
    private bool _enabled = true;

    public string Message
    {
        get { return _message; }
        set { _message = value; }
    }

    public string Note
    {
        get { return _note; }
        set { _note = value; }
    }

    public bool IsEnabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public bool IsBusy()
    {
        return _busy;
    }

    public void SetBusy(bool busy)
    {
        _busy = busy;
    }

    public string StatusText
    {
        get
        {
            if (!IsBusy())
            {
                return StringTable.bgg(-533096933);
            }

            return StringTable.bgg(-533096960);
        }
    }

    public string ActionText
    {
        get
        {
            if (!IsBusy())
            {
                return StringTable.bgg(-533096715);
            }

            return StringTable.bgg(-533096734);
        }
    }

    public bool HasNote
    {
        get { return !string.IsNullOrEmpty(Note); }
    }
}
