/*
 * Wraps one CdrDocumentTagInfo for a checkable list: the DTO stays read-only in Info, IsChecked
 * starts from MarkScanPolicy and is then toggled by the UI, and the remaining properties turn DTO
 * fields into display text and a thumbnail image.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using LordaFen.CdrUtils;
using LordaFen.Common;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;

/// <summary>
/// 单个 CDR 标记迭代项：包装 Shared 的 DTO 加 UI 选中态。
/// </summary>
internal sealed class ScanTagItem : ObservableObject
{
    /// <summary>
    /// The optional thumbnail goes through the private setter, so ThumbnailImage is built here
    /// once.
    /// </summary>
    public ScanTagItem(CdrDocumentTagInfo info, byte[] thumbnailBytes = null)
    {
        Info = info;
        IsChecked = MarkScanPolicy.IsCheckedByDefault(info);
        ThumbnailBytes = thumbnailBytes;
    }

    public CdrDocumentTagInfo Info { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    private bool _isChecked;

    public byte[] ThumbnailBytes
    {
        get => _thumbnailBytes;
        private set
        {
            _thumbnailBytes = value;
            // The image is rebuilt on every byte change, before the bytes and HasThumbnail
            // notifications are raised, so bindings never see new bytes with an old image.
            ThumbnailImage = ImageBytesConverter.ToBitmapImage(value);
            RaisePropertyChanged(nameof(ThumbnailBytes));
            RaisePropertyChanged(nameof(HasThumbnail));
        }
    }

    private byte[] _thumbnailBytes;
    /// <summary>
    /// False for both null and zero-length arrays.
    /// </summary>
    public bool HasThumbnail => _thumbnailBytes != null && _thumbnailBytes.Length > 0;

    public System.Windows.Media.Imaging.BitmapImage ThumbnailImage
    {
        get => _thumbnailImage;
        private set
        {
            _thumbnailImage = value;
            RaisePropertyChanged(nameof(ThumbnailImage));
        }
    }

    private System.Windows.Media.Imaging.BitmapImage _thumbnailImage;
    public int PageIndex => Info.PageIndex;

    public string ProductText
    {
        get
        {
            // Empty or null parts become "-", e.g. type "Label" with no material gives "Label/-".
            string type = string.IsNullOrEmpty(Info.TagProductType) ? "-" : Info.TagProductType;
            string material = string.IsNullOrEmpty(Info.TagMaterial) ? "-" : Info.TagMaterial;
            return type + "/" + material;
        }
    }

    public string SizeText
    {
        get
        {
            // Order size wins when both order dimensions exist, using OrderUnit or "mm" when that
            // is null; otherwise both millimetre dimensions are needed, and a pair with one
            // missing value is skipped.
            if (Info.OrderWidth.HasValue && Info.OrderHeight.HasValue)
                return QuoteSize.Format(Info.OrderWidth, Info.OrderHeight, Info.OrderUnit ?? "mm");
            if (Info.WidthMm.HasValue && Info.HeightMm.HasValue)
                return QuoteSize.Format(Info.WidthMm, Info.HeightMm, "mm");
            return "-";
        }
    }

    public string ShapeName => Info.Name ?? string.Empty;

    public string SourceOrderText => string.IsNullOrEmpty(Info.SourceOrderNo)
        ? string.Empty
        : "← " + Info.SourceOrderNo;
}
