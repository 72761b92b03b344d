/*
 * Immutable description of one icon returned by an icon source: its id, display name, the key of
 * the source that produced it, a license identifier, and an integer view-box width and height. The
 * constructor stores its arguments without checks, so any of them may be null or zero.
 * IconifySource fills Name with the part of the id after the colon, Source with its own Key, and
 * both view-box sizes with the icon set's grid size.
 */
namespace LordaFen.Services.IconSource
{
    /// <summary>一条图标检索结果。</summary>
    public sealed class IconItem
    {
        private readonly System.String id;

        private readonly System.String name;

        private readonly System.String source;

        private readonly System.String license;

        private readonly System.Int32 viewBoxW;

        private readonly System.Int32 viewBoxH;

        public IconItem(System.String id, System.String name, System.String source, System.String license, System.Int32 viewBoxW, System.Int32 viewBoxH)
        {
            this.id = id;
            this.name = name;
            this.source = source;
            this.license = license;
            this.viewBoxW = viewBoxW;
            this.viewBoxH = viewBoxH;
        }

        public System.String Id
        {
            get
            {
                return this.id;
            }
        }

        public System.String Name
        {
            get
            {
                return this.name;
            }
        }

        public System.String Source
        {
            get
            {
                return this.source;
            }
        }

        public System.String License
        {
            get
            {
                return this.license;
            }
        }

        public System.Int32 ViewBoxW
        {
            get
            {
                return this.viewBoxW;
            }
        }

        public System.Int32 ViewBoxH
        {
            get
            {
                return this.viewBoxH;
            }
        }
    }
}
