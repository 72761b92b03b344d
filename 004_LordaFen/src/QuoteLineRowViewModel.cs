/*
 * Represents one bindable quote row with identity, thumbnail, product and material names, link
 * states, size, quantity and source order. Each setter raises PropertyChanged for its own property
 * and for every read-only property derived from it, such as InfoLine, SizeDisplay, SourceDisplay
 * and the link flags, so bindings stay current without recomputing anything by hand. Plain
 * auto-properties such as RowKey and the exported image paths raise no notifications at all.
 */
using DrareriaShared.UI.Models;
using GalaSoft.MvvmLight;
using System;
using System.Windows.Media.Imaging;

/// <summary>
/// Notifying setters raise PropertyChanged on every assignment; DisplayIndex is the only one that
/// skips an unchanged value.
/// </summary>
internal sealed class QuoteLineRowViewModel : ViewModelBase
{
    // ---------------- 身份 ----------------

    private string _markGuid;
    public string MarkGuid
    {
        get => _markGuid;
        set { _markGuid = value; RaisePropertyChanged(nameof(MarkGuid)); }
    }

    /// <summary>
    /// RowKey, IsExportRow and the auto-properties below do not notify, so changing them after the
    /// row is bound will not refresh the view, and that includes CanLocate.
    /// </summary>
    public string RowKey { get; set; }

    public bool IsExportRow { get; set; }

    /// <summary>左侧列表可定位行；整单导出 CDR 行不可源定位</summary>
    public bool CanLocate => !IsExportRow;

    /// <summary>
    /// Each exported image path has a matching IsTemp flag. This class only stores the pairs and
    /// never reads or deletes the files.
    /// </summary>
    public string ExportedImagePath { get; set; }
    public string ExportedLineImagePath { get; set; }
    public bool ExportedImageIsTemp { get; set; }
    public bool ExportedLineImageIsTemp { get; set; }

    private int _displayIndex;
    public int DisplayIndex
    {
        get => _displayIndex;
        // The equality check avoids a redundant notification when the list renumbers rows that
        // keep the same index.
        set { if (_displayIndex == value) return; _displayIndex = value; RaisePropertyChanged(nameof(DisplayIndex)); }
    }

    private byte[] _thumbnailBytes;
    public byte[] ThumbnailBytes
    {
        get => _thumbnailBytes;
        // The bytes are stored and announced first, then HasThumbnail is announced, and then
        // ThumbnailImage is rebuilt, which raises its own notification.
        set
        {
            _thumbnailBytes = value;
            RaisePropertyChanged(nameof(ThumbnailBytes));
            RaisePropertyChanged(nameof(HasThumbnail));
            ThumbnailImage = ImageBytesConverter.ToBitmapImage(value);
        }
    }

    /// <summary>
    /// The test is for null only, so an empty array still counts as having a thumbnail.
    /// </summary>
    public bool HasThumbnail => ThumbnailBytes != null;

    private BitmapImage _thumbnailImage;
    public BitmapImage ThumbnailImage
    {
        get => _thumbnailImage;
        // Private setter: ThumbnailImage changes only as a side effect of assigning
        // ThumbnailBytes.
        private set { _thumbnailImage = value; RaisePropertyChanged(nameof(ThumbnailImage)); }
    }

    // ---------------- 商品/材料 ----------------

    public string ProductId { get; set; }
    /// <summary>
    /// The product and material ids and names are stored here without notification; display text
    /// comes from ProductType and Material instead.
    /// </summary>
    public string ProductName { get; set; }
    public string MaterialId { get; set; }
    public string MaterialName { get; set; }
    public string TagStoreId { get; set; }

    // ---------------- 关联状态 ----------------

    private QuoteLinkState _productState;
    public QuoteLinkState ProductState
    {
        get => _productState;
        // A change to either state refreshes all seven link flags, including the flags for the
        // other side.
        set
        {
            _productState = value;
            RaisePropertyChanged(nameof(ProductState));
            NotifyLinkStateChanged();
        }
    }

