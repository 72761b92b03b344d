using System;
using System.Globalization;

/// <summary>
/// SelroNex 接口的日期参数：本地日期区间换成 UTC 的 ISO 8601 文本（yyyy-MM-ddTHH:mm:ssZ）。
/// </summary>
internal static class SelroNexDateHelper
{
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>当天 00:00:00（本地）对应的 UTC 时刻；null 时为 null。</summary>
    public static string ToUtcFrom(DateTime? date)
    {
        return date.HasValue ? ToUtcZ(DateTime.SpecifyKind(date.Value.Date, DateTimeKind.Local)) : null;
    }

    /// <summary>当天 23:59:59（本地）对应的 UTC 时刻；null 时为 null。</summary>
    public static string ToUtcTo(DateTime? date)
    {
        return date.HasValue ? ToUtcZ(DateTime.SpecifyKind(date.Value.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local)) : null;
    }

    public static string ToUtcZ(DateTime? time)
    {
        return time.HasValue ? time.Value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture) : null;
    }
}
