/*
 * Keeps icon sources in registration order. Register ignores null but does not check for
 * duplicates, so the same source can appear twice. Sources returns the live list behind a
 * read-only type, so later registrations show up through it.
 */
using System.Collections.Generic;

namespace LordaFen.Services.IconSource
{
    /// <summary>
    /// 图标源注册表。
    /// </summary>
    public sealed class IconSourceRegistry
    {
        private readonly System.Collections.Generic.List<LordaFen.Services.IconSource.IIconSource> sources;

        public IconSourceRegistry()
        {
            sources = new System.Collections.Generic.List<LordaFen.Services.IconSource.IIconSource>();
        }

        public System.Collections.Generic.IReadOnlyList<LordaFen.Services.IconSource.IIconSource> Sources
        {
            get
            {
                return sources;
            }
        }

        public void Register(LordaFen.Services.IconSource.IIconSource source)
        {
            if (source == null)
            {
                return;
            }
            sources.Add(source);
        }
    }
}