    private QuoteLinkState _materialState;
    public QuoteLinkState MaterialState
    {
        get => _materialState;
        set
        {
            _materialState = value;
            RaisePropertyChanged(nameof(MaterialState));
            NotifyLinkStateChanged();
        }
    }

    /// <summary>
    /// Unlinked means exactly Manual, and Inactive is tested separately. HasInactiveLink is true
    /// when either the product or the material link is Inactive.
    /// </summary>
    public bool IsProductLinked => QuoteLinkStates.IsLinked(ProductState);
    public bool IsMaterialLinked => QuoteLinkStates.IsLinked(MaterialState);
    public bool IsProductUnlinked => ProductState == QuoteLinkState.Manual;
    public bool IsMaterialUnlinked => MaterialState == QuoteLinkState.Manual;
    public bool IsProductInactive => ProductState == QuoteLinkState.Inactive;
    public bool IsMaterialInactive => MaterialState == QuoteLinkState.Inactive;
    public bool HasInactiveLink => IsProductInactive || IsMaterialInactive;

    /// <summary>
    /// Raising all flags together keeps HasInactiveLink consistent with both states without
    /// tracking which side changed.
    /// </summary>
    private void NotifyLinkStateChanged()
    {
        RaisePropertyChanged(nameof(IsProductLinked));
        RaisePropertyChanged(nameof(IsMaterialLinked));
        RaisePropertyChanged(nameof(IsProductUnlinked));
        RaisePropertyChanged(nameof(IsMaterialUnlinked));
        RaisePropertyChanged(nameof(IsProductInactive));
        RaisePropertyChanged(nameof(IsMaterialInactive));
        RaisePropertyChanged(nameof(HasInactiveLink));
    }

    private string _productType;
    public string ProductType
    {
        get => _productType;
        // ProductType feeds ProductDisplay, IsProductUnset and InfoLine, so all three are
        // refreshed with it.
        set
        {
            _productType = value;
            RaisePropertyChanged(nameof(ProductType));
            RaisePropertyChanged(nameof(ProductDisplay));
            RaisePropertyChanged(nameof(IsProductUnset));
            RaisePropertyChanged(nameof(InfoLine));
        }
    }

    private string _material;
    public string Material
    {
        get => _material;
        // Material mirrors ProductType, refreshing MaterialDisplay, IsMaterialUnset and InfoLine.
        set
        {
            _material = value;
            RaisePropertyChanged(nameof(Material));
            RaisePropertyChanged(nameof(MaterialDisplay));
            RaisePropertyChanged(nameof(IsMaterialUnset));
            RaisePropertyChanged(nameof(InfoLine));
        }
    }

    /// <summary>查询界面直接显示的商品名：手填或空。</summary>
    public string ProductDisplay =>
        string.IsNullOrWhiteSpace(ProductType) ? CoreInvokeRunTimeUtil.Texts.token_HOLD7hHeb : ProductType;

    /// <summary>查询界面直接显示的材料名：手填或空。</summary>
    public string MaterialDisplay =>
        string.IsNullOrWhiteSpace(Material) ? CoreInvokeRunTimeUtil.Texts.token_HOLD7hHeb : Material;

    /// <summary>
    /// Whitespace-only text counts as unset, matching the placeholder used by ProductDisplay. For
    /// example, "  " reports unset and shows the placeholder text.
    /// </summary>
    public bool IsProductUnset => string.IsNullOrWhiteSpace(ProductType);
    public bool IsMaterialUnset => string.IsNullOrWhiteSpace(Material);

    // ---------------- 尺寸/单位 ----------------

    private double? _width;
    public double? Width
    {
        get => _width;
        // Width may be null. SizeDisplay is refreshed because it is formatted from Width, Height
        // and Unit.
        set { _width = value; RaisePropertyChanged(nameof(Width)); RaisePropertyChanged(nameof(SizeDisplay)); }
    }

