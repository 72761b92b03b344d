// Stand-in for CorelDRAW's interop class Bitmap: the picture of a bitmap shape, kept as the file it was
// imported from.
using System;
using System.Drawing.Imaging;
using System.IO;

namespace Corel.Interop.VGCore
{
    public class Bitmap
    {
        private Bitmap(string sourceFile, cdrImageType imageType)
        {
            this.SourceFile = sourceFile;
            this.Image = new Image(imageType);
        }

        public Image Image { get; }

        internal string SourceFile { get; }

        /// <summary>The file's picture, with its size in inches; null when the file is not a picture.</summary>
        internal static Bitmap TryLoad(string fileName, out double widthInches, out double heightInches)
        {
            widthInches = 0;
            heightInches = 0;
            System.Drawing.Image picture;
            try
            {
                picture = System.Drawing.Image.FromFile(fileName);
            }
            catch (OutOfMemoryException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            using (picture)
            {
                widthInches = picture.Width / (picture.HorizontalResolution > 0 ? picture.HorizontalResolution : 96f);
                heightInches = picture.Height / (picture.VerticalResolution > 0 ? picture.VerticalResolution : 96f);
                ImageFlags flags = (ImageFlags)picture.Flags;
                // Paletted and black-and-white pictures count as RGB here, whereas CorelDRAW gives
                // them their own image types.
                cdrImageType type = (flags & ImageFlags.ColorSpaceGray) != 0 ? cdrImageType.cdrGrayscaleImage
                    : (flags & (ImageFlags.ColorSpaceCmyk | ImageFlags.ColorSpaceYcck)) != 0 ? cdrImageType.cdrCMYKColorImage
                    : cdrImageType.cdrRGBColorImage;
                return new Bitmap(fileName, type);
            }
        }

        internal static bool IsPng(string fileName)
        {
            byte[] head = new byte[4];
            using (FileStream stream = File.OpenRead(fileName))
            {
                return stream.Read(head, 0, 4) == 4 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47;
            }
        }

        internal static bool IsJpeg(string fileName)
        {
            byte[] head = new byte[2];
            using (FileStream stream = File.OpenRead(fileName))
            {
                return stream.Read(head, 0, 2) == 2 && head[0] == 0xFF && head[1] == 0xD8;
            }
        }
    }
}
