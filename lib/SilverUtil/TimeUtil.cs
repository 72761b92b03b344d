using System;
using System.Globalization;

namespace SilverUtil
{
    /// <summary>Times as the UI shows them.</summary>
    public static class TimeUtil
    {
        /// <summary>
        /// A server time (ISO 8601 text or Unix seconds/milliseconds) as local "yyyy-MM-dd HH:mm".
        /// Null for an empty value; text that is no time comes back unchanged.
        /// </summary>
        public static string FormatDisplayTime(string time)
        {
            if (string.IsNullOrWhiteSpace(time))
            {
                return null;
            }
            string text = time.Trim();
            long number;
            DateTime local;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                DateTimeOffset instant = text.Length > 10
                    ? DateTimeOffset.FromUnixTimeMilliseconds(number)
                    : DateTimeOffset.FromUnixTimeSeconds(number);
                local = instant.LocalDateTime;
            }
            else
            {
                DateTimeOffset parsed;
                if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
                {
                    return text;
                }
                local = parsed.LocalDateTime;
            }
            return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
