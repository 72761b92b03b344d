using System.IO;
using System.Text;

namespace SilverUtil.FileNameUtil
{
    /// <summary>Makes texts safe to use in a Windows file name.</summary>
    public static class FileNameSanitizer
    {
        private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Drops (or, with a replacement, replaces) the characters a file name may not hold and
        /// those the policy refuses, and trims spaces and dots from both ends. Null gives "".
        /// </summary>
        public static string Sanitize(string name, FileNameCharPolicy policy, string replacement = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                bool refused = c < 32 || c == 127 || IsForbidden(c)
                    || (policy == FileNameCharPolicy.AsciiOnly && c > 126);
                if (!refused)
                {
                    builder.Append(c);
                }
                else if (!string.IsNullOrEmpty(replacement))
                {
                    builder.Append(replacement);
                }
            }
            return builder.ToString().Trim(' ', '.');
        }

        /// <summary>
        /// A connector as a template stores it: null becomes "", characters a file name may not
        /// hold are dropped; the bracket form stays as it is.
        /// </summary>
        public static string NormalizeConnector(string connector)
        {
            if (string.IsNullOrEmpty(connector))
            {
                return string.Empty;
            }
            if (connector == FileNameNamingRules.ConnectorBracket)
            {
                return connector;
            }
            StringBuilder builder = new StringBuilder(connector.Length);
            foreach (char c in connector)
            {
                if (c >= 32 && c != 127 && !IsForbidden(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        private static bool IsForbidden(char c)
        {
            return System.Array.IndexOf(Invalid, c) >= 0 || c == '<' || c == '>' || c == ':' || c == '"'
                || c == '/' || c == '\\' || c == '|' || c == '?' || c == '*';
        }
    }
}