    private double? _height;
    public double? Height
    {
        get => _height;
        set { _height = value; RaisePropertyChanged(nameof(Height)); RaisePropertyChanged(nameof(SizeDisplay)); }
    }

    /// <summary>
    /// The unit starts with a StringTable text, so a new row has a unit before one is assigned.
    /// </summary>
    private string _unit = StringTable.Get(-533177204);
    public string Unit
    {
        get => _unit;
        set { _unit = value; RaisePropertyChanged(nameof(Unit)); RaisePropertyChanged(nameof(SizeDisplay)); }
    }

    /// <summary>
    /// Quantity starts at 1. InfoLine adds its quantity suffix only when Quantity is above 1, so 1,
    /// 0 or a negative value add nothing. With product "A", material "B" and quantity 3, InfoLine
    /// is "A / B" followed by the formatted text for 3.
    /// </summary>
    private int _quantity = 1;
    public int Quantity
    {
        get => _quantity;
        set { _quantity = value; RaisePropertyChanged(nameof(Quantity)); RaisePropertyChanged(nameof(InfoLine)); }
    }

    // ---------------- 杂项 ----------------

    private string _remark;
    public string Remark
    {
        get => _remark;
        // Remark and the document and page fields below only notify for themselves; no derived
        // property reads them.
        set { _remark = value; RaisePropertyChanged(nameof(Remark)); }
    }

    private string _documentPath;
    public string DocumentPath
    {
        get => _documentPath;
        set { _documentPath = value; RaisePropertyChanged(nameof(DocumentPath)); }
    }

    private string _docId;
    public string DocId
    {
        get => _docId;
        set { _docId = value; RaisePropertyChanged(nameof(DocId)); }
    }

    private int _pageIndex;
    public int PageIndex
    {
        get => _pageIndex;
        set { _pageIndex = value; RaisePropertyChanged(nameof(PageIndex)); }
    }

    private int _staticId;
    public int StaticId
    {
        get => _staticId;
        set { _staticId = value; RaisePropertyChanged(nameof(StaticId)); }
    }

    private DateTime _createdAt;
    public DateTime CreatedAt
    {
        get => _createdAt;
        set { _createdAt = value; RaisePropertyChanged(nameof(CreatedAt)); }
    }

    private string _sourceOrderNo;
    public string SourceOrderNo
    {
        get => _sourceOrderNo;
        // The order number drives both HasSourceOrder and SourceDisplay, so both are refreshed.
        set
        {
            _sourceOrderNo = value;
            RaisePropertyChanged(nameof(SourceOrderNo));
            RaisePropertyChanged(nameof(HasSourceOrder));
            RaisePropertyChanged(nameof(SourceDisplay));
        }
    }

    private string _sourceLineId;
    public string SourceLineId
    {
        get => _sourceLineId;
        // Setting the line id refreshes the same two derived properties as the order number.
        set
        {
            _sourceLineId = value;
            RaisePropertyChanged(nameof(SourceLineId));
            RaisePropertyChanged(nameof(HasSourceOrder));
            RaisePropertyChanged(nameof(SourceDisplay));
        }
    }

    /// <summary>
    /// IsNullOrEmpty, not IsNullOrWhiteSpace, is used here, so an order number of " " still counts
    /// as present. SourceDisplay is then the StringTable prefix plus the number; otherwise it is
    /// empty.
    /// </summary>
    public bool HasSourceOrder => !string.IsNullOrEmpty(SourceOrderNo);
    public string SourceDisplay => HasSourceOrder ? StringTable.Get(-533107320) + SourceOrderNo : string.Empty;

    // ---------------- 只读合成字段 ----------------

    public string InfoLine =>
        ProductDisplay + " / " + MaterialDisplay +
        (Quantity > 1 ? string.Format(CoreInvokeRunTimeUtil.Texts.token_HOLD7k8HL, Quantity) : string.Empty);

    /// <summary>
    /// Computed on each read. The Width, Height and Unit setters raise its change notification.
    /// </summary>
    public string SizeDisplay => QuoteSize.Format(Width, Height, Unit);
}
