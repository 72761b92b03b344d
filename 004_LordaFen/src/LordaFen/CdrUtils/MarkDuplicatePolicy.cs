using System;
using System.Collections.Generic;

namespace LordaFen.CdrUtils
{
    /// <summary>Duplicate detection for OA batch marking (CP5).</summary>
    public static class MarkDuplicatePolicy
    {
        /// <summary>True when this shape maps to an existing ProductLine in the host.</summary>
        public static bool IsInRegistry(
            CdrSelectedTagInfo item,
            string docId,
            IEnumerable<MarkRowRef> rows)
        {
            // The shape's TagId is used as the guid. A null item is never in the registry.
            return item != null && IsInRegistry(item.TagId, docId, item.StaticId, rows);
        }

        public static bool IsInRegistry(
            string guid,
            string docId,
            long staticId,
            IEnumerable<MarkRowRef> rows)
        {
            if (rows == null) return false;
            foreach (var r in rows)
            {
                // Guid matching is ordinal and case-sensitive, unlike the case-insensitive docId
                // match. An empty guid skips this test, and a row with a null MarkGuid can't
                // match.
                if (!string.IsNullOrEmpty(guid) &&
                    string.Equals(r.MarkGuid ?? string.Empty, guid, StringComparison.Ordinal))
                    return true;
                // Either test alone is enough. The first matching row ends the scan.
                if (MarkReconcilePolicy.IsSameObject(r.DocId, r.StaticId, docId, staticId))
                    return true;
            }
            return false;
        }

        /// <summary>Tag row that already has mtag content (or unreadable/corrupt).</summary>
        public static bool ShouldAskOverwrite(
            CdrSelectedTagInfo item,
            string docId,
            IEnumerable<MarkRowRef> rows)
        {
            // A null item returns here, so item is non-null below. A read error asks even when the
            // shape is not in the registry.
            if (!CdrMarkResponse.HasExistingMark(item)) return false;
            return item.ReadError || IsInRegistry(item, docId, rows);
        }

        /// <summary>
        /// Registry membership without mtag on shape is allowed to group — warn only.
        /// </summary>
        public static bool ShouldBlockGrouping(
            CdrSelectedTagInfo item,
            string docId,
            IEnumerable<MarkRowRef> rows)
        {
            // Unlike ShouldAskOverwrite, a read error alone does not block. The shape must also be
            // registered.
            return CdrMarkResponse.HasExistingMark(item) && IsInRegistry(item, docId, rows);
        }
    }

    /// <summary>Minimal row shape for policy tests (docId + staticId, optional line tag).</summary>
    public struct MarkRowRef
    {
        /// <summary>
        /// default(MarkRowRef) has a null DocId and StaticId 0, which IsSameObject never matches.
        /// </summary>
        private readonly string _docId;
        private readonly int _staticId;
        private readonly string _markGuid;

        public MarkRowRef(string docId, int staticId, string markGuid)
        {
            _docId = docId;
            _staticId = staticId;
            _markGuid = markGuid;
        }

        public string DocId { get { return _docId; } }
        /// <summary>
        /// int here. It widens to long when compared with shape StaticIds.
        /// </summary>
        public int StaticId { get { return _staticId; } }
        public string MarkGuid { get { return _markGuid; } }
    }
}
