/*
 * Holds one selected shape's tag state as filled by TryParseSelectedTags: identity, tag presence
 * and readability flags, tag id and sid, the optional order fields taken from Parsed.Order, and
 * the raw tag text. MarkDuplicatePolicy and HasExistingMark read these flags to decide whether the
 * shape already carries a mark.
 */
using System;
using System.Linq;

namespace LordaFen.CdrUtils
{
    /// <summary>Row from CDR_GetSelectedTags Data.Items[].</summary>
    public sealed class CdrSelectedTagInfo
    {
        public int Index { get; set; }
        public long StaticId { get; set; }
        public string Name { get; set; }

        public bool HasTag { get; set; }
        public bool TagReadable { get; set; }
        public bool ReadError { get; set; }

        public string TagId { get; set; }
        public long TagSid { get; set; }
        public bool TagIsOriginal { get; set; }

        public string TagProductType { get; set; }
        public string TagProductId { get; set; }
        public string TagMaterial { get; set; }
        public string TagMaterialId { get; set; }
        public string TagStoreId { get; set; }
        public double? TagWidth { get; set; }
        public double? TagHeight { get; set; }
        public string TagUnit { get; set; }

        public string RawTag { get; set; }

        /// <summary>
        /// Keyed on ProductType alone: an order that has other fields but an empty ProductType
        /// reports false.
        /// </summary>
        public bool HasOrderPayload
        {
            get { return !string.IsNullOrEmpty(TagProductType); }
        }
    }
}
