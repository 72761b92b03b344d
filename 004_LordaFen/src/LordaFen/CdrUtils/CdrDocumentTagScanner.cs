/*
 * Plain data holders for a tag scan of a document. The scan records the document's id, name,
 * paths, page count and active page. Each CdrDocumentTagInfo records one item's page, identifiers,
 * size, tag fields and order fields.
 */
using System;
using System.Collections.Generic;
using DrareriaCdrConvert;

namespace LordaFen.CdrUtils
{
    public sealed class CdrDocumentTagInfo
    {
        public int PageIndex { get; set; }
        public string Guid { get; set; }
        public long StaticId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Size and order values are nullable, so a value that was not read stays null rather than
        /// 0.
        /// </summary>
        public double? WidthMm { get; set; }
        public double? HeightMm { get; set; }
        public bool HasOrder { get; set; }
        public string TagProductType { get; set; }
        public string TagProductId { get; set; }
        public string TagMaterial { get; set; }
        public string TagMaterialId { get; set; }
        public string TagStoreId { get; set; }
        public double? OrderWidth { get; set; }
        public double? OrderHeight { get; set; }
        public string OrderUnit { get; set; }
        public string SourceOrderNo { get; set; }
        public string SourceLineId { get; set; }
    }

    public sealed class CdrDocumentTagScan
    {
        public string DocId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FullFileName { get; set; }
        public int PageCount { get; set; }
        public int ActivePage { get; set; }
        /// <summary>
        /// Read-only and created up front, so Items is never null and is filled by adding entries.
        /// </summary>
        public List<CdrDocumentTagInfo> Items { get; } = new List<CdrDocumentTagInfo>();
    }
}
