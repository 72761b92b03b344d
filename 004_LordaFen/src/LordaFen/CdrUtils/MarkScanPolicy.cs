/*
 * Decides which marks returned by a CorelDRAW document scan may go into the local record registry,
 * and turns scan error codes into messages for the user. IsImportable is the base test.
 * FilterForImport applies it and then drops marks the registry already holds, through
 * MarkDuplicatePolicy, keeping the input order. CountQuotationMarks counts with the same test.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.CdrUtils
{
    public static class MarkScanPolicy
    {
        /// <summary>
        /// 扫描返回的标记是否允许进入本地记录库。
        /// </summary>
        public static bool IsImportable(CdrDocumentTagInfo item)
        {
            // A mark qualifies only with a non-empty Guid, a StaticId of at least 1 and HasOrder
            // set; a null item gives false.
            return item != null &&
                   !string.IsNullOrEmpty(item.Guid) &&
                   item.StaticId > 0 &&
                   item.HasOrder;
        }

        public static bool IsAlreadyInRegistry(CdrDocumentTagInfo item, string docId, IEnumerable<MarkRowRef> rows)
        {
            return item != null && MarkDuplicatePolicy.IsInRegistry(item.Guid, docId, item.StaticId, rows);
        }

        public static List<CdrDocumentTagInfo> FilterForImport(
            IList<CdrDocumentTagInfo> items,
            string docId,
            IEnumerable<MarkRowRef> rows)
        {
            var result = new List<CdrDocumentTagInfo>();
            if (items == null) return result;

            foreach (var item in items)
            {
                if (!IsImportable(item)) continue;
                // The importable test runs first, so the registry lookup only ever sees items that
                // have a Guid and a positive StaticId.
                if (IsAlreadyInRegistry(item, docId, rows)) continue;
                result.Add(item);
            }
            return result;
        }

        public static bool IsCheckedByDefault(CdrDocumentTagInfo item)
        {
            // Only marks with no source order number start out checked; a null item is unchecked.
            return item != null && string.IsNullOrEmpty(item.SourceOrderNo);
        }

        public static int CountQuotationMarks(IList<CdrDocumentTagInfo> items)
        {
            if (items == null) return 0;
            int count = 0;
            foreach (var item in items)
            {
                if (IsImportable(item)) count++;
            }
            return count;
        }

        public static string ErrorText(string errorCode)
        {
            // The cancel code matches regardless of case; any other non-empty code is appended in
            // parentheses, and a null or empty code gives the plain retry text.
            if (string.Equals(errorCode, OssUploadResult.ErrorCdrCancelled, StringComparison.OrdinalIgnoreCase))
                return "已取消扫描本文档";

            if (!string.IsNullOrEmpty(errorCode))
                return "无法读取当前 CDR 文档，请确认文档未关闭后重试（" + errorCode + "）。";

            return "无法读取当前 CDR 文档，请重试。";
        }
    }
}
