using System;
using System.Text;

namespace SilverUtil
{
    /// <summary>
    /// Texts kept as base64 of their UTF-8 bytes.
    /// </summary>
    public static class XLang
    {
        /// <summary>The text a base64 value holds; empty for null or empty input.</summary>
        public static string D(string base64)
        {
            return string.IsNullOrEmpty(base64) ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
