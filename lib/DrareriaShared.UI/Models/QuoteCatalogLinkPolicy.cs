namespace DrareriaShared.UI.Models
{
    /// <summary>When the quote rows are tied to (or cut from) the loaded catalogue.</summary>
    public static class QuoteCatalogLinkPolicy
    {
        /// <summary>Only a dictionary filled from the current store may be resolved against.</summary>
        public static bool ShouldResolve(QuoteDictOrigin origin)
        {
            return origin == QuoteDictOrigin.Store;
        }

        /// <summary>
        /// After a catalogue load: a changed store first clears the old links; the rows are
        /// resolved again whenever a dictionary can be resolved against.
        /// </summary>
        public static Sync Decide(bool storeChanged, bool canResolve)
        {
            return new Sync(storeChanged, canResolve);
        }

        public sealed class Sync
        {
            public Sync(bool clear, bool refresh)
            {
                Clear = clear;
                Refresh = refresh;
            }

            public bool Clear { get; }
            public bool Refresh { get; }
        }
    }
}
