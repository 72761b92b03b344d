using System;
using System.Globalization;

namespace DrareriaShared.UI.Services
{
    /// <summary>Turns local filter dates into the UTC ISO-8601 strings the back end expects.</summary>
    public static class SelroNexDateHelper
    {
        /// <summary>The start of the day as UTC, or null.</summary>
        public static string ToUtcFrom(DateTime? date) => date == null ? null : ToUtcZ(date.Value.Date);

        /// <summary>The last moment of the day as UTC, or null.</summary>
        public static string ToUtcTo(DateTime? date) => date == null ? null : ToUtcZ(date.Value.Date.AddDays(1).AddMilliseconds(-1));

        public static string ToUtcZ(DateTime? time)
        {
            if (time == null) return null;
            DateTime value = time.Value.Kind == DateTimeKind.Utc ? time.Value : time.Value.ToUniversalTime();
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
