/// <summary>
/// A page of the store module the assistant can point to: its id and its title.
/// </summary>
internal sealed class AssistantPage
{
    private readonly string id;

    public AssistantPage(string id, string title)
    {
        this.id = id;
        Title = title;
    }

    public string Title { get; }

    public string bsm()
    {
        return id;
    }
}
