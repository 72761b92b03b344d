/*
 * Turns JSON envelopes printed by the CorelDRAW COM helper into typed results for selected tags,
 * document tag scans, exported tagged images and tag writes. Every parser passes the same gate
 * first. Blank or unparsable text returns false with no error code. An explicit IsSuccess of false
 * returns false with ErrorCode, or UNKNOWN if it is absent. A missing item container, or any entry
 * that is not an object, also returns false. Missing fields fall back to defaults rather than
 * failing, and HasExistingMark and HasSequentialIndexes then judge the parsed selected-tag rows.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LordaFen.CdrUtils
{
    /// <summary>
    /// Pure parsers for CorelDRAW COM stdout envelopes. No UI/SilverUtil/COM.
    /// </summary>
    public static class CdrMarkResponse
    {
        /// <summary>
        /// Reads Data.Items into selected-tag rows, one per array entry in order; items stays null
        /// on every false return, so callers never see a partial list.
        /// </summary>
        public static bool TryParseSelectedTags(string envelope, out List<CdrSelectedTagInfo> items, out string errorCode)
        {
            items = null;
            errorCode = null;
            if (string.IsNullOrWhiteSpace(envelope))
                return false;

            JObject root;
            // Any parse exception ends here with errorCode still null, which lets a caller tell
            // malformed output apart from a failure the helper reported.
            try { root = JObject.Parse(envelope); }
            catch { return false; }

            // Only an explicit false fails; a missing or null IsSuccess counts as success and
            // parsing continues to Data.
            bool fail = (bool?)root["IsSuccess"] == false;
            if (fail)
            {
                errorCode = (string)root["ErrorCode"] ?? "UNKNOWN";
                return false;
            }

            var data = (root["Data"] as JObject)?["Items"] as JArray;
            if (data == null) return false;

            var list = new List<CdrSelectedTagInfo>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                var o = data[i] as JObject;
                // A single non-object entry aborts the whole parse instead of skipping that row.
                if (o == null) return false;
                // Index falls back to the 1-based position, so a third entry without Index gets 3;
                // missing ids become 0 and missing flags false.
                var info = new CdrSelectedTagInfo
                {
                    Index = (int?)o["Index"] ?? i + 1,
                    StaticId = (long?)o["StaticId"] ?? 0L,
                    Name = (string)o["Name"],
                    HasTag = (bool?)o["HasTag"] ?? false,
                    TagReadable = (bool?)o["TagReadable"] ?? false,
                    ReadError = (bool?)o["ReadError"] ?? false,
                    TagId = (string)o["TagId"],
                    TagSid = (long?)o["TagSid"] ?? 0L,
                    TagIsOriginal = (bool?)o["TagIsOriginal"] ?? false,
                    RawTag = (string)o["RawTag"],
                };

                var parsed = (o["Parsed"] as JObject);
                if (parsed != null)
                {
                    // Values inside Parsed override the top-level TagId and TagSid only when
                    // present; the order fields stay null when Parsed has no Order object.
                    info.TagId = (string)parsed["TagId"] ?? info.TagId;
                    info.TagSid = (long?)parsed["Sid"] ?? info.TagSid;
                    var ord = parsed["Order"] as JObject;
                    info.TagProductType = (string)ord?["ProductType"];
                    info.TagProductId = (string)ord?["ProductId"];
                    info.TagMaterial = (string)ord?["Material"];
                    info.TagMaterialId = (string)ord?["MaterialId"];
                    info.TagStoreId = (string)ord?["StoreId"];
                    info.TagWidth = (double?)ord?["Width"];
                    info.TagHeight = (double?)ord?["Height"];
                    info.TagUnit = (string)ord?["Unit"];
                }
                list.Add(info);
            }
            items = list;
            return true;
        }

        /// <summary>
        /// Builds a scan from Data.Items plus an optional Data.Document block, returning false
        /// without a scan when Items is missing.
        /// </summary>
        public static bool TryParseDocumentTags(string envelope, out CdrDocumentTagScan scan, out string errorCode)
        {
            scan = null;
            errorCode = null;
            if (string.IsNullOrWhiteSpace(envelope))
                return false;
            JObject root;
            try { root = JObject.Parse(envelope); }
            catch { return false; }

            bool fail = (bool?)root["IsSuccess"] == false;
            if (fail)
            {
                errorCode = (string)root["ErrorCode"] ?? "UNKNOWN";
                return false;
            }

            var data = root["Data"] as JObject;
            var items = (data?["Items"] as JArray);
            if (items == null) return false;

            var result = new CdrDocumentTagScan();
            var doc = data?["Document"] as JObject;
            // Without a Document object the ids and paths stay null and PageCount and ActivePage
            // stay 0, yet the scan still succeeds.
            if (doc != null)
            {
                result.DocId = (string)doc["DocId"];
                result.FileName = (string)doc["FileName"];
                result.FilePath = (string)doc["FilePath"];
                result.FullFileName = (string)doc["FullFileName"];
                result.PageCount = (int?)doc["PageCount"] ?? 0;
                result.ActivePage = (int?)doc["ActivePage"] ?? 0;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var o = items[i] as JObject;
                if (o == null) return false;
                var info = new CdrDocumentTagInfo
                {
                    PageIndex = (int?)o["PageIndex"] ?? 0,
                    Guid = (string)o["Guid"],
                    StaticId = (long?)o["StaticId"] ?? 0L,
                    Name = (string)o["Name"],
                    WidthMm = (double?)o["WidthMm"],
                    HeightMm = (double?)o["HeightMm"],
                };

                var parsed = o["Parsed"] as JObject;
                if (parsed != null)
                {
                    var ord = parsed["Order"] as JObject;
                    if (ord != null)
                    {
                        // HasOrder becomes true whenever Parsed.Order is an object, even if every
                        // order field inside it is null.
                        info.HasOrder = true;
                        info.TagProductType = (string)ord["ProductType"];
                        info.TagProductId = (string)ord["ProductId"];
                        info.TagMaterial = (string)ord["Material"];
                        info.TagMaterialId = (string)ord["MaterialId"];
                        info.TagStoreId = (string)ord["StoreId"];
                        info.OrderWidth = (double?)ord["Width"];
                        info.OrderHeight = (double?)ord["Height"];
                        info.OrderUnit = (string)ord["Unit"];
                    }
                    // Crm is read independently of Order, so a row can carry source order data
                    // without order fields, or the reverse.
                    var crm = parsed["Crm"] as JObject;
                    if (crm != null)
                    {
                        info.SourceOrderNo = (string)crm["OrderNo"];
                        info.SourceLineId = (string)crm["LineId"];
                    }
                }
                result.Items.Add(info);
            }
            scan = result;
            return true;
        }

        /// <summary>
        /// Reads exported-image results; a missing Ok reads as false, and the entry's ErrorCode
        /// field is stored as Error.
        /// </summary>
        public static bool TryParseTaggedImages(string envelope, out List<CdrTaggedImageItem> items, out string errorCode)
        {
            items = null;
            errorCode = null;
            if (string.IsNullOrWhiteSpace(envelope))
                return false;

            JObject root;
            try { root = JObject.Parse(envelope); }
            catch { return false; }

            bool fail = (bool?)root["IsSuccess"] == false;
            if (fail)
            {
                errorCode = (string)root["ErrorCode"] ?? "UNKNOWN";
                return false;
            }

            var array = (root["Data"] as JObject)?["Items"] as JArray;
            if (array == null) return false;

            var list = new List<CdrTaggedImageItem>(array.Count);
            for (int i = 0; i < array.Count; i++)
            {
                var o = array[i] as JObject;
                if (o == null) return false;
                list.Add(new CdrTaggedImageItem
                {
                    Guid = (string)o["Guid"],
                    FilePath = (string)o["FilePath"],
                    Ok = (bool?)o["Ok"] ?? false,
                    Error = (string)o["ErrorCode"],
                });
            }
            items = list;
            return true;
        }

        /// <summary>Tag row counts as an existing mark (read problem or otherwise).</summary>
        public static bool HasExistingMark(CdrSelectedTagInfo item)
        {
            // Checked in this order: a read error always counts as a mark, even without HasTag. A
            // present but unreadable tag counts too. A readable tag counts only when
            // TagIsOriginal, so HasTag true, TagReadable true and TagIsOriginal false gives false.
            if (item == null) return false;
            if (item.ReadError) return true;
            if (!item.HasTag) return false;
            if (!item.TagReadable) return true;
            return item.TagIsOriginal;
        }

        /// <summary>
        /// True only when the count matches and the indexes run 1 to n in list order; with
        /// expectedCount 2, indexes 1,3 or 2,1 give false.
        /// </summary>
        public static bool HasSequentialIndexes(IList<CdrSelectedTagInfo> items, int expectedCount)
        {
            if (items == null || items.Count != expectedCount) return false;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Index != i + 1) return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the other parsers, result is never null. On a reported failure it carries
        /// ErrorCode and Detail with Success false, and on malformed input it stays empty.
        /// </summary>
        public static bool TryParseTagWrite(string envelope, out CdrTagWriteResult result)
        {
            result = new CdrTagWriteResult();
            if (string.IsNullOrWhiteSpace(envelope))
                return false;

            JObject root;
            try { root = JObject.Parse(envelope); }
            catch { return false; }

            bool fail = (bool?)root["IsSuccess"] == false;
            if (fail)
            {
                result.ErrorCode = (string)root["ErrorCode"] ?? "UNKNOWN";
                result.Detail = (string)root["Detail"];
                return false;
            }

            var data = root["Data"] as JObject;
            if (data == null) return false;
            // Accepts either a Data.Items array or a single write described directly on Data with
            // a Guid. An empty array still succeeds with no items.
            var items = data["Items"] as JArray;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var o = items[i] as JObject;
                    if (o == null) return false;
                    result.Items.Add(new CdrTagWriteItem
                    {
                        Index = (int?)o["Index"] ?? i + 1,
                        Guid = (string)o["Guid"],
                        StaticId = (long?)o["StaticId"] ?? 0L,
                        ShapeName = (string)o["ShapeName"],
                    });
                }
            }
            else if (data["Guid"] != null)
            {
                // The single-object form defaults Index to 1 because it describes exactly one
                // write.
                result.Items.Add(new CdrTagWriteItem
                {
                    Index = (int?)data["Index"] ?? 1,
                    Guid = (string)data["Guid"],
                    StaticId = (long?)data["StaticId"] ?? 0L,
                    ShapeName = (string)data["ShapeName"],
                });
            }
            else
                return false;

            // Success is set only here, after Data was read, so a false return always leaves it
            // false.
            result.Success = true;
            return true;
        }
    }
}
