/*
 * Parses a user-entered outward offset in millimetres, treating blank input as zero.
 */
using System.Globalization;

namespace LordaFen.Services
{
    /// <summary>外扩单位策略（TASK-416-01）：值为 mm，负值无效。</summary>
    public static class ContourTraceUnitPolicy
    {
        public static bool TryParseOffsetMm(string text, out double offsetMm)
        {
            offsetMm = 0;
            string t = (text ?? string.Empty).Trim();
            // Null, empty or whitespace input counts as valid and leaves the offset at 0.
            if (t.Length == 0)
                return true;
            // Invariant culture means "1.5" parses but "1,5" fails; Float allows exponents, so
            // "1e1" gives 10.
            if (!double.TryParse(
                    t,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double v))
            {
                return false;
            }
            if (v < 0 || double.IsNaN(v) || double.IsInfinity(v))
                return false;
            offsetMm = v;
            return true;
        }
    }
}
