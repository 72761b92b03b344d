using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using SilverUtil.Logging;

namespace SilverUtil.SilverHttpUtil
{
    /// <summary>Checks read from a file against this machine.</summary>
    public static class GetInfoUtil
    {
        /// <summary>
        /// The font names (empty ones skipped, each once) that are not installed here; the missing
        /// ones are also logged.
        /// </summary>
        public static List<string> CheckLackFonts(List<string> fonts)
        {
            List<string> missing = new List<string>();
            if (fonts == null || fonts.Count == 0)
            {
                return missing;
            }
            HashSet<string> installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (InstalledFontCollection collection = new InstalledFontCollection())
            {
                foreach (FontFamily family in collection.Families)
                {
                    installed.Add(family.Name);
                }
            }
            foreach (string font in fonts)
            {
                if (!string.IsNullOrWhiteSpace(font) && !installed.Contains(font.Trim()) && !missing.Contains(font.Trim()))
                {
                    missing.Add(font.Trim());
                }
            }
            if (missing.Count > 0)
            {
                LocalLogger.Warn("CheckLackFonts", "missing fonts: " + string.Join(", ", missing));
            }
            return missing;
        }
    }
}
