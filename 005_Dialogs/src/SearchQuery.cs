/*
 * Holds the two values of one search, the search text and a read-only list of AssistantPage
 * filters, each set and read through plain accessor methods.
 */
using System.Collections.Generic;

internal sealed class SearchQuery
{
    private string searchText;
    private IReadOnlyList<AssistantPage> filters;

    public string GetSearchText()
    {
        return searchText;
    }

    public void SetSearchText(string value)
    {
        searchText = value;
    }

    public IReadOnlyList<AssistantPage> GetFilters()
    {
        return filters;
    }

    public void SetFilters(IReadOnlyList<AssistantPage> value)
    {
        filters = value;
    }
}
