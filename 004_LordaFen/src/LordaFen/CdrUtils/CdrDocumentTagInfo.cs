using System;
using System.Linq;

namespace LordaFen.CdrUtils
{
    /// <summary>One row from CDR_CollectDocumentTags Data.Items[].</summary>
    public sealed class CdrDocumentTagInfo
    {
        public int PageIndex { get; set; }
        public string Guid { get; set; }
        public long StaticId { get; set; }
        public string Name { get; set; }
        public double? WidthMm { get; set; }
        public double? HeightMm { get; set; }

        /// <summary>
        /// The Tag* and Order* fields are filled only when HasOrder is true.
        /// </summary>
        public bool HasOrder { get; set; }
        public string TagProductType { get; set; }
        public string TagProductId { get; set; }
        public string TagMaterial { get; set; }
        public string TagMaterialId { get; set; }
        public string TagStoreId { get; set; }
        public double? OrderWidth { get; set; }
        public double? OrderHeight { get; set; }
        public string OrderUnit { get; set; }

        /// <summary>
        /// These come from the Crm block and are set whether or not HasOrder is.
        /// </summary>
        public string SourceOrderNo { get; set; }
        public string SourceLineId { get; set; }

        /// <summary>
        /// The file the mark's preview was exported to, set after the scan; the preview bytes are
        /// keyed by it.
        /// </summary>
        public string SourcePath { get; set; }
    }
}
