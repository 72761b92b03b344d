using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// A tool's icon: one character of the icon font, drawn as text.
/// </summary>
internal static class GlyphIcon
{
    public static FrameworkElement CreateTextGlyph(string glyph, FontFamily family, double size)
    {
        return new TextBlock
        {
            Text = glyph ?? string.Empty,
            FontFamily = family,
            FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
    }
}
