using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One line of a design submission: local files, chosen product and material, size and
    /// thumbnail.
    /// </summary>
    public class DesignSubmitLine
    {
        /// <summary>
        /// Width and Height may be null when a line has no size.
        /// </summary>
        public double? Height { get; set; }
        public string LocalImagePath { get; set; }
        public string LocalSourceFilePath { get; set; }
        public string MaterialId { get; set; }
        public string MaterialName { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public string Remark { get; set; }
        public string Unit { get; set; }
        public double? Width { get; set; }
        public string DisplayName { get; set; }
        public string MarkGuid { get; set; }
        public QuoteLinkState MaterialState { get; set; }
        public QuoteLinkState ProductState { get; set; }
        public string RowKey { get; set; }
        public int Seq { get; set; }
        public string SourceLineId { get; set; }
        public string TagStoreId { get; set; }
        /// <summary>
        /// ThumbnailBytes and ThumbnailImage are set separately, and setting one does not fill the
        /// other. ImageBytesConverter.ToBitmapImage turns bytes into an image.
        /// </summary>
        public byte[] ThumbnailBytes { get; set; }
        public BitmapImage ThumbnailImage { get; set; }
    }
}
