/*
 * Adjusts SVG markup with plain text and regex replacements, without an XML parser.
 */
using System.Text.RegularExpressions;

namespace LordaFen.Services.IconSource
{
    /// <summary>
    /// SVG 规范化：去掉 XML 声明、替换 currentColor、补上画布背景类名与等比缩放属性。
    /// </summary>
    public static class IconSvgNormalizer
    {
        private static readonly System.Text.RegularExpressions.Regex XmlDeclaration = new System.Text.RegularExpressions.Regex("<\\?xml[^>]*\\?>", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>colorHex 形如 "#00AA00"；传 null/空串表示颜色原样保留。</summary>
        public static System.String Normalize(System.String rawSvg, System.String colorHex)
        {
            if (System.String.IsNullOrWhiteSpace(rawSvg))
            {
                // Null, empty or whitespace input comes back unchanged.
                return rawSvg;
            }
            System.String svg = rawSvg;
            svg = LordaFen.Services.IconSource.IconSvgNormalizer.XmlDeclaration.Replace(svg, System.String.Empty);
            if (!System.String.IsNullOrWhiteSpace(colorHex))
            {
                // Replaces every occurrence, case-sensitively, so a spelling with different letter
                // case is left alone.
                svg = svg.Replace("currentColor", colorHex);
            }
            // Markup that already contains "canvas-bg-" anywhere is left as is, so a second call
            // adds nothing. Otherwise every "<svg " followed by a space gets the attributes, and a
            // bare "<svg>" gets none.
            if (svg.IndexOf("canvas-bg-", System.StringComparison.Ordinal) < 0)
            {
                svg = svg.Replace("<svg ", "<svg class=\"canvas-bg-svg\" preserveAspectRatio=\"xMidYMid meet\" ");
            }
            return svg;
        }
    }
}
