/// <summary>
/// One entry of the assistant's offline catalogue (Catalog): its title, subtitle and answer text,
/// the page keys it refers to and the keywords that choose it.
/// </summary>
internal sealed class ReportOptions
{
    private string subtitle;
    private string footer;
    private string[] tags;
    private string[] categories;

    public string Title { get; set; }

    public void SetSubtitle(string value)
    {
        subtitle = value;
    }

    public string GetFooter()
    {
        return footer;
    }

    public void SetFooter(string value)
    {
        footer = value;
    }

    public string[] GetTags()
    {
        return tags;
    }

    public void SetTags(string[] value)
    {
        tags = value;
    }

    public string[] GetCategories()
    {
        return categories;
    }

    public void SetCategories(string[] value)
    {
        categories = value;
    }
}
