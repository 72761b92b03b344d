/// <summary>
/// Holds a list entry's text, its selected and removable flags, and a position kept behind get and
/// set methods.
/// </summary>
internal sealed class ListItem
{
    private int position;

    public ListItem()
    {
    }

    public string Text { get; set; }

    public bool CanRemove { get; set; }

    public int GetPosition()
    {
        return position;
    }

    public void SetPosition(int position)
    {
        this.position = position;
    }

    public bool IsSelected { get; set; }
}
