/*
 * Parses SVG markup with SharpVectors into a frozen WPF DrawingImage; blank input, a null drawing
 * or any parsing exception yields null.
 */
using System.Windows.Media;

internal static class SvgImageFactory
{
    public static ImageSource CreateImageSource(string svg)
    {
        if (string.IsNullOrWhiteSpace(svg))
        {
            return null;
        }

        try
        {
            var reader = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings(), false);
            using (var stringReader = new System.IO.StringReader(svg))
            {
                var group = reader.Read(stringReader);
                if (group != null)
                {
                    var img = new DrawingImage(group);
                    // A frozen image can be used from threads other than the one that built it.
                    img.Freeze();
                    return img;
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
