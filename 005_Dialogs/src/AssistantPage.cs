/// <summary>
/// A page of the store module the assistant can point to: its page key and its title.
/// </summary>
internal sealed class AssistantPage
{
    private string id;

    public string Title { get; set; }

    public void SetPageKey(string pageKey)
    {
        id = pageKey;
    }

    public string GetPageKey()
    {
        return id;
    }
}
