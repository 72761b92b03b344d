// Stand-in for SharpVectors' FileSvgReader, which no registry here serves. It hands the drawing on to
// the served Svg package: the document is rendered at its own size, and the picture is returned as the
// one image of a frozen WPF DrawingGroup.
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Renderers.Wpf;
using Svg;

namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
        /// <summary>The callers pass default settings and false; the rendering needs neither.</summary>
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        /// <summary>Reads the SVG file; null when it holds nothing to draw.</summary>
        public DrawingGroup Read(string svgFileName)
        {
            return Render(SvgDocument.Open<SvgDocument>(svgFileName));
        }

        /// <summary>Reads SVG markup; null when it holds nothing to draw.</summary>
        public DrawingGroup Read(TextReader textReader)
        {
            return Render(SvgDocument.FromSvg<SvgDocument>(textReader.ReadToEnd()));
        }

        private static DrawingGroup Render(SvgDocument document)
        {
            if (document == null)
            {
                return null;
            }
            using (System.Drawing.Bitmap bitmap = document.Draw())
            {
                if (bitmap == null)
                {
                    return null;
                }
                MemoryStream png = new MemoryStream();
                bitmap.Save(png, ImageFormat.Png);
                png.Position = 0;
                BitmapFrame image = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                DrawingGroup group = new DrawingGroup();
                group.Children.Add(new ImageDrawing(image, new Rect(0, 0, bitmap.Width, bitmap.Height)));
                group.Freeze();
                return group;
            }
        }
    }
}
