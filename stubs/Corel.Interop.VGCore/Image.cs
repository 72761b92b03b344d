// Stand-in for CorelDRAW's interop class Image: the pixel data of a bitmap, by its colour model.
namespace Corel.Interop.VGCore
{
    public class Image
    {
        internal Image(cdrImageType type)
        {
            this.Type = type;
        }

        public cdrImageType Type { get; }
    }
}
