/*
 * Writes one log line for each distinct query that found no features. Queries are trimmed and
 * compared ignoring case, so " Foo" and "foo" are logged once. Anything shorter than two
 * characters after trimming is dropped.
 */
using System;
using System.Collections.Generic;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Services.FeatureSearch
{
    /// <summary>
    /// 「无结果」上报器。
    /// 同句去重：同一 query（忽略大小写 / 首尾空白）只写一次。
    /// </summary>
    public static class FeatureSearchReport
    {
        private static readonly System.Collections.Generic.HashSet<System.String> reportedQueries;

        static FeatureSearchReport()
        {
            reportedQueries = new System.Collections.Generic.HashSet<System.String>(System.StringComparer.OrdinalIgnoreCase);
        }

        public static void NoResult(System.String query)
        {
            System.String trimmed = (query ?? System.String.Empty).Trim();
            if (trimmed.Length < 2)
            {
                return;
            }
            // The set is static and shared, so Add runs under a lock; the log write happens after
            // the lock is released.
            lock (reportedQueries)
            {
                if (!reportedQueries.Add(trimmed))
                {
                    return;
                }
            }
            SilverUtil.Logging.LocalLogger.Write("feature_search", "feature_search_no_result query=" + trimmed, SilverUtil.Logging.LogLevel.Info, System.String.Empty, 0);
        }
    }
}
