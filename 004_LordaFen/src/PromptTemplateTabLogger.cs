/// <summary>
/// Log category of the prompt template tab.
/// </summary>
internal static class PromptTemplateTabLogger
{
    public const string CategoryName = "PromptTemplateTab";
}
