/*
 * Answers a question by streaming text in six-character chunks after a short delay. Two keyword
 * checks run first, and each ends the reply with a fixed message. Otherwise the catalog entry
 * whose title and categories best match the question supplies the answer, and its tags are matched
 * against the query's filter pages to build references. References are reported only after all
 * text has streamed, and onDone runs last on every path that is not cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class ChatResponder : IInstallRunner
{
    public async Task StartInstall(
        string question,
        SearchQuery knowledge,
        Action<string> onText,
        Action<IReadOnlyList<LabelHolder>> onReferences,
        Action onDone,
        CancellationToken cancellation)
    {
        // A cancelled token makes this delay throw before anything streams, so onDone is not
        // called.
        await Task.Delay(320, cancellation);

        // This check runs before the short-message check, so a question matching both gets this
        // reply.
        if (ContainsPrimaryKeyword(question))
        {
            await StreamTextAsync(ResourceStrings.Get(-1226176179), onText, cancellation);
            onDone?.Invoke();
            return;
        }

        if (IsShortKeywordMessage(question))
        {
            await StreamTextAsync(ResourceStrings.Get(-1226175858), onText, cancellation);
            onDone?.Invoke();
            return;
        }

        // Null here means no catalog entry scored above zero.
        ReportOptions entry = FindBestEntry(question);
        if (entry == null)
        {
            await StreamTextAsync(ResourceStrings.Get(-1226175979), onText, cancellation);
            onDone?.Invoke();
            return;
        }

        List<LabelHolder> references = BuildReferences(entry, knowledge);
        string answer = entry.GetFooter();
        // The extra text is added only when no reference was built and no tag matches a filter
        // page. Entries with no tags never get it, because AllTagsUnmatched returns false for
        // them.
        if (references.Count == 0 && AllTagsUnmatched(entry, knowledge))
            answer += ResourceStrings.Get(-1226175594);

        await StreamTextAsync(answer, onText, cancellation);

        if (references.Count > 0)
            onReferences?.Invoke(references);
        onDone?.Invoke();
    }

    /// <summary>
    /// The checks are ordinal and case-sensitive substring tests on the trimmed text.
    /// </summary>
    private static bool ContainsPrimaryKeyword(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string normalized = text.Trim();
        return normalized.Contains(ResourceStrings.Get(-1226175583)) ||
               normalized.Contains(ResourceStrings.Get(-1226175530)) ||
               normalized.Contains(ResourceStrings.Get(-1226175543)) ||
               normalized.Contains(ResourceStrings.Get(-1226175492)) ||
               normalized.Contains(ResourceStrings.Get(-1226175507));
    }

    private static bool IsShortKeywordMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string normalized = text.Trim();
        // Only messages of up to eight characters after trimming qualify. A nine-character message
        // containing a keyword falls through to the catalog search.
        if (normalized.Length > 8)
            return false;

        return normalized.Contains(ResourceStrings.Get(-1226175714)) ||
               normalized.Contains(ResourceStrings.Get(-1226175725)) ||
               normalized.Contains(ResourceStrings.Get(-1226175736)) ||
               normalized.Contains(ResourceStrings.Get(-1226175683));
    }

    /// <summary>
    /// A contained title adds 100, and each contained category keyword adds twice its length. For
    /// example, a title match plus the keyword "printer" scores 100 + 14 = 114. Both sides are
    /// lowercased invariantly. Because the comparison is strict, ties keep the earlier entry.
    /// </summary>
    private static ReportOptions FindBestEntry(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string normalized = text.Trim().ToLowerInvariant();
        ReportOptions best = null;
        int bestScore = 0;

        foreach (ReportOptions entry in Catalog.Entries)
        {
            int score = 0;
            if (!string.IsNullOrEmpty(entry.Title) && normalized.Contains(entry.Title.ToLowerInvariant()))
                score += 100;

            if (entry.GetCategories() != null)
            {
                foreach (string keyword in entry.GetCategories())
                {
                    if (!string.IsNullOrEmpty(keyword) && normalized.Contains(keyword.ToLowerInvariant()))
                        score += keyword.Length * 2;
                }
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = entry;
            }
        }

        return best;
    }

    /// <summary>
    /// Tags that are empty or equal the query's search text are skipped. Each other tag takes the
    /// first filter page whose key equals it ordinally, giving a label around that page's title
    /// with the tag as note. Duplicate tags give duplicate references.
    /// </summary>
    private static List<LabelHolder> BuildReferences(ReportOptions entry, SearchQuery query)
    {
        var references = new List<LabelHolder>();
        if (entry?.GetTags() == null || query == null)
            return references;

        string[] tags = entry.GetTags();
        for (int i = 0; i < tags.Length; i++)
        {
            var source = new SourceHolder();
            source.SourceName = tags[i];
            if (string.IsNullOrEmpty(source.SourceName) ||
                string.Equals(source.SourceName, query.GetSearchText(), StringComparison.Ordinal))
                continue;

            IReadOnlyList<AssistantPage> filters = query.GetFilters();
            AssistantPage page = filters?.FirstOrDefault(source.MatchesPage);
            if (page == null)
                continue;

            var reference = new LabelHolder
            {
                Label = ResourceStrings.Get(-1226176047) + page.Title + ResourceStrings.Get(-1226176062)
            };
            reference.SetNote(source.SourceName);
            references.Add(reference);
        }

        return references;
    }

    /// <summary>
    /// This returns true when the query has no filters. It returns false as soon as a non-empty tag
    /// equals a filter page key. Unlike BuildReferences, it does not skip tags equal to the search
    /// text.
    /// </summary>
    private static bool AllTagsUnmatched(ReportOptions entry, SearchQuery query)
    {
        if (entry?.GetTags() == null || entry.GetTags().Length == 0)
            return false;

        if (query?.GetFilters() == null)
            return true;

        string[] tags = entry.GetTags();
        for (int i = 0; i < tags.Length; i++)
        {
            var term = new QueryHolder();
            term.Term = tags[i];
            if (!string.IsNullOrEmpty(term.Term) && query.GetFilters().Any(term.MatchesPage))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Has no body; streaming stops only through the token passed to StartInstall.
    /// </summary>
    public void Cancel()
    {
    }

    private static async Task StreamTextAsync(string text, Action<string> onChunk, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // A 14-character text yields chunks at 0, 6 and 12, and Math.Min trims the last one to 2
        // characters. Cancellation is checked before each chunk, and each chunk is followed by a
        // 16 ms delay.
        for (int position = 0; position < text.Length; position += 6)
        {
            cancellationToken.ThrowIfCancellationRequested();
            onChunk?.Invoke(text.Substring(position, Math.Min(6, text.Length - position)));
            await Task.Delay(16, cancellationToken);
        }
    }

    private sealed partial class QueryHolder
    {
        /// <summary>
        /// Compared ordinally against page keys by MatchesPage.
        /// </summary>
        public string Term;

        internal bool MatchesPage(AssistantPage page)
        {
            // A null page never matches.
            return page != null && string.Equals(page.GetPageKey(), Term, StringComparison.Ordinal);
        }
    }

    private sealed partial class SourceHolder
    {
        /// <summary>
        /// Set from one entry tag at a time in BuildReferences.
        /// </summary>
        public string SourceName;

        internal bool MatchesPage(AssistantPage page)
        {
            return page != null && string.Equals(page.GetPageKey(), SourceName, StringComparison.Ordinal);
        }
    }
}
