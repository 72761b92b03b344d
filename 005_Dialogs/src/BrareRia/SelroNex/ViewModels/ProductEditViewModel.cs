/*
 * Backs a dialog that edits one order line: it holds product, material, size, unit, quantity,
 * price, image and linked-file fields as bindable values, and BuildLine turns them back into an
 * OrderLineModel. The expected order is LoadOptions and ApplyPriceBookSet first, then LoadLine,
 * then user edits, then TryConfirm, and BuildLine last. Changes to product, material, size, unit
 * or quantity feed RefreshReferencePrice, which looks up a price book, computes a reference price
 * and writes it in when the price is not manual. The suppress flags stop setters from reacting
 * while the code writes fields itself. PriceSource records where the shown unit price came from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 出货单「编辑单品」弹窗的 ViewModel。
    /// </summary>
    internal sealed class ProductEditViewModel : BindableBase
    {
        /// <summary>
        /// Default title; LoadLine sets the same text again, so a reused instance shows it too.
        /// </summary>
        private string title = "编辑单品";
        private bool canEditPricing = true;
        private bool canViewFinancial = true;
        private ObservableCollection<Product> productOptions = new ObservableCollection<Product>();
        private ObservableCollection<Material> materialOptions = new ObservableCollection<Material>();
        private ObservableCollection<string> unitOptions = new ObservableCollection<string>();
        private Product selectedProduct;
        private string customProductName;
        private Material selectedMaterial;
        private string materialName;
        /// <summary>
        /// Price, quantity and amount are kept as the raw text the user typed; they are parsed on
        /// demand, and BuildLine turns unparsable text into 0.
        /// </summary>
        private string unitPrice = "";
        private string quantity = "1";
        private string amount = "";
        private string width;
        private string height;
        /// <summary>
        /// The starting unit is "mm"; the Unit setter reads the old value to convert the shown
        /// sizes, so this initial value is the unit that the first change converts from.
        /// </summary>
        private string unit = "mm";
        private string remark;
        /// <summary>
        /// Set true for both Auto and Default sources and false for Manual or None, so on its own
        /// it cannot tell a price-book price from a product default.
        /// </summary>
        private bool isDefaultPrice;
        /// <summary>
        /// This list is replaced in place by ApplyPriceBookSet and UpdatePriceBooksSnapshot, and
        /// null entries are dropped on the way in. It is the only input RefreshReferencePrice
        /// passes to PriceBookLookup.Resolve.
        /// </summary>
        private readonly List<PriceBook> priceBooks = new List<PriceBook>();
        private bool canAutoPrice;
        private bool canConfigurePriceBook;
        private bool priceBooksLoadFailed;
        /// <summary>
        /// Stored and exposed through PriceBooksChanged; the code here only keeps it.
        /// </summary>
        private Action priceBooksChanged;
        private PriceSource priceSource = PriceSource.Manual;
        /// <summary>
        /// The last QuotePriceCalculator result. It is null when pricing is not allowed, the books
        /// failed to load, no book matched, or the quantity is not a positive integer.
        /// </summary>
        private QuotePriceResult referencePrice;
        /// <summary>
        /// The book behind referencePrice; PriceDialogDetail needs it for the tier line and the
        /// minimum-charge amount.
        /// </summary>
        private PriceBook currentPriceBook;
        /// <summary>
        /// The status of the last lookup. It is forced to NoBook when pricing is off or loading
        /// failed, so the labels fall back to the no-book wording in those cases.
        /// </summary>
        private PriceBookLookupStatus priceLookupStatus;
        private string priceRecommendationReason;
        /// <summary>
        /// While true, the UnitPrice setter only stores the text: it does not switch to a manual
        /// price or recompute the amount. Programmatic price writes wrap themselves in this flag.
        /// </summary>
        private bool suppressPriceRecalculation;
        /// <summary>
        /// While true, the Width and Height setters skip the price refresh and ConvertDimensions
        /// returns at once. This lets a batch of size writes end in one refresh instead of one per
        /// field.
        /// </summary>
        private bool suppressDimensionConversion;
        /// <summary>
        /// True only inside LoadLine. It stops the SelectedProduct setter from applying the
        /// product's default sizes and price over the values the saved line carries.
        /// </summary>
        private bool loadingProduct;
        /// <summary>
        /// These are true when the loaded line had a product or material id that is not among the
        /// current options. RefreshReferencePrice then sends the saved id instead of null, and the
        /// lookup is told the name is off-list.
        /// </summary>
        private bool customProductNameMissingFromOptions;
        private bool customMaterialNameMissingFromOptions;
        /// <summary>
        /// These ids are captured by LoadLine and used only while the matching missing-from-options
        /// flag is set.
        /// </summary>
        private string savedProductId;
        private string theSavedMaterialId;
        /// <summary>
        /// When thumbnailUrl is set it takes priority in ImageSource. Picking or clearing a local
        /// image drops the thumbnail.
        /// </summary>
        private string imagePath;
        private string thumbnailUrl;
        /// <summary>
        /// Read-only and rebuilt in place. After the constructor and after RefreshLinkChoices,
        /// index 0 is the "no link" entry with a null attachment.
        /// </summary>
        private readonly ObservableCollection<LinkChoice> linkChoices = new ObservableCollection<LinkChoice>();
        private LinkChoice selectedLinkChoice;

        /// <summary>
        /// 当前选中的链接附件。
        ///
        /// 它只缓存附件本身。只有生成明细时才把它转换为
        /// <see cref="OrderLineModel.LinkedAttachmentId"/>。
        /// </summary>
        public OrderAttachment SelectedAttachment => SelectedLinkChoice?.GetAttachment();

        private readonly DelegateCommand pickImageCommand;
        private readonly DelegateCommand clearImageCommand;
        private readonly DelegateCommand<string> dropImageCommand;
        private readonly DelegateCommand pickLinkedCommand;
        private readonly DelegateCommand clearProductCommand;
        private readonly DelegateCommand clearMaterialCommand;
        private ISelroNexService service;
        private ISelroNexFileUploadService uploadService;
        /// <summary>
        /// Upload needs all four values: service, upload service, target id and target type. If any
        /// one is missing, PickAndUploadAttachmentAsync only registers the local path.
        /// </summary>
        private string uploadTargetId;
        private string uploadTargetType;
        private bool isConfirmed;
        /// <summary>
        /// Collects file paths picked while no upload context was set. GetPendingFilePaths hands
        /// out this same list.
        /// </summary>
        private readonly List<string> tempFiles = new List<string>();

        public ProductEditViewModel()
        {
            // The "no link" choice is built first and selected, so SelectedAttachment starts out
            // null.
            LinkChoice noLinkChoice = new LinkChoice { DisplayName = "不登记链接" };
            noLinkChoice.SetAttachment(null);
            LinkChoices.Add(noLinkChoice);
            SelectedLinkChoice = LinkChoices[0];
            // The commands wrap private handlers with no CanExecute predicate, so they are always
            // enabled.
            pickImageCommand = new DelegateCommand(PickImage);
            dropImageCommand = new DelegateCommand<string>(DropImage);
            clearImageCommand = new DelegateCommand(ClearImage);
            pickLinkedCommand = new DelegateCommand(PickLinkedAttachment);
            clearProductCommand = new DelegateCommand(ClearSelectedProduct);
            clearMaterialCommand = new DelegateCommand(ClearSelectedMaterial);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        /// <summary>当前用户是否允许调整价格字段。</summary>
        public bool CanEditPricing
        {
            get => canEditPricing;
            set => SetProperty(ref canEditPricing, value);
        }

        /// <summary>当前用户是否能查看价格与金额等财务信息。</summary>
        public bool CanViewFinancial
        {
            get => canViewFinancial;
            set => SetProperty(ref canViewFinancial, value);
        }

        public ObservableCollection<Product> ProductOptions
        {
            get => productOptions;
            set => SetProperty(ref productOptions, value);
        }

        public ObservableCollection<Material> MaterialOptions
        {
            get => materialOptions;
            set => SetProperty(ref materialOptions, value);
        }

        public ObservableCollection<string> UnitOptions
        {
            get => unitOptions;
            set => SetProperty(ref unitOptions, value);
        }

        public Product SelectedProduct
        {
            get => selectedProduct;
            set
            {
                // SetProperty returns false for the same instance, so reselecting the current
                // product resets nothing.
                if (SetProperty(ref selectedProduct, value))
                {
                    if (value != null)
                    {
                        // selectedProduct is already assigned at this point, so the
                        // CustomProductName setter sees a matching name and does not clear the
                        // selection it was just given.
                        CustomProductName = value.Name;
                    }
                    // Outside LoadLine, each product change resets sizes to the product defaults
                    // and the price source to None, then refreshes the price.
                    if (!loadingProduct)
                    {
                        ApplyDefaultsForSelectedProduct();
                    }

                    RaisePropertyChanged(nameof(HasSelectedProduct));
                }
            }
        }

        public string CustomProductName
        {
            get => customProductName;
            set
            {
                // If the text did not change, nothing else runs, including the HasProductName
                // notification.
                if (!SetProperty(ref customProductName, value))
                {
                    return;
                }

                // 用户改名后清除下拉中已选的产品。
                if (SelectedProduct != null && value != SelectedProduct.Name)
                {
                    // This re-enters the SelectedProduct setter, which calls
                    // ApplyDefaultsForSelectedProduct with no product. That keeps the sizes, sets
                    // the source to None and refreshes, so the clears below run after one refresh
                    // has already happened.
                    SelectedProduct = null;
                    // suppressDimensionConversion is false here, so each of these writes refreshes
                    // the price again if the current source is Auto or Default.
                    Width = string.Empty;
                    Height = string.Empty;
                    customProductNameMissingFromOptions = false;
                    PriceSource = PriceSource.None;
                    IsDefaultPrice = false;
                    RefreshReferencePrice();
                    RaisePropertyChanged(nameof(HasSelectedProduct));
                }
                RaisePropertyChanged(nameof(HasProductName));
            }
        }

        public Material SelectedMaterial
        {
            get => selectedMaterial;
            // The setter is private, so a material is only selected through SelectMaterial,
            // ClearSelectedMaterial and LoadLine. Typing into MaterialName leaves the selection in
            // place, and while it is set its Name wins in pricing and BuildLine.
            private set
            {
                if (SetProperty(ref selectedMaterial, value))
                {
                    RaisePropertyChanged(nameof(HasSelectedMaterial));
                }
            }
        }

        public bool HasSelectedMaterial => SelectedMaterial != null;

        public string MaterialName
        {
            get => materialName;
            set => SetProperty(ref materialName, value);
        }

        public string UnitPrice
        {
            get => unitPrice;
            set
            {
                if (!SetProperty(ref unitPrice, value))
                {
                    return;
                }

                // Code that writes a computed price sets the suppress flag, so only a user's edit
                // reaches the lines below.
                if (suppressPriceRecalculation)
                {
                    return;
                }

                // 手改单价视为手动价；自动/默认价由核价流程在抑制标记下写入。
                IsDefaultPrice = false;
                PriceSource = PriceSource.Manual;
                SyncAmount();
            }
        }

        public string Quantity
        {
            get => quantity;
            set
            {
                if (!SetProperty(ref quantity, value))
                {
                    return;
                }

                int consultedQuantity;
                // Blank, unparsable, zero or negative quantities leave the amount and the
                // reference price as they were until a valid number is entered.
                if (!int.TryParse((value ?? string.Empty).Trim(), out consultedQuantity) || consultedQuantity <= 0)
                {
                    return;
                }
                // A computed price is quoted again, since tiers can change the unit price with
                // quantity. A manual price is only multiplied again by SyncAmount.
                if (PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default)
                {
                    RefreshReferencePrice();
                    return;
                }

                SyncAmount();
            }
        }

        public string Amount
        {
            get => amount;
            set => SetProperty(ref amount, value);
        }

        public string Width
        {
            get => width;
            set
            {
                if (!SetProperty(ref width, value))
                {
                    return;
                }

                // Size writes only matter for computed prices. A manual price ignores size
                // changes, and a suppressed write leaves the refresh to its caller.
                if (!suppressDimensionConversion)
                {
                    if (PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default)
                    {
                        RefreshReferencePrice();
                    }
                }
            }
        }

        public string Height
        {
            get => height;
            set
            {
                if (!SetProperty(ref height, value))
                {
                    return;
                }

                if (!suppressDimensionConversion)
                {
                    if (PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default)
                    {
                        RefreshReferencePrice();
                    }
                }
            }
        }

        public string Unit
        {
            get => unit;
            set
            {
                // The old unit is captured before SetProperty overwrites the field, because the
                // conversion needs both units.
                string previousUnit = unit;
                if (!SetProperty(ref unit, value))
                {
                    return;
                }

                // 单位被切换时按比例换算尺寸。
                if (!string.IsNullOrEmpty(previousUnit) && !string.Equals(previousUnit, value, StringComparison.OrdinalIgnoreCase))
                {
                    ConvertDimensions(previousUnit, value);
                }
                // This runs after the conversion, so a computed price is quoted on the converted
                // sizes and the new unit in a single pass.
                if (PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default)
                {
                    RefreshReferencePrice();
                }
            }
        }

        public string Remark
        {
            get => remark;
            set => SetProperty(ref remark, value);
        }

        /// <summary>true = 取值档默认价；false = 手动价。</summary>
        public bool IsDefaultPrice
        {
            get => isDefaultPrice;
            set => SetProperty(ref isDefaultPrice, value);
        }

        /// <summary>当前用户是否允许读取价格表并采用自动报价。</summary>
        public bool CanAutoPrice
        {
            get => canAutoPrice;
            private set => canAutoPrice = value;
        }

        /// <summary>当前用户是否允许在 SelroNex 内维护价格表。</summary>
        public bool CanConfigurePriceBook
        {
            get => canConfigurePriceBook;
            private set => canConfigurePriceBook = value;
        }

        /// <summary>价格表查询失败时保留提示但停止自动覆盖，避免用无效查询结果改价。</summary>
        public bool PriceBooksLoadFailed
        {
            get => priceBooksLoadFailed;
            private set => priceBooksLoadFailed = value;
        }

        /// <summary>价格表变更后通知调用方的回调。</summary>
        public Action PriceBooksChanged
        {
            get => priceBooksChanged;
            private set => priceBooksChanged = value;
        }

        /// <summary>当前单价来源。注意自动价和默认价都使用同一个 IsDefaultPrice 标记。</summary>
        public PriceSource PriceSource
        {
            get => priceSource;
            set
            {
                // Every change of source raises all of the derived price display properties, so
                // the buttons and labels follow Auto, Default, Manual and None.
                if (!SetProperty(ref priceSource, value))
                {
                    return;
                }

                RaisePriceInteractionProperties();
            }
        }

        /// <summary>本地价料表有可采用的参考价。</summary>
        public bool HasReferencePrice => referencePrice != null && referencePrice.HasPrice;

        public bool HasPriceAction => CanViewFinancial && CanAutoPrice;

        /// <summary>
        /// The order of precedence is: a load failure, then a manual price with a reference
        /// available, then Auto, then Default, then the lookup status. For example, a Manual
        /// source, no reference and status NoBook shows the new-price-book label.
        /// </summary>
        public string PriceActionLabel
        {
            get
            {
                if (PriceBooksLoadFailed)
                {
                    return "价格表加载失败";
                }
                if (PriceSource == PriceSource.Manual && HasReferencePrice)
                {
                    return "采用推荐价";
                }
                if (PriceSource == PriceSource.Auto)
                {
                    return "参考价";
                }
                if (PriceSource == PriceSource.Default)
                {
                    return "默认参考价";
                }

                switch (priceLookupStatus)
                {
                    case PriceBookLookupStatus.NoBook:
                        return "新增客户价格表";
                    case PriceBookLookupStatus.Invalid:
                        return "价格需核查";
                    case PriceBookLookupStatus.ProductStale:
                        return "产品选项需更新";
                    case PriceBookLookupStatus.MaterialStale:
                        return "材料选项需更新";
                    case PriceBookLookupStatus.CustomProduct:
                    case PriceBookLookupStatus.CustomMaterial:
                        return "使用自定义名称报价";
                    default:
                        return "手动报价";
                }
            }
        }

        public PackIconKind PriceActionIcon
        {
            get
            {
                // The alert icon covers every warning status and also the None source, so a line
                // with no price source stands out even when the lookup status is not a warning.
                return PriceActionIsWarning || PriceSource == PriceSource.None
                    ? PackIconKind.AlertCircleOutline
                    : PackIconKind.HelpCircleOutline;
            }
        }

        public bool PriceActionIsWarning
        {
            get
            {
                // The six listed statuses count as warnings; any other status, including the one
                // for a clean match, does not.
                switch (priceLookupStatus)
                {
                    case PriceBookLookupStatus.NoBook:
                    case PriceBookLookupStatus.Invalid:
                    case PriceBookLookupStatus.ProductStale:
                    case PriceBookLookupStatus.MaterialStale:
                    case PriceBookLookupStatus.CustomProduct:
                    case PriceBookLookupStatus.CustomMaterial:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool PriceActionIsAction => PriceSource == PriceSource.Manual && HasReferencePrice;

        /// <summary>
        /// This needs edit permission on top of the conditions for PriceActionIsAction, so a user
        /// without it sees the suggestion but gets no apply button.
        /// </summary>
        public bool ShowApplyReference => CanEditPricing && PriceSource == PriceSource.Manual && HasReferencePrice;

        /// <summary>
        /// Shown whenever there is no suggestion to choose over the manual price, including for
        /// Auto and Default sources.
        /// </summary>
        public bool ShowManualEdit => PriceSource != PriceSource.Manual || !HasReferencePrice;

        /// <summary>
        /// The configure entry appears only for a clean NoBook status. A load failure also sets
        /// NoBook, so it is excluded here.
        /// </summary>
        public bool ShowConfigurePriceBook => CanConfigurePriceBook && !PriceBooksLoadFailed
            && priceLookupStatus == PriceBookLookupStatus.NoBook;

        /// <summary>
        /// The close button and the apply button never show together.
        /// </summary>
        public bool ShowCloseButton => !ShowApplyReference;

        public string PriceManualEditLabel
        {
            get
            {
                // Auto and Default sources are offered a switch to manual; Manual and None are
                // offered an edit.
                return PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default
                    ? "改为手动价"
                    : "编辑手动价";
            }
        }

        public string PriceDialogTitle
        {
            get
            {
                // This follows PriceActionLabel except that there is no Auto branch: an Auto
                // source falls through to the lookup-status checks.
                if (PriceBooksLoadFailed)
                {
                    return "价格表加载失败";
                }
                if (PriceSource == PriceSource.Manual && HasReferencePrice)
                {
                    return "采用推荐价";
                }
                if (PriceSource == PriceSource.Default)
                {
                    return "默认参考价";
                }
                if (priceLookupStatus == PriceBookLookupStatus.NoBook)
                {
                    return "新增客户价格表";
                }
                if (priceLookupStatus == PriceBookLookupStatus.ProductStale)
                {
                    return "产品选项需更新";
                }
                if (priceLookupStatus == PriceBookLookupStatus.MaterialStale)
                {
                    return "材料选项需更新";
                }
                if (priceLookupStatus == PriceBookLookupStatus.CustomProduct
                    || priceLookupStatus == PriceBookLookupStatus.CustomMaterial)
                {
                    return "使用自定义名称报价";
                }
                if (priceLookupStatus == PriceBookLookupStatus.Invalid)
                {
                    return "价格需核查";
                }
                return "手动报价";
            }
        }

        public string PriceDialogDetail
        {
            get
            {
                StringBuilder detail = new StringBuilder();
                if (HasReferencePrice)
                {
                    // MatchedIndex is shown plus one; a match on index 0 reads as tier 1.
                    if (currentPriceBook != null)
                    {
                        detail.Append("命中：第 ").Append(referencePrice.MatchedIndex + 1)
                            .Append(" 条梯度价格。");
                    }
                    if (!string.IsNullOrEmpty(referencePrice.Explanation))
                    {
                        detail.AppendLine().Append(referencePrice.Explanation);
                    }
                    // Quantity falls back to 1 and the product unit falls back to a default unit
                    // name inside FormatConsultedQuantity, so this line always has a count.
                    detail.AppendLine()
                        .Append("数量：").Append(FormatConsultedQuantity())
                        .Append("；金额：¥").Append(referencePrice.AmountYuan.ToString());
                    // MinChargeFen is in fen; 1500 shows as 15.
                    if (referencePrice.MinChargeHit && currentPriceBook != null)
                    {
                        detail.AppendLine().Append("已按最低收费：¥")
                            .Append((currentPriceBook.MinChargeFen / 100m).ToString())
                            .Append("。");
                    }
                }
                else
                {
                    // With no reference price, this shows the reason left by the last lookup or
                    // calculation, or a generic line when that reason is empty.
                    detail.Append(string.IsNullOrEmpty(priceRecommendationReason)
                        ? "当前没有可采用的推荐价"
                        : priceRecommendationReason);
                }
                // The selection wins over the typed names. The material dash appears only when
                // MaterialName is null; an empty string shows as empty.
                detail.AppendLine().AppendLine().Append("产品：")
                    .Append(SelectedProduct == null ? CustomProductName ?? string.Empty : SelectedProduct.Name)
                    .Append("　材料：")
                    .Append(SelectedMaterial == null ? MaterialName ?? "—" : SelectedMaterial.Name);
                return detail.ToString();
            }
        }

        public string PriceDialogWarning
        {
            get
            {
                // The warning appears only when a manual price sits next to an available
                // suggestion.
                if (PriceSource != PriceSource.Manual || !HasReferencePrice)
                {
                    return string.Empty;
                }

                // A blank manual price is shown with a placeholder word rather than an empty
                // currency amount.
                string manualText = string.IsNullOrWhiteSpace(UnitPrice) ? "空" : "¥" + UnitPrice;
                return "当前只保留手动价 " + manualText + "；推荐价是 ¥"
                    + referencePrice.UnitPriceYuan.ToString() + "。";
            }
        }

        public bool HasPriceDialogWarning => !string.IsNullOrEmpty(PriceDialogWarning);

        public bool HasSelectedProduct => SelectedProduct != null;

        public string ImagePath
        {
            get => imagePath;
            set
            {
                // The setter raises ImageSource because that property is derived from this one.
                if (SetProperty(ref imagePath, value))
                {
                    RaisePropertyChanged(nameof(ImageSource));
                }
            }
        }

        /// <summary>
        /// 页面展示用图片来源：有缩略图地址时优先使用，否则使用 <see cref="ImagePath"/>。
        /// </summary>
        public string ImageSource => string.IsNullOrEmpty(thumbnailUrl) ? imagePath : thumbnailUrl;

        public ObservableCollection<LinkChoice> LinkChoices => linkChoices;

        public LinkChoice SelectedLinkChoice
        {
            get => selectedLinkChoice;
            set => SetProperty(ref selectedLinkChoice, value);
        }

        /// <summary>
        /// These accessors only store references; the upload path checks all of them before it
        /// uploads.
        /// </summary>
        internal ISelroNexService GetSelroNexService()
        {
            return service;
        }

        internal void SetSelroNexService(ISelroNexService selroNexService)
        {
            service = selroNexService;
        }

        internal ISelroNexFileUploadService GetFileUploadService()
        {
            return uploadService;
        }

        internal void SetFileUploadService(ISelroNexFileUploadService fileUploadService)
        {
            uploadService = fileUploadService;
        }

        internal string GetUploadTargetId()
        {
            return uploadTargetId;
        }

        internal void SetUploadTargetId(string targetId)
        {
            uploadTargetId = targetId;
        }

        internal string GetUploadTargetType()
        {
            return uploadTargetType;
        }

        internal void SetUploadTargetType(string targetType)
        {
            uploadTargetType = targetType;
        }

        /// <summary>
        /// This returns the live list, so whatever a caller does to it changes this view model's
        /// pending files.
        /// </summary>
        internal List<string> GetPendingFilePaths()
        {
            return tempFiles;
        }

        public bool IsConfirmed
        {
            get { return isConfirmed; }
            // Set only by TryConfirm after its checks pass.
            private set { isConfirmed = value; }
        }

        public bool HasProductName
        {
            get { return !string.IsNullOrEmpty(CustomProductName); }
        }

        /// <summary>暴露给壳层的动作；文件选择由弹窗中的按钮触发。</summary>
        public DelegateCommand PickImageCommand => pickImageCommand;
        public DelegateCommand ClearImageCommand => clearImageCommand;
        public DelegateCommand<string> DropImageCommand => dropImageCommand;
        public DelegateCommand PickLinkedCommand => pickLinkedCommand;
        public DelegateCommand ClearProductCommand => clearProductCommand;
        public DelegateCommand ClearMaterialCommand => clearMaterialCommand;

        /// <summary>
        /// Clearing the material keeps a manual price as it is. A computed price drops to None, so
        /// the refresh can apply a new price or clear it.
        /// </summary>
        private void ClearSelectedMaterial()
        {
            SelectedMaterial = null;
            MaterialName = null;
            customMaterialNameMissingFromOptions = false;
            if (PriceSource != PriceSource.Manual)
            {
                PriceSource = PriceSource.None;
            }
            RefreshReferencePrice();
        }

        private void ClearSelectedProduct()
        {
            // Setting the product to null runs ApplyDefaultsForSelectedProduct and a first
            // refresh. The name clear below then finds no selected product and skips its rename
            // branch.
            SelectedProduct = null;
            CustomProductName = null;
            Width = string.Empty;
            Height = string.Empty;
            customProductNameMissingFromOptions = false;
            // Unlike ClearSelectedMaterial, this resets even a manual price to None, so the
            // refresh that follows may overwrite it with a suggestion or empty it.
            PriceSource = PriceSource.None;
            IsDefaultPrice = false;
            RefreshReferencePrice();
            RaisePropertyChanged(nameof(HasSelectedProduct));
            RaisePropertyChanged(nameof(HasProductName));
        }

        /// <summary>
        /// Each call builds new collections, and null inputs become empty ones. Call it before
        /// LoadLine, because LoadLine matches ids and names against these options.
        /// </summary>
        public void LoadOptions(IEnumerable<Product> products, IEnumerable<Material> materials, IEnumerable<string> units)
        {
            ProductOptions = new ObservableCollection<Product>(products ?? Enumerable.Empty<Product>());
            MaterialOptions = new ObservableCollection<Material>(materials ?? Enumerable.Empty<Material>());
            UnitOptions = new ObservableCollection<string>(units ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// 更新核价所需上下文：价格表、权限、服务和价格表变更回调。
        /// </summary>
        internal void ApplyPriceBookSet(IEnumerable<PriceBook> books, bool canAutoPrice,
            bool canConfigurePriceBook,
            ISelroNexService selroNexService, Action priceBooksChanged, bool priceBooksLoadFailed)
        {
            // The book list is filled in place and null books are skipped.
            priceBooks.Clear();
            if (books != null)
            {
                priceBooks.AddRange(books.Where(book => book != null));
            }
            CanAutoPrice = canAutoPrice;
            CanConfigurePriceBook = canConfigurePriceBook;
            PriceBooksLoadFailed = priceBooksLoadFailed;
            // A null service keeps the current one, but a null callback does replace the stored
            // one.
            if (selroNexService != null)
            {
                SetSelroNexService(selroNexService);
            }
            PriceBooksChanged = priceBooksChanged;

            // This single refresh raises all the price display properties for the new permissions
            // and books.
            RefreshReferencePrice();
        }

        /// <summary>
        /// 替换当前价格表快照并重算参考价。
        /// </summary>
        internal void UpdatePriceBooksSnapshot(IEnumerable<PriceBook> books)
        {
            priceBooks.Clear();
            if (books != null)
            {
                priceBooks.AddRange(books.Where(book => book != null));
            }
            // A fresh snapshot counts as a successful load, which lets the next refresh write
            // prices again.
            PriceBooksLoadFailed = false;
            RefreshReferencePrice();
        }

        public void ApplyReferenceIfShown()
        {
            // Guarded by ShowApplyReference, so it needs edit permission, a manual source and a
            // usable suggestion. The apply step sets the source to Auto.
            if (!ShowApplyReference)
            {
                return;
            }
            ApplySuggestedPrice();
            RaisePriceInteractionProperties();
        }

        public void ApplyReferenceIfAvailable()
        {
            // Only a usable suggestion is required here, with no permission or source check, so an
            // existing manual price is replaced.
            if (!HasReferencePrice)
            {
                return;
            }
            ApplySuggestedPrice();
            RaisePriceInteractionProperties();
        }

        public void SelectMaterial(Material material)
        {
            // A null material is ignored; ClearSelectedMaterial is how a material is removed.
            if (material == null)
            {
                return;
            }

            SelectedMaterial = material;
            MaterialName = material.Name;
            customMaterialNameMissingFromOptions = false;
            // As when clearing, a manual price is kept and a computed one drops to None before the
            // refresh.
            if (PriceSource != PriceSource.Manual)
            {
                PriceSource = PriceSource.None;
            }
            RefreshReferencePrice();
        }

        private Material FindMaterialOption(string name)
        {
            // The name is trimmed and matched case-insensitively, and the first match wins; a
            // blank name never matches.
            String target = (name ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                return null;
            }
            return MaterialOptions.FirstOrDefault(material =>
                string.Equals(material.Name, target, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>把本机已存在的文件加入链接候选；若尚未选择附件则选中第一个新增项。</summary>
        public void AddLinkedFiles(IEnumerable<string> filePaths)
        {
            if (filePaths == null)
            {
                return;
            }

            LinkChoice firstAdded = null;
            foreach (string rawPath in filePaths)
            {
                string filePath = (rawPath ?? string.Empty).Trim();
                // Blank, missing and already-listed files are skipped. Paths are compared
                // case-insensitively against every choice, including ones added earlier in this
                // same call.
                if (filePath.Length == 0 || !File.Exists(filePath) || LinkChoices.Any(choice =>
                    choice.GetAttachment() != null
                    && string.Equals(choice.GetAttachment().FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                FileInfo file = new FileInfo(filePath);
                LinkChoice newChoice = new LinkChoice
                {
                    DisplayName = file.Name + "（本机）"
                };
                newChoice.SetAttachment(new OrderAttachment
                {
                    FileName = file.Name,
                    FilePath = filePath,
                    FileSize = file.Length,
                    AddedAt = DateTime.Now,
                    Kind = "设计稿"
                });
                LinkChoices.Add(newChoice);
                if (firstAdded == null)
                {
                    firstAdded = newChoice;
                }
            }

            // The selection moves to the first new file only while nothing is linked, which means
            // the "no link" entry is selected.
            if (firstAdded != null && SelectedAttachment == null)
            {
                SelectedLinkChoice = firstAdded;
            }
        }

        /// <summary>保留当前运行时选择；找不到原附件时默认指向空链接项。</summary>
        public void RefreshLinkChoices(IEnumerable<OrderAttachment> attachments)
        {
            OrderAttachment previousAttachment = SelectedLinkChoice?.GetAttachment();
            // The list is rebuilt from the given attachments alone, so local choices added earlier
            // by AddLinkedFiles or by picking without upload are dropped.
            LinkChoices.Clear();
            LinkChoice noLinkChoice = new LinkChoice { DisplayName = "不登记链接" };
            noLinkChoice.SetAttachment(null);
            LinkChoices.Add(noLinkChoice);
            if (attachments != null)
            {
                foreach (OrderAttachment attachment in attachments)
                {
                    LinkChoice attachmentChoice = new LinkChoice { DisplayName = attachment.FileName };
                    attachmentChoice.SetAttachment(attachment);
                    LinkChoices.Add(attachmentChoice);
                }
            }
            // The previous attachment is found again by AttachmentId, case-insensitively. If there
            // was none or it is gone, the selection goes back to the "no link" entry.
            SelectedLinkChoice = previousAttachment != null
                ? LinkChoices.FirstOrDefault(choice =>
                    choice.GetAttachment() != null
                    && string.Equals(choice.GetAttachment().AttachmentId, previousAttachment.AttachmentId,
                        StringComparison.OrdinalIgnoreCase)) ?? LinkChoices[0]
                : LinkChoices[0];
        }

        public void LoadLine(OrderLineModel line)
        {
            Title = "编辑单品";
            // All three flags are raised before any field is written, so setters neither apply
            // product defaults, nor convert sizes, nor switch the stored price to manual.
            loadingProduct = true;
            suppressDimensionConversion = true;
            suppressPriceRecalculation = true;
            savedProductId = line.ProductId;
            theSavedMaterialId = line.MaterialId;
            // An id takes priority. The name is tried only when the line has no id at all, so a
            // stored id that is not found leaves no product selected.
            if (!string.IsNullOrEmpty(line.ProductId))
            {
                SelectedProduct = ProductOptions.FirstOrDefault(product =>
                    string.Equals(product.ProductId, line.ProductId, StringComparison.OrdinalIgnoreCase));
            }
            else if (!string.IsNullOrEmpty(line.ProductName))
            {
                SelectedProduct = ProductOptions.FirstOrDefault(product =>
                    string.Equals(product.Name, line.ProductName, StringComparison.OrdinalIgnoreCase));
            }
            // The flag is set only when an id existed and no option matched. A line matched or
            // unmatched by name alone does not set it.
            customProductNameMissingFromOptions = !string.IsNullOrEmpty(line.ProductId)
                && SelectedProduct == null;
            // The unit is set before the sizes so the stored numbers are shown in their own unit;
            // the suppress flag skips the conversion.
            Unit = line.Unit ?? "mm";
            Width = FormatDimension(line.Width);
            Height = FormatDimension(line.Height);
            Quantity = line.Quantity.ToString();
            Remark = line.Remark ?? string.Empty;
            // These are written while price recalculation is suppressed, so the stored price and
            // amount stay as they were and the source is restored from the line next.
            UnitPrice = line.UnitPrice.ToString();
            Amount = line.Amount.ToString();
            PriceSource = line.PriceSource;
            IsDefaultPrice = line.PriceSource == PriceSource.Auto || line.PriceSource == PriceSource.Default;
            // The fields are written directly, so ImagePath does not raise its own change; only
            // ImageSource is raised.
            imagePath = line.ImagePath;
            thumbnailUrl = line.ThumbnailUrl;
            RaisePropertyChanged(nameof(ImageSource));
            if (SelectedProduct != null)
            {
                CustomProductName = SelectedProduct.Name;
            }
            else
            {
                CustomProductName = line.ProductName ?? string.Empty;
            }
            Material material = !string.IsNullOrEmpty(line.MaterialId)
                ? MaterialOptions.FirstOrDefault(item =>
                    string.Equals(item.MaterialId, line.MaterialId, StringComparison.OrdinalIgnoreCase))
                : null;
            // Material name matching is used only for lines with no material id, mirroring the
            // product rule.
            if (material == null && string.IsNullOrEmpty(line.MaterialId)
                && !string.IsNullOrEmpty(line.MaterialName))
            {
                material = FindMaterialOption(line.MaterialName);
            }
            if (material != null)
            {
                SelectedMaterial = material;
                MaterialName = material.Name;
            }
            else
            {
                SelectedMaterial = null;
                MaterialName = line.MaterialName ?? string.Empty;
            }
            customMaterialNameMissingFromOptions = !string.IsNullOrEmpty(line.MaterialId)
                && SelectedMaterial == null;
            // An attachment id not present among the link choices leaves the current selection
            // unchanged.
            if (!string.IsNullOrEmpty(line.LinkedAttachmentId))
            {
                LinkChoice linkedChoice = LinkChoices.FirstOrDefault(choice =>
                    choice.GetAttachment() != null
                    && string.Equals(choice.GetAttachment().AttachmentId, line.LinkedAttachmentId,
                        StringComparison.OrdinalIgnoreCase));
                if (linkedChoice != null)
                {
                    SelectedLinkChoice = linkedChoice;
                }
            }
            // The flags are cleared before the final refresh so that it can write prices. With
            // CanAutoPrice, a stored Auto or Default price can be replaced by a fresh quote, while
            // a Manual price stays.
            suppressPriceRecalculation = false;
            suppressDimensionConversion = false;
            loadingProduct = false;
            if (CanAutoPrice)
            {
                RefreshReferencePrice();
            }
        }

        internal static bool IsValidPriceText(string value)
        {
            decimal ignored;
            // Blank counts as valid; otherwise the text must parse as a decimal of at least zero.
            // For example, "" passes, while "-1" and "abc" fail.
            return string.IsNullOrWhiteSpace(value)
                || (decimal.TryParse(value.Trim(), out ignored) && ignored >= 0m);
        }

        public bool TryConfirm()
        {
            // Both checks apply only to users who can see prices. A blank price is rejected only
            // when the source is None; a blank Manual price passes, because IsValidPriceText
            // accepts blank.
            if (CanViewFinancial && PriceSource == PriceSource.None && string.IsNullOrWhiteSpace(UnitPrice))
            {
                MessageBox.Show("请完成保价或输入手动报价。", "编辑单品", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (CanViewFinancial && !IsValidPriceText(UnitPrice))
            {
                MessageBox.Show("手动报价必须是不小于 0 的数字。", "编辑单品", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            IsConfirmed = true;
            return true;
        }

        public OrderLineModel BuildLine(OrderLineModel existing)
        {
            double? width = null;
            double recipientWidth;
            if (double.TryParse(Width?.Trim(), out recipientWidth))
            {
                width = recipientWidth;
            }

            double? height = null;
            double recipientHeight;
            if (double.TryParse(Height?.Trim(), out recipientHeight))
            {
                height = recipientHeight;
            }

            int quantity = 1;
            // A failed TryParse sets quantity to 0 and overrides the initial 1, so the check below
            // is what restores 1; "abc" and "-3" both become 1.
            int.TryParse(Quantity?.Trim(), out quantity);
            if (quantity <= 0)
            {
                quantity = 1;
            }

            decimal price;
            // A failed parse leaves 0, so blank price or amount text is saved as zero.
            decimal.TryParse(UnitPrice?.Trim(), out price);
            decimal amount;
            decimal.TryParse(Amount?.Trim(), out amount);
            String productName = (SelectedProduct?.Name ?? CustomProductName)?.Trim()
                ?? string.Empty;
            string materialName = SelectedMaterial != null
                ? SelectedMaterial.Name : (MaterialName ?? string.Empty).Trim();
            // A product id is kept only when no product is selected and the trimmed name still
            // matches the old line's name ordinally (falling back to ProductType). A line with
            // unlisted id P1 keeps P1 if unrenamed and loses it if renamed.
            bool productNameStillSelected = existing != null
                && SelectedProduct == null
                && String.Equals((existing.ProductName ?? existing.ProductType ?? string.Empty).Trim(),
                    productName, StringComparison.Ordinal);
            bool materialNameStillSelected = existing != null
                && SelectedMaterial == null
                && string.Equals((existing.MaterialName ?? existing.Material ?? string.Empty).Trim(),
                    materialName, StringComparison.Ordinal);

            return new OrderLineModel
            {
                LineId = existing?.LineId,
                SeqNo = existing?.SeqNo ?? 0,
                ProductId = SelectedProduct?.ProductId
                    ?? (productNameStillSelected ? existing.ProductId : null),
                ProductName = productName,
                ProductType = productName,
                MaterialId = SelectedMaterial?.MaterialId
                    ?? (materialNameStillSelected ? existing.MaterialId : null),
                MaterialName = materialName,
                Material = materialName,
                Width = width,
                Height = height,
                Unit = Unit ?? "mm",
                Quantity = quantity,
                Remark = Remark?.Trim(),
                UnitPrice = price,
                Amount = amount,
                PriceSource = PriceSource,
                MinChargeHit = PriceSource == PriceSource.Auto && referencePrice != null && referencePrice.MinChargeHit,
                PriceReason = priceRecommendationReason,
                Status = "待制作",
                ImagePath = ImagePath,
                ThumbnailUrl = thumbnailUrl,
                // 原行要求复制商城图、且当前仍只有缩略图而没有本地图片时，保留复制标记。
                CopyProductImage = existing?.CopyProductImage == true
                    && string.IsNullOrEmpty(ImagePath) && !string.IsNullOrEmpty(thumbnailUrl),
                LinkedAttachmentId = SelectedAttachment?.AttachmentId
            };
        }

        private void ApplyDefaultsForSelectedProduct()
        {
            customProductNameMissingFromOptions = false;
            // Suppression lets both size writes land without two refreshes. With no product
            // selected, the sizes are left as they are.
            suppressDimensionConversion = true;
            if (SelectedProduct != null)
            {
                // Product defaults are stored in millimetres and shown in the current unit. For
                // example, 2400 mm in m gives 2.4, shown as "2.4". A null default gives a blank
                // field.
                Width = FormatDimension(ConvertDimensionFromMillimetrePersisted(
                    SelectedProduct.DefaultWidth, Unit));
                Height = FormatDimension(ConvertDimensionFromMillimetrePersisted(
                    SelectedProduct.DefaultHeight, Unit));
            }
            suppressDimensionConversion = false;

            // 换产品必须清空旧来源，不能让上一种产品的提示或按钮残留显示。
            PriceSource = PriceSource.None;
            IsDefaultPrice = false;
            RefreshReferencePrice();
        }

        private void RefreshReferencePrice()
        {
            // Without both permissions, all lookup state is wiped and the price fields are left
            // untouched.
            if (!CanAutoPrice || !CanViewFinancial)
            {
                referencePrice = null;
                currentPriceBook = null;
                priceLookupStatus = PriceBookLookupStatus.NoBook;
                priceRecommendationReason = null;
                RaisePriceInteractionProperties();
                return;
            }

            // After a failed load, the current price is left alone and only the reason text
            // changes, so invalid results never overwrite it.
            if (PriceBooksLoadFailed)
            {
                referencePrice = null;
                currentPriceBook = null;
                priceLookupStatus = PriceBookLookupStatus.NoBook;
                priceRecommendationReason = "价格表加载失败，请保留当前价格并刷新后重试";
                RaisePriceInteractionProperties();
                return;
            }

            // A product or material that was saved but is not among the options is still looked up
            // by its saved id; a freely typed name gives a null id.
            string productId = SelectedProduct != null ? SelectedProduct.ProductId
                : customProductNameMissingFromOptions ? savedProductId : null;
            string materialId = SelectedMaterial != null ? SelectedMaterial.MaterialId
                : customMaterialNameMissingFromOptions ? theSavedMaterialId : null;
            string resolvedMaterialName = SelectedMaterial != null
                ? SelectedMaterial.Name
                : (MaterialName ?? string.Empty).Trim();

            PriceBookLookupResult result = PriceBookLookup.Resolve(priceBooks, productId, materialId,
                resolvedMaterialName, customProductNameMissingFromOptions, customMaterialNameMissingFromOptions);
            priceLookupStatus = result.Status;
            priceRecommendationReason = result.Reason;
            if (result.HasBook)
            {
                currentPriceBook = result.Book;
                int consultedQuantity;
                // A book matched but the quantity is invalid: there is no reference price, and a
                // computed price is cleared instead of kept stale.
                if (!int.TryParse((Quantity ?? string.Empty).Trim(), out consultedQuantity) || consultedQuantity <= 0)
                {
                    referencePrice = null;
                    priceRecommendationReason = "请输入有效数量后再查看参考价";
                    if (PriceSource != PriceSource.Manual)
                    {
                        ClearSuggestedPrice();
                    }
                    RaisePriceInteractionProperties();
                    return;
                }
                // The sizes are passed as entered, together with the unit, so the calculator
                // receives the unit needed to read them.
                referencePrice = QuotePriceCalculator.Calculate(result.Book,
                    ParseDimensionInMillimetreForQuote(Width), ParseDimensionInMillimetreForQuote(Height),
                    Unit ?? "mm", consultedQuantity);
                if (referencePrice.HasPrice)
                {
                    priceRecommendationReason = null;
                    // A usable quote is written in only when the price is not manual; a manual
                    // price keeps its value and the quote appears as a suggestion.
                    if (PriceSource != PriceSource.Manual)
                    {
                        ApplySuggestedPrice();
                    }
                }
                else
                {
                    priceRecommendationReason = referencePrice.Explanation;
                    if (PriceSource != PriceSource.Manual)
                    {
                        ClearSuggestedPrice();
                    }
                }
            }
            else
            {
                referencePrice = null;
                currentPriceBook = null;
                if (PriceSource != PriceSource.Manual)
                {
                    // The product's own sale price is a fallback only when no book exists at all,
                    // not for stale, custom or invalid statuses. For example, SalePriceFen 2500
                    // with quantity 3 gives a unit price of 25 and an amount of 75.
                    if (result.Status == PriceBookLookupStatus.NoBook
                        && SelectedProduct != null && SelectedProduct.SalePriceFen > 0)
                    {
                        ApplyProductDefaultPrice();
                    }
                    else
                    {
                        ClearSuggestedPrice();
                    }
                }
            }

            RaisePriceInteractionProperties();
        }

        private void ApplySuggestedPrice()
        {
            if (referencePrice == null || !referencePrice.HasPrice)
            {
                return;
            }

            // The writes are suppressed so UnitPrice stays out of Manual. The source is set last,
            // and its setter raises the display properties.
            suppressPriceRecalculation = true;
            UnitPrice = referencePrice.UnitPriceYuan.ToString();
            Amount = referencePrice.AmountYuan.ToString();
            suppressPriceRecalculation = false;
            IsDefaultPrice = true;
            PriceSource = PriceSource.Auto;
        }

        private void ApplyProductDefaultPrice()
        {
            if (SelectedProduct == null || SelectedProduct.SalePriceFen <= 0)
            {
                return;
            }

            // 产品保存的是以分为单位的价格；参考价优先，未命中价格表时才使用产品默认价兜底。
            decimal defaultUnitPrice = (decimal)SelectedProduct.SalePriceFen / 100m;
            int consultedQuantity;
            if (!int.TryParse((Quantity ?? string.Empty).Trim(), out consultedQuantity) || consultedQuantity <= 0)
            {
                consultedQuantity = 1;
            }
            suppressPriceRecalculation = true;
            UnitPrice = defaultUnitPrice.ToString();
            Amount = (defaultUnitPrice * consultedQuantity).ToString();
            suppressPriceRecalculation = false;
            IsDefaultPrice = true;
            PriceSource = PriceSource.Default;
        }

        private void ClearSuggestedPrice()
        {
            // This empties both fields under suppression and marks the source None, so TryConfirm
            // will ask for a price.
            suppressPriceRecalculation = true;
            UnitPrice = string.Empty;
            Amount = string.Empty;
            suppressPriceRecalculation = false;
            IsDefaultPrice = false;
            PriceSource = PriceSource.None;
        }

        private void RaisePriceInteractionProperties()
        {
            // These are every derived price property; a new one that depends on price state must
            // be added here or the UI will not update it.
            RaisePropertyChanged(nameof(HasReferencePrice));
            RaisePropertyChanged(nameof(ShowApplyReference));
            RaisePropertyChanged(nameof(ShowManualEdit));
            RaisePropertyChanged(nameof(ShowConfigurePriceBook));
            RaisePropertyChanged(nameof(ShowCloseButton));
            RaisePropertyChanged(nameof(PriceActionLabel));
            RaisePropertyChanged(nameof(PriceActionIcon));
            RaisePropertyChanged(nameof(PriceActionIsWarning));
            RaisePropertyChanged(nameof(PriceActionIsAction));
            RaisePropertyChanged(nameof(PriceManualEditLabel));
            RaisePropertyChanged(nameof(PriceDialogTitle));
            RaisePropertyChanged(nameof(PriceDialogDetail));
            RaisePropertyChanged(nameof(PriceDialogWarning));
            RaisePropertyChanged(nameof(HasPriceDialogWarning));
        }

        private string FormatConsultedQuantity()
        {
            int quantity;
            // Invalid quantities display as 1, matching the quantity used for the default price.
            if (!int.TryParse((Quantity ?? string.Empty).Trim(), out quantity) || quantity <= 0)
            {
                quantity = 1;
            }
            string productUnit = SelectedProduct != null ? SelectedProduct.Unit : null;
            if (string.IsNullOrWhiteSpace(productUnit))
            {
                productUnit = "个";
            }
            return quantity + " " + productUnit;
        }

        private static double? ParseDimensionInMillimetreForQuote(string value)
        {
            double parsed;
            // Returns the number as entered, without unit conversion; blank or unparsable text
            // gives null.
            return double.TryParse((value ?? string.Empty).Trim(), out parsed) ? (double?)parsed : null;
        }

        private static double? ConvertDimensionFromMillimetrePersisted(double? millimetre, string targetUnit)
        {
            if (!millimetre.HasValue)
            {
                return null;
            }
            // Matching is trimmed and case-insensitive, and any unit other than cm or m passes
            // through unchanged. For example, 2400 in "m" gives 2.4.
            switch ((targetUnit ?? "mm").Trim().ToLowerInvariant())
            {
                case "cm":
                    return millimetre.Value / 10.0;
                case "m":
                    return millimetre.Value / 1000.0;
                default:
                    return millimetre.Value;
            }
        }

        private static string FormatDimension(double? value)
        {
            // G15 keeps fractional sizes without floating-point noise.
            return value.HasValue ? value.Value.ToString("G15") : string.Empty;
        }

        private void ConvertDimensions(string from, string to)
        {
            if (suppressDimensionConversion)
            {
                return;
            }

            // A size that does not parse is left as typed text and not converted; if neither size
            // parses, nothing changes.
            double? width = ParseDimensionInMillimetreForQuote(Width);
            double? height = ParseDimensionInMillimetreForQuote(Height);
            if (!width.HasValue && !height.HasValue)
            {
                return;
            }

            // 当前显示尺寸 → 毫米 → 目标显示单位；只换算当前持有的尺寸值。
            double? widthMm = ConvertToMillimetre(width, from);
            double? heightMm = ConvertToMillimetre(height, from);

            // The writes are suppressed so the Width and Height setters do not refresh; the Unit
            // setter refreshes once afterwards.
            suppressDimensionConversion = true;
            if (widthMm.HasValue)
            {
                Width = FormatDimension(ConvertFromMillimetre(widthMm.Value, to));
            }
            if (heightMm.HasValue)
            {
                Height = FormatDimension(ConvertFromMillimetre(heightMm.Value, to));
            }
            suppressDimensionConversion = false;
        }

        /// <summary>把指定单位的尺寸换算成毫米。</summary>
        private static double? ConvertToMillimetre(double? value, string fromUnit)
        {
            if (!value.HasValue)
            {
                return null;
            }
            // "mm" and unknown units fall to the default case and are taken as millimetres
            // already.
            switch ((fromUnit ?? "mm").Trim().ToLowerInvariant())
            {
                case "cm":
                    return value.Value * 10.0;
                case "m":
                    return value.Value * 1000.0;
                default:
                    return value.Value;
            }
        }

        /// <summary>把毫米尺寸换算成目标单位。</summary>
        private static double ConvertFromMillimetre(double millimetre, string targetUnit)
        {
            switch ((targetUnit ?? "mm").Trim().ToLowerInvariant())
            {
                case "cm":
                    return millimetre / 10.0;
                case "m":
                    return millimetre / 1000.0;
                default:
                    return millimetre;
            }
        }

        private void SyncAmount()
        {
            // Computed prices carry the amount from their own calculation, so it is not recomputed
            // here.
            if (PriceSource == PriceSource.Auto || PriceSource == PriceSource.Default)
            {
                return;
            }

            decimal price;
            if (decimal.TryParse(UnitPrice?.Trim(), out price))
            {
                int quantityValue;
                if (int.TryParse(Quantity?.Trim(), out quantityValue) && quantityValue > 0)
                {
                    Amount = (price * quantityValue).ToString();
                    return;
                }
            }

            // Reached when the price or quantity cannot be used. For example, price "abc" or
            // quantity "0" blanks the amount instead of keeping an old total.
            Amount = string.Empty;
        }

        // ---- Commands ----
        private void PickImage()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片文件|*.png;*.jpg;*.gif;*.bmp|所有文件|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                // The dialog filter is only a suggestion, since "All files" is offered; the chosen
                // file is also checked by SupportedFileFilter.IsSupportedFile, and a rejected file
                // keeps the current image.
                if (!SupportedFileFilter.IsSupportedFile(dialog.FileName))
                {
                    MessageBox.Show("选择的文件不是有效的图片文件（头文件不匹配），无法作为商品图片。",
                        "编辑单品", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SetImage(dialog.FileName);
            }
        }

        private void DropImage(string filePath)
        {
            // A dropped file that fails the check is ignored without a message.
            if (!SupportedFileFilter.IsSupportedFile(filePath))
            {
                return;
            }
            SetImage(filePath);
        }

        private void SetImage(string filePath)
        {
            // The thumbnail is cleared first so ImageSource shows the local file. ImageSource is
            // raised again because ImagePath may be unchanged while the thumbnail did change.
            thumbnailUrl = null;
            ImagePath = filePath;
            RaisePropertyChanged(nameof(ImageSource));
        }

        private void ClearImage()
        {
            // As with SetImage, ImageSource is raised explicitly, since clearing only the
            // thumbnail leaves ImagePath unchanged.
            thumbnailUrl = null;
            ImagePath = null;
            RaisePropertyChanged(nameof(ImageSource));
        }

        /// <summary>
        /// 选择本地设计稿并上传，再把返回的 <see cref="OrderAttachment"/> 作为链接选项之一。
        ///
        /// 没有上传上下文时只登记本机路径候选，并记入待处理文件列表。
        /// </summary>
        private async Task PickAndUploadAttachmentAsync()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择设计稿",
                Filter = "设计稿文件|*.cdr;*.cdm;*.pdf;*.png;*.jpg;*.jpeg;*.bmp|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            FileInfo file = new FileInfo(dialog.FileName);
            // If any of the four upload inputs is missing, the file stays local: it is added as a
            // "(local)" choice and recorded in the pending list.
            if (string.IsNullOrEmpty(GetUploadTargetType()) || GetFileUploadService() == null
                || string.IsNullOrEmpty(GetUploadTargetId()) || GetSelroNexService() == null)
            {
                GetPendingFilePaths().Add(dialog.FileName);
                OrderAttachment localAttachment = new OrderAttachment
                {
                    FileName = file.Name,
                    FilePath = dialog.FileName,
                    FileSize = file.Exists ? file.Length : 0,
                    AddedAt = DateTime.Now,
                    Kind = "设计稿"
                };
                LinkChoice localChoice = new LinkChoice
                {
                    DisplayName = file.Name + "（本机）"
                };
                localChoice.SetAttachment(localAttachment);
                LinkChoices.Add(localChoice);
                SelectedLinkChoice = localChoice;
                return;
            }

            try
            {
                // A null result adds nothing. An exception shows an error and leaves the choices
                // and the selection as they were.
                OrderAttachment uploaded = await AttachmentUploader.UploadAttachmentAsync(
                    GetSelroNexService(), GetFileUploadService(), GetUploadTargetType(), dialog.FileName,
                    GetUploadTargetId(), "设计稿", null, null);
                if (uploaded != null)
                {
                    LinkChoice uploadedChoice = new LinkChoice
                    {
                        DisplayName = uploaded.FileName
                    };
                    uploadedChoice.SetAttachment(uploaded);
                    LinkChoices.Add(uploadedChoice);
                    SelectedLinkChoice = uploadedChoice;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("上传设计稿失败：" + ex.Message, "编辑单品", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void lets this method serve as the parameterless action of a DelegateCommand;
        /// upload errors are caught inside PickAndUploadAttachmentAsync.
        /// </summary>
        private async void PickLinkedAttachment()
        {
            await PickAndUploadAttachmentAsync();
        }

        /// <summary>链接附件的候选项。</summary>
        internal sealed class LinkChoice
        {
            private string displayName;
            private OrderAttachment attachment;

            public string DisplayName
            {
                get { return displayName; }
                set { displayName = value; }
            }

            public OrderAttachment GetAttachment()
            {
                return attachment;
            }

            public void SetAttachment(OrderAttachment value)
            {
                attachment = value;
            }
        }
    }
}
