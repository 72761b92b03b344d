/// <summary>
/// Holds a name and a title: the name through get/set methods, the title through a property.
/// </summary>
internal sealed class TitleEntry
{
    private string name;
    private string title;

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public string Title
    {
        get { return title; }
        set { title = value; }
    }
}
