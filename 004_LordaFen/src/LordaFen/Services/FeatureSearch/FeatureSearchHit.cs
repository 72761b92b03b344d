/*
 * Immutable record of one search result. It holds the matched item, the weakest match kind across
 * the query's tokens, and the alias that produced that kind, which is null when that token matched
 * the title or the description. Only code in the same assembly can create one, and Rank builds
 * them.
 */
using LordaFen.Utils;

namespace LordaFen.Services.FeatureSearch
{
    /// <summary>一条检索命中。</summary>
    public sealed class FeatureSearchHit
    {
        private readonly LordaFen.Utils.FeatureItem item;

        private readonly LordaFen.Services.FeatureSearch.FeatureMatchKind kind;

        private readonly System.String matchedAlias;

        internal FeatureSearchHit(LordaFen.Utils.FeatureItem item, LordaFen.Services.FeatureSearch.FeatureMatchKind kind, System.String matchedAlias)
        {
            this.item = item;
            this.kind = kind;
            this.matchedAlias = matchedAlias;
        }

        public LordaFen.Utils.FeatureItem Item
        {
            get
            {
                return this.item;
            }
        }

        public LordaFen.Services.FeatureSearch.FeatureMatchKind Kind
        {
            get
            {
                return this.kind;
            }
        }

        public System.String MatchedAlias
        {
            get
            {
                return this.matchedAlias;
            }
        }
    }
}
