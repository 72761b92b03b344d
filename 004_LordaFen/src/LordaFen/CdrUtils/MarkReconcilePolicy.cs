/*
 * Two objects match only when both document ids are non-empty and equal ignoring case and the
 * static ids are equal and positive, so a missing id of 0 never matches.
 */
using System;

namespace LordaFen.CdrUtils
{
    /// <summary>Same-object matching for upload/mark reconcile (CP1).</summary>
    public static class MarkReconcilePolicy
    {
        public static bool IsSameObject(
            string docIdA, long staticIdA,
            string docIdB, long staticIdB)
        {
            return !string.IsNullOrEmpty(docIdA)
                && !string.IsNullOrEmpty(docIdB)
                && staticIdA > 0
                && staticIdA == staticIdB
                && string.Equals(docIdA, docIdB, StringComparison.OrdinalIgnoreCase);
        }
    }
}
