using System;

/// <summary>
/// 门店模块的列表筛选：名称包含筛选文字（忽略大小写）即匹配；筛选为空时全部匹配。
/// </summary>
internal static class SelroNexHost
{
    public static bool MatchesFilter(string name, object filter)
    {
        // A non-string filter is matched by its ToString text.
        string text = filter as string ?? filter?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Only the filter is trimmed, not the name. A null name never matches a non-empty filter.
        return name != null && name.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
