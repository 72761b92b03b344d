/*
 * Ranks feature items against a free-text query, which is split on whitespace; every word must
 * match some part of an item for it to count. Each word is tried against the title first, then
 * against the item's aliases from FeatureAliases, then against the description, and the first of
 * these that matches decides that word's match kind. An item's overall kind is the weakest kind
 * among its words, and results are ordered by that kind, larger enum values first. Search wraps
 * Rank and also reports queries that return no hits; Rank alone has no side effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LordaFen.Utils;

namespace LordaFen.Services.FeatureSearch
{
    /// <summary>
    /// 功能检索引擎。纯函数：(query, items) → 排序结果，无 UI 依赖。
    /// 范围：标题 > 别名（AliasTable）> 描述。
    /// </summary>
    public static class FeatureSearch
    {
        /// <summary>检索入口——命中即返；命中数 0 时上报「无结果」。</summary>
        public static System.Collections.Generic.IReadOnlyList<LordaFen.Services.FeatureSearch.FeatureSearchHit> Search(System.String query, System.Collections.Generic.IReadOnlyList<LordaFen.Utils.FeatureItem> items)
        {
            // Rank also returns an empty list for a blank query or null items, so those cases are
            // reported too; NoResult itself ignores inputs shorter than two characters.
            System.Collections.Generic.IReadOnlyList<LordaFen.Services.FeatureSearch.FeatureSearchHit> hits = Rank(query, items);
            if (hits.Count == 0)
            {
                FeatureSearchReport.NoResult(query);
            }
            return hits;
        }

        /// <summary>排序入口（不上报）。</summary>
        public static System.Collections.Generic.IReadOnlyList<LordaFen.Services.FeatureSearch.FeatureSearchHit> Rank(System.String query, System.Collections.Generic.IReadOnlyList<LordaFen.Utils.FeatureItem> items)
        {
            System.Collections.Generic.List<LordaFen.Services.FeatureSearch.FeatureSearchHit> hits = new System.Collections.Generic.List<LordaFen.Services.FeatureSearch.FeatureSearchHit>();
            System.Collections.Generic.List<System.String> tokens = Tokenize(query);
            // A blank or whitespace-only query yields no tokens and so no hits, rather than
            // matching every item.
            if (tokens.Count == 0 || items == null)
            {
                return hits;
            }
            foreach (LordaFen.Utils.FeatureItem item in items)
            {
                if (item != null && TryMatchAll(item, tokens, out LordaFen.Services.FeatureSearch.FeatureMatchKind kind, out System.String matchedAlias))
                {
                    hits.Add(new LordaFen.Services.FeatureSearch.FeatureSearchHit(item, kind, matchedAlias));
                }
            }
            // OrderByDescending is a stable sort, so hits of the same kind keep the order of the
            // input items.
            return hits.OrderByDescending<LordaFen.Services.FeatureSearch.FeatureSearchHit, System.Int32>(hit => (System.Int32)hit.Kind).ToList<LordaFen.Services.FeatureSearch.FeatureSearchHit>();
        }

        /// <summary>
        /// AND semantics: the first token that matches nothing rejects the item. Otherwise the
        /// result is the lowest-valued kind seen, and matchedAlias comes from the token that
        /// produced it, the earliest one on ties. Example: token kinds with values 5 then 2 give 2,
        /// and if the value-2 token matched a title, matchedAlias is null even when the value-5
        /// token matched an alias.
        /// </summary>
        private static System.Boolean TryMatchAll(LordaFen.Utils.FeatureItem item, System.Collections.Generic.List<System.String> tokens, out LordaFen.Services.FeatureSearch.FeatureMatchKind kind, out System.String matchedAlias)
        {
            kind = LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            matchedAlias = null;
            LordaFen.Services.FeatureSearch.FeatureMatchKind worst = LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            System.Boolean matched = false;
            LordaFen.Services.FeatureSearch.FeatureMatchKind tokenKind;
            foreach (System.String token in tokens)
            {
                MatchToken(item, token, out tokenKind, out System.String tokenAlias);
                if (tokenKind == LordaFen.Services.FeatureSearch.FeatureMatchKind.None)
                {
                    return false;
                }
                if (!matched || (System.Int32)tokenKind < (System.Int32)worst)
                {
                    worst = tokenKind;
                    matchedAlias = tokenAlias;
                    matched = true;
                }
            }
            kind = worst;
            return matched;
        }

        private static void MatchToken(LordaFen.Utils.FeatureItem item, System.String token, out LordaFen.Services.FeatureSearch.FeatureMatchKind kind, out System.String matchedAlias)
        {
            kind = LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            matchedAlias = null;
            // Any title match, even a partial one, ends the work for this token. Aliases and the
            // description are consulted only when the title does not contain the token at all.
            kind = MatchTitle(item.Title, token);
            if (kind != LordaFen.Services.FeatureSearch.FeatureMatchKind.None)
            {
                return;
            }
            LordaFen.Services.FeatureSearch.FeatureMatchKind best = LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            LordaFen.Services.FeatureSearch.FeatureMatchKind aliasKind;
            System.String bestAlias = null;
            foreach (System.String alias in FeatureAliases.For(item.Id))
            {
                aliasKind = MatchAlias(alias, token);
                if (aliasKind != LordaFen.Services.FeatureSearch.FeatureMatchKind.None)
                {
                    // Keeps the alias with the highest-valued kind. An alias whose kind only
                    // equals the current best does not replace it, so the earlier alias in the
                    // table wins ties.
                    if ((System.Int32)aliasKind > (System.Int32)best)
                    {
                        best = aliasKind;
                        bestAlias = alias;
                    }
                    // Scanning stops once an alias matches exactly; later aliases are not
                    // compared.
                    if (best == LordaFen.Services.FeatureSearch.FeatureMatchKind.AliasExact)
                    {
                        break;
                    }
                }
            }
            if (best != LordaFen.Services.FeatureSearch.FeatureMatchKind.None)
            {
                kind = best;
                matchedAlias = bestAlias;
                return;
            }
            // Description matching is a case-insensitive substring test and needs at least two
            // characters, so a one-character token never matches through the description.
            if (token.Length >= 2 && !System.String.IsNullOrEmpty(item.Description) && item.Description.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = LordaFen.Services.FeatureSearch.FeatureMatchKind.Description;
            }
        }

        /// <summary>
        /// Case-insensitive checks in the order exact, prefix, substring; a null or empty title
        /// matches nothing. Unlike alias matching, a one-character token can produce a partial
        /// title match.
        /// </summary>
        private static LordaFen.Services.FeatureSearch.FeatureMatchKind MatchTitle(System.String title, System.String token)
        {
            if (System.String.IsNullOrEmpty(title))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            }
            if (System.String.Equals(title, token, System.StringComparison.OrdinalIgnoreCase))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.TitleExact;
            }
            if (title.StartsWith(token, System.StringComparison.OrdinalIgnoreCase))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.TitlePrefix;
            }
            if (title.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            }
            return LordaFen.Services.FeatureSearch.FeatureMatchKind.TitlePartial;
        }

        private static LordaFen.Services.FeatureSearch.FeatureMatchKind MatchAlias(System.String alias, System.String token)
        {
            if (System.String.IsNullOrEmpty(alias))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            }
            if (System.String.Equals(alias, token, System.StringComparison.OrdinalIgnoreCase))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.AliasExact;
            }
            if (alias.StartsWith(token, System.StringComparison.OrdinalIgnoreCase))
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.AliasPrefix;
            }
            // A substring match inside an alias needs a token of two or more characters, while
            // exact and prefix matches accept a single character.
            if (token.Length < 2 || alias.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return LordaFen.Services.FeatureSearch.FeatureMatchKind.None;
            }
            return LordaFen.Services.FeatureSearch.FeatureMatchKind.AliasPartial;
        }

        /// <summary>拆词：按空白拆，空词丢弃。</summary>
        private static System.Collections.Generic.List<System.String> Tokenize(System.String query)
        {
            System.Collections.Generic.List<System.String> tokens = new System.Collections.Generic.List<System.String>();
            if (System.String.IsNullOrWhiteSpace(query))
            {
                return tokens;
            }
            // An empty separator array makes Split break on whitespace characters, and
            // RemoveEmptyEntries drops the gaps between consecutive spaces; for example, "a  b"
            // gives two tokens.
            System.String[] parts = query.Split(new System.Char[0], System.StringSplitOptions.RemoveEmptyEntries);
            for (System.Int32 index = 0; index < parts.Length; index++)
            {
                tokens.Add(parts[index]);
            }
            return tokens;
        }
    }
}
