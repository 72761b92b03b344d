using System;
using System.Collections.Generic;
using System.Globalization;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Default names for objects the user never typed a name for. Pure, so the no-collision invariant
    /// is exercisable without a window.
    /// </summary>
    public static class CanvasObjectNaming
    {
        public const string AutoPrefix = "图形";

        /// <summary>The next free <c>图形N</c> given an arbitrary set of objects.</summary>
        public static string NextAutoName(IEnumerable<CanvasObject> existing)
        {
            int max = 0;
            if (existing != null)
            {
                foreach (var o in existing)
                {
                    if (o == null || string.IsNullOrEmpty(o.Name)) continue;
                    // NumberStyles.None accepts plain digits only. Signs, spaces, separators and
                    // values beyond int fail TryParse and are ignored.
                    if (!o.Name.StartsWith(StringTable.bgg(-533198579), System.StringComparison.Ordinal)) continue;
                    int n;
                    var digits = o.Name.Substring(CanvasObjectNaming.AutoPrefix.Length);
                    if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > max)
                        max = n;
                }
            }
            // The result is the highest parsed number plus one. Existing numbers 3 and 7 give 8,
            // and no match gives 1. Gaps are not reused.
            return StringTable.bgg(-533198579) + (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A human name for a NEW image object, taken from its local file: the basename without its
        /// extension, or the file name when that is blank.
        /// </summary>
        public static string FromLocalFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string stem = System.IO.Path.GetFileNameWithoutExtension(path);
            // Example: ".png" has an empty stem, so the name falls back to ".png".
            return string.IsNullOrWhiteSpace(stem) ? System.IO.Path.GetFileName(path) : stem;
        }
    }
}
