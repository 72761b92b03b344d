/*
 * Backs a CDR tool panel that tags selected design shapes with product and material names. The
 * tags are kept in an ordered registry and submitted to the store service, either on their own or
 * bound to an order that was looked up. The constructor wires the commands, loads the export
 * naming template, subscribes to store and session changes, and starts LoadStore. LoadStore
 * fetches the stores and the product/material catalog, and a sequence counter discards results
 * from superseded loads. The catalog dictionaries it builds are shared by mark validation,
 * registry relinking and submit-line resolution. Mark, bind, scan, export and submit refuse to
 * start while another of them is running, because they share the _isBusy and _isScanningDocument
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LordaFen.CdrUtils;
using LordaFen.Common;
using DrareriaShared.UI.Controls;
using LordaFen.Services;
using LordaFen.Utils.Naming;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Models;
using Dialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using WinForms = System.Windows.Forms;

namespace LordaFen.ViewModels
{
    internal sealed partial class OrderMarkViewModel : ViewModelBase
    {
        /// <summary>
        /// Captured in the constructor. InvokeOnDispatcher uses it to move store and session
        /// callbacks onto the constructing thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Material names that pair with _materialDict, as _productTypes pairs with _productDict.
        /// All of these collections are rebuilt together by QuoteStoreDictPolicy.Apply in
        /// LoadQuoteCatalogAsync.
        /// </summary>
        private readonly List<string> _materialTypes;
        /// <summary>
        /// Keyed by name with an ordinal comparer, so name lookups are case-sensitive and exact.
        /// The *ById dictionaries below index the same catalog by Id for QuoteBindingResolver.
        /// </summary>
        private readonly Dictionary<string, Product> _productDict;
        private readonly Dictionary<string, Material> _materialDict;
        private readonly Dictionary<string, Product> _productById;
        private readonly Dictionary<string, Material> _materialById;
        /// <summary>
        /// Records how the last product and material fetches turned out.
        /// QuoteCatalogLinkPolicy.ShouldResolve reads these values to decide whether rows and
        /// submit lines are resolved against the dictionaries, and DictLoadFailedHint reads them
        /// too.
        /// </summary>
        private QuoteDictOrigin _productDictOrigin;
        private QuoteDictOrigin _materialDictOrigin;
        /// <summary>
        /// Store id whose catalog the dictionaries currently hold. A new id differing from it
        /// counts as a store change in LoadQuoteCatalogAsync. It is also stamped into TagStoreId of
        /// any row or line that resolves to a catalog id.
        /// </summary>
        private string _quoteStoreId;
        /// <summary>
        /// Each LoadStore pre-increments this counter and captures the result. Code after every
        /// await compares the captured value against the field and stops when a newer load has
        /// started, so an old response never overwrites newer state.
        /// </summary>
        private int _storeLoadSeq;
        /// <summary>
        /// Last known session state, kept so OnSessionChanged can ignore events that do not
        /// actually flip logged-in versus logged-out.
        /// </summary>
        private bool _sessionHasActiveSession;
        /// <summary>
        /// Set when the session flips while the mini window is closed. It is consumed by
        /// SetIsMiniWindowOpen(true), which then reloads once.
        /// </summary>
        private bool _wantsRefresh;
        private bool _isMiniWindowOpen;
        private StoreInfo _currentStore;
        private LoadState _state;
        private int _pendingInvitationCount;
        private string _searchOrderNo;
        private OrderSummary _selectedOrder;
        private bool _orderNotFound;
        /// <summary>
        /// Product names offered for marking. QuoteStoreDictPolicy.Apply fills it, and
        /// QuoteMarkProductPolicy.ExcludeReady then removes some entries, so it can hold fewer
        /// names than _productDict.
        /// </summary>
        private readonly ObservableCollection<string> _productTypes;
        private bool _isExportMode;
        private readonly ObservableCollection<string> _exportFormatOptions;
        private readonly ObservableCollection<string> _exportMaxEdgeOptions;
        private string _exportFormat;
        private string _exportMaxEdge;
        private bool _exportSaveToFolder;
        private string _exportSaveDirectory;
        private bool _isExportSettingsOpen;
        private NamingTemplateLibrary _namingLibrary;
        private NamingTemplate _namingTemplate;
        private double _markWidth;
        private double _markHeight;
        private readonly RelayCommand _setMarkModeCommand;
        private readonly RelayCommand _setExportModeCommand;
        private readonly RelayCommand _addExportedProductCommand;
        private readonly RelayCommand _openExportSettingsCommand;
        private readonly RelayCommand _closeExportSettingsCommand;
        private readonly RelayCommand _changeExportDirectoryCommand;
        private readonly RelayCommand _resetExportDirectoryCommand;
        private readonly RelayCommand _editNamingTemplateCommand;
        private string _markProductType;
        private Product _markSelectedProduct;
        private string _markMaterial;
        private Material _markSelectedMaterial;
        private bool _isMarkHelpOpen;
        private bool _isBusy;
        /// <summary>
        /// Backing field for MarkRegistry. In mark mode the rows are tagged shapes; in export mode
        /// they are export records. Replace it only through the property so the CollectionChanged
        /// handler moves with it.
        /// </summary>
        private ObservableCollection<QuoteLineRowViewModel> _markRegistry;
        private OrderLineSummary _selectedOrderLine;
        private readonly RelayCommand _openDesktopStoreCommand;
        private readonly RelayCommand _openOrdersPageCommand;
        private readonly RelayCommand _openInvitationsCommand;
        private readonly RelayCommand _refreshCommand;
        private readonly RelayCommand _searchOrderCommand;
        private readonly RelayCommand _clearOrderCommand;
        private readonly RelayCommand _confirmMarkCommand;
        private readonly RelayCommand _clearMarkProductCommand;
        private readonly RelayCommand _clearMarkMaterialCommand;
        private readonly RelayCommand _bindSelectedLineCommand;
        private readonly RelayCommand _clearAllMarksCommand;
        private readonly RelayCommand _submitOrderCommand;
        private readonly RelayCommand<QuoteLineRowViewModel> _deleteMarkCommand;
        private readonly RelayCommand<QuoteLineRowViewModel> _locateMarkCommand;
        private readonly RelayCommand _scanDocumentCommand;
        private readonly RelayCommand _openOrderDetailCommand;
        private bool _isSearchingOrder;
        private bool _isScanningDocument;

        /// <summary>
        /// Assignment order matters here. MarkRegistry goes through its setter so renumbering is
        /// hooked up before any row arrives. The setter already raises NamingExample, which is
        /// harmless because the getter returns an empty string while _namingTemplate is still null.
        /// </summary>
        public OrderMarkViewModel()
        {
            // Dispatcher.CurrentDispatcher returns the dispatcher of whatever thread runs the
            // constructor. The view model therefore has to be created on the UI thread for
            // InvokeOnDispatcher to reach it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _materialTypes = new List<string>();
            _productDict = new Dictionary<string, Product>(StringComparer.Ordinal);
            _materialDict = new Dictionary<string, Material>(StringComparer.Ordinal);
            _productById = new Dictionary<string, Product>(StringComparer.Ordinal);
            _materialById = new Dictionary<string, Material>(StringComparer.Ordinal);
            _searchOrderNo = string.Empty;
            _exportFormatOptions = new ObservableCollection<string>
            {
                "JPG",
                "PNG",
                "PDF",
            };
            _exportMaxEdgeOptions = new ObservableCollection<string>
            {
                "8192",
                "4096",
                "2048",
                "1080",
                "不限制",
            };
            // Both defaults are entries of the option lists above. ResolveExportMaxEdge turns
            // "4096" into 4096.
            _exportFormat = "PNG";
            _exportMaxEdge = "4096";
            // Assigned through the property, not the field, so OnMarkRegistryCollectionChanged is
            // attached before the first row is inserted.
            MarkRegistry = new ObservableCollection<QuoteLineRowViewModel>();
            _productTypes = new ObservableCollection<string>();
            _openDesktopStoreCommand = new RelayCommand(OpenDesktopStore);
            _openOrdersPageCommand = new RelayCommand(OpenOrdersPage);
            _openInvitationsCommand = new RelayCommand(OpenInvitations);
            _refreshCommand = new RelayCommand(Refresh);
            _searchOrderCommand = new RelayCommand(SearchOrder);
            _clearOrderCommand = new RelayCommand(ClearOrder);
            _confirmMarkCommand = new RelayCommand(ConfirmMark);
            _clearMarkProductCommand = new RelayCommand(ClearMarkProduct);
            _clearMarkMaterialCommand = new RelayCommand(ClearMarkMaterial);
            _bindSelectedLineCommand = new RelayCommand(BindSelectedLine);
            _clearAllMarksCommand = new RelayCommand(ClearAllMarks);
            _submitOrderCommand = new RelayCommand(SubmitOrder);
            _deleteMarkCommand = new RelayCommand<QuoteLineRowViewModel>(DeleteMark);
            _locateMarkCommand = new RelayCommand<QuoteLineRowViewModel>(LocateMark);
            _scanDocumentCommand = new RelayCommand(ScanDocument);
            _openOrderDetailCommand = new RelayCommand(OpenOrderDetail);
            _setMarkModeCommand = new RelayCommand(SetMarkMode);
            _setExportModeCommand = new RelayCommand(SetExportMode);
            _addExportedProductCommand = new RelayCommand(AddExportedProduct);
            _openExportSettingsCommand = new RelayCommand(OpenExportSettings);
            _closeExportSettingsCommand = new RelayCommand(CloseExportSettings);
            _changeExportDirectoryCommand = new RelayCommand(ChooseExportFolder);
            _resetExportDirectoryCommand = new RelayCommand(ResetExportPath);
            _editNamingTemplateCommand = new RelayCommand(EditNamingTemplate);

            // Runs before LoadStore so _namingTemplate exists before store data arrives. If it
            // fails, the catch inside falls back to the library default.
            InitializeExportNamingTemplate();

            // Subscribed only when the services exist at construction time. If
            // AttachBridge.Services is null here, this instance never hears about store or session
            // changes.
            if (AttachBridge.Services?.SelroNex != null)
            {
                AttachBridge.Services.SelroNex.CurrentStoreChanged += OnCurrentStoreChanged;
            }
            // 登录/登出：会话变了就重新加载，以便切到“未登录空态”或恢复数据。
            if (AttachBridge.Services?.Session != null)
            {
                // Baseline for OnSessionChanged. Without it, the first event would compare against
                // false and could trigger a needless reload.
                _sessionHasActiveSession = AttachBridge.Services.Session.HasActiveSession;
                AttachBridge.Services.Session.SessionChanged += OnSessionChanged;
            }
            // The initial load passes resetOrder true, so once a store is found SelectedOrder
            // becomes the "请输入订单号后搜索" placeholder.
            LoadStore(true);
        }

        /// <summary>
        /// The store id argument is not used. Any store change triggers a full reload that also
        /// resets the selected order.
        /// </summary>
        private void OnCurrentStoreChanged(string storeId)
        {
            // The event may be raised off the UI thread. LoadStore touches bound properties and
            // collections, so it is marshalled first.
            InvokeOnDispatcher(() => LoadStore(true));
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            InvokeOnDispatcher(() =>
            {
                var active = AttachBridge.Services.Session?.HasActiveSession ?? false;
                // Events that repeat the current state are dropped, so logging in twice in a row
                // does not reload twice.
                if (active == _sessionHasActiveSession)
                {
                    return;
                }
                _sessionHasActiveSession = active;
                // A visible window reloads immediately, switching to the Empty state on logout or
                // fetching data on login. A hidden window only remembers that a reload is owed.
                if (_isMiniWindowOpen)
                {
                    LoadStore(true);
                    return;
                }
                // 窗口不可见时只记下，等再次显示时重新加载。
                _wantsRefresh = true;
            });
        }

        /// <summary>
        /// Meant to be called as the mini window shows or hides. Every show calls RefreshSelection,
        /// but a reload happens only when a session flip was recorded while the window was hidden.
        /// </summary>
        internal void SetIsMiniWindowOpen(bool isOpen)
        {
            _isMiniWindowOpen = isOpen;
            if (!isOpen)
            {
                return;
            }
            RefreshSelection();
            if (!_wantsRefresh)
            {
                return;
            }
            // The flag is cleared before LoadStore so a reload is owed at most once per recorded
            // flip.
            _wantsRefresh = false;
            LoadStore(true);
        }

        /// <summary>
        /// Runs the action synchronously when already on the dispatcher thread, or when no
        /// dispatcher was captured. Otherwise it queues the action with BeginInvoke and returns at
        /// once, so callers never wait for it.
        /// </summary>
        private void InvokeOnDispatcher(Action action)
        {
            var dispatcher = _dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(action);
                return;
            }
            action();
        }

        public StoreInfo CurrentStore
        {
            get => _currentStore;
            set
            {
                // There is no equality check, so assigning the same store still raises both
                // notifications.
                _currentStore = value;
                RaisePropertyChanged(nameof(CurrentStore));
                RaisePropertyChanged(nameof(HasCurrentStore));
            }
        }

        public bool HasCurrentStore => CurrentStore != null;

        /// <summary>
        /// Ignores repeated values. A real change also notifies IsEmpty, HasStore and OverlayState,
        /// which are all derived from State.
        /// </summary>
        public LoadState State
        {
            get => _state;
            set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                RaisePropertyChanged(nameof(State));
                RaisePropertyChanged(nameof(IsEmpty));
                RaisePropertyChanged(nameof(HasStore));
                RaisePropertyChanged(nameof(OverlayState));
            }
        }

        public bool IsEmpty => State == LoadState.Empty;

        public bool HasStore => State == LoadState.Ready;

        /// <summary>
        /// Maps Empty to None and leaves Loading, Error and Ready unchanged. For example, State
        /// Empty gives OverlayState None, and State Error gives Error.
        /// </summary>
        public LoadState OverlayState => State == LoadState.Empty ? LoadState.None : State;

        public int PendingInvitationCount
        {
            get => _pendingInvitationCount;
            set
            {
                if (_pendingInvitationCount == value)
                {
                    return;
                }
                _pendingInvitationCount = value;
                RaisePropertyChanged(nameof(PendingInvitationCount));
                RaisePropertyChanged(nameof(HasPendingInvitations));
                RaisePropertyChanged(nameof(InvitationHint));
            }
        }

        public bool HasPendingInvitations => _pendingInvitationCount > 0;

        /// <summary>
        /// For a count of 3 this gives "有 3 条待处理邀请". For 0 it gives an empty string, and
        /// HasPendingInvitations is false.
        /// </summary>
        public string InvitationHint => HasPendingInvitations
            ? string.Format("有 {0} 条待处理邀请", PendingInvitationCount)
            : string.Empty;

        /// <summary>CorelDRAW 连接是否可用；取不到服务时视为可用。</summary>
        public bool IsCdrConnected
        {
            // Evaluated on every read. Besides a missing service, any exception thrown while
            // locating the service or reading IsConnected is also reported as connected.
            get
            {
                try
                {
                    var svc = CdrServiceLocator.Current;
                    return svc == null || svc.IsConnected;
                }
                catch { return true; }
            }
        }

        public bool IsCdrDisconnected => !IsCdrConnected;

        public string SearchOrderNo
        {
            get => _searchOrderNo;
            set
            {
                // No equality check and no trimming. SearchOrder trims the value when the search
                // runs.
                _searchOrderNo = value;
                RaisePropertyChanged(nameof(SearchOrderNo));
            }
        }

        public OrderSummary SelectedOrder
        {
            get => _selectedOrder;
            set
            {
                // Reference comparison, so assigning a freshly fetched but identical order still
                // counts as a change. Clearing SelectedOrderLine first unhooks the old line's
                // PropertyChanged handler.
                if (ReferenceEquals(_selectedOrder, value))
                {
                    return;
                }
                _selectedOrder = value;
                // 订单一换，旧订单的选中行就失效了。
                SelectedOrderLine = null;
                RaisePropertyChanged(nameof(SelectedOrder));
                RaisePropertyChanged(nameof(HasSelectedOrder));
                RaisePropertyChanged(nameof(HasNoSelectedOrder));
                RaisePropertyChanged(nameof(OrderLines));
                RaisePropertyChanged(nameof(HasOrderLines));
                RaisePropertyChanged(nameof(HasNoOrderLines));
                RaisePropertyChanged(nameof(StatusLine));
                RaisePropertyChanged(nameof(SubmitButtonText));
            }
        }

        /// <summary>
        /// A summary flagged IsPlaceholder counts as no order. That state drives HasOrderLines,
        /// StatusLine, SubmitButtonText and the order number used at submit.
        /// </summary>
        public bool HasSelectedOrder => SelectedOrder != null && !SelectedOrder.IsPlaceholder;

        public bool HasNoSelectedOrder => !HasSelectedOrder;

        /// <summary>
        /// Requires a real order with a non-null, non-empty line list. A placeholder with lines
        /// still reports no lines.
        /// </summary>
        public bool HasOrderLines => HasSelectedOrder && SelectedOrder.Lines != null && SelectedOrder.Lines.Count > 0;

        public bool HasNoOrderLines => !HasOrderLines;

        public List<OrderLineSummary> OrderLines => SelectedOrder?.Lines;

        public bool OrderNotFound
        {
            get => _orderNotFound;
            set
            {
                // No equality check. SearchOrder resets it to false at the start of every search.
                _orderNotFound = value;
                RaisePropertyChanged(nameof(OrderNotFound));
            }
        }

        public string StatusLine
        {
            get
            {
                // The prompt is shown for both null and placeholder orders. Otherwise the same
                // four fields appear as in the submit dialog's OrderSummary.
                if (!HasSelectedOrder)
                {
                    return "请输入订单号";
                }
                return string.Format(
                    "订单: {0}  客户: {1}  商品: {2}  合计: {3}",
                    SelectedOrder.OrderNo,
                    SelectedOrder.CustomerName,
                    SelectedOrder.ProductSummary,
                    SelectedOrder.TotalAmount);
            }
        }

        public ObservableCollection<string> ProductTypes => _productTypes;

        // 商品 / 材料字典的拉取状态。
        public string DictLoadFailedHint =>
            QuoteDictHintPolicy.LoadFailedHint(_productDictOrigin, _materialDictOrigin);

        /// <summary>
        /// Failure is defined as a non-empty hint, so QuoteDictHintPolicy.LoadFailedHint must
        /// return a non-null string. LoadQuoteCatalogAsync raises both properties after rebuilding
        /// the dictionaries.
        /// </summary>
        public bool HasDictLoadFailed => DictLoadFailedHint.Length > 0;

        public bool IsExportMode
        {
            get => _isExportMode;
            set
            {
                // Mode changes repaint every text that reads IsExportMode, plus NamingExample, so
                // the preview switches without any other trigger.
                if (_isExportMode == value)
                {
                    return;
                }
                _isExportMode = value;
                RaisePropertyChanged(nameof(IsExportMode));
                RaisePropertyChanged(nameof(IsMarkMode));
                RaisePropertyChanged(nameof(MarkCountDisplay));
                RaisePropertyChanged(nameof(SubmitButtonText));
                RaisePropertyChanged(nameof(RegistryEmptyText));
                RaisePropertyChanged(nameof(RegistryEmptyHint));
                RaisePropertyChanged(nameof(NamingExample));
            }
        }

        public bool IsMarkMode => !IsExportMode;

        public string RegistryEmptyText => IsExportMode
            ? "添加到导出表后将在这里显示。"
            : "框选设计图或使用标记商品后将在这里显示。";

        public string RegistryEmptyHint => IsExportMode
            ? "\u2022 [添加到导出表] 为当前A4页面创建记录。\n" +
              "\u2022 [导出并提交] 保存所有记录的图片。"
            : "\u2022 CDR 单击商品可直接载入商品 / 材料 / 尺寸 / 名称。\n" +
              "\u2022 [标记商品] 为选定商品标记ID和编号。";

        public ObservableCollection<string> ExportFormatOptions => _exportFormatOptions;

        public ObservableCollection<string> ExportMaxEdgeOptions => _exportMaxEdgeOptions;

        public string ExportFormat
        {
            get => _exportFormat;
            set
            {
                if (_exportFormat == value)
                {
                    return;
                }
                _exportFormat = value;
                RaisePropertyChanged(nameof(ExportFormat));
                RaisePropertyChanged(nameof(ExportSettingsSummary));
                RaisePropertyChanged(nameof(NamingExample));
            }
        }

        public string ExportMaxEdge
        {
            get => _exportMaxEdge;
            set
            {
                if (_exportMaxEdge == value)
                {
                    return;
                }
                _exportMaxEdge = value;
                RaisePropertyChanged(nameof(ExportMaxEdge));
                RaisePropertyChanged(nameof(ExportSettingsSummary));
            }
        }

        public bool ExportSaveToFolder
        {
            get => _exportSaveToFolder;
            set
            {
                if (_exportSaveToFolder == value)
                {
                    return;
                }
                _exportSaveToFolder = value;
                RaisePropertyChanged(nameof(ExportSaveToFolder));
                RaisePropertyChanged(nameof(ExportSettingsSummary));
            }
        }

        public string ExportSaveDirectory
        {
            get => _exportSaveDirectory;
            set
            {
                if (_exportSaveDirectory == value)
                {
                    return;
                }
                _exportSaveDirectory = value;
                RaisePropertyChanged(nameof(ExportSaveDirectory));
                RaisePropertyChanged(nameof(HasCustomExportPath));
                RaisePropertyChanged(nameof(ExportSavePathDisplay));
            }
        }

        public bool HasCustomExportPath => !string.IsNullOrEmpty(ExportSaveDirectory);

        public string ExportSavePathDisplay =>
            HasCustomExportPath ? ExportSaveDirectory : "(暂未保存到自定义目录)";

        /// <summary>
        /// With the defaults and no folder chosen this reads "PNG | 4096 | 保存到原图目录". A max-edge
        /// value carrying a full-width bracket note is shortened by StripNoteSuffix first.
        /// </summary>
        public string ExportSettingsSummary =>
            ExportFormat + " | " + StripNoteSuffix(ExportMaxEdge) + " | "
            + (ExportSaveToFolder ? "保存到指定文件夹" : "保存到原图目录");

        /// <summary>
        /// 去掉选项值末尾用全角括号 `（...）` 附加的注记。
        /// </summary>
        private static string StripNoteSuffix(string value)
        {
            // For "4096（推荐）" the bracket is found at index 4 and the result is "4096". When the
            // bracket is missing or sits at index 0, the value comes back unchanged, so it is
            // never cut to an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            int paren = value.IndexOf('（');
            if (paren <= 0)
            {
                return value;
            }
            return value.Substring(0, paren).Trim();
        }

        public bool IsExportSettingsOpen
        {
            get => _isExportSettingsOpen;
            set
            {
                if (_isExportSettingsOpen == value)
                {
                    return;
                }
                _isExportSettingsOpen = value;
                RaisePropertyChanged(nameof(IsExportSettingsOpen));
            }
        }

        public string NamingExample
        {
            get
            {
                // Stays empty until InitializeExportNamingTemplate or EditNamingTemplate has set a
                // template. The extension passed in follows ExportFormat.
                if (_namingTemplate == null)
                {
                    return string.Empty;
                }
                return FileNameBuilder.Build(_namingTemplate, BuildNamingContext(), ResolveExportExtension());
            }
        }

        private NamingTokenContext BuildNamingContext()
        {
            // Builds a preview context for the next registry row. With 2 rows, Index and Total are
            // both 3; with an empty registry both are 1. Size tokens count as known only when both
            // mark dimensions are positive, so a 0 width leaves size unknown.
            bool previewKnowsSize = _markWidth > 0 && _markHeight > 0;
            var ctx = new NamingTokenContext
            {
                PreviewMode = true,
                SizeKnown = previewKnowsSize,
                SequenceKnown = true,
                Index = MarkRegistry.Count + 1,
                Total = Math.Max(1, MarkRegistry.Count + 1),
            };
            if (previewKnowsSize)
            {
                ctx.SizeWidthMm = _markWidth;
                ctx.SizeHeightMm = _markHeight;
            }
            // Null names become empty strings and are trimmed before they fill the per-run values.
            var product = (MarkProductType ?? string.Empty).Trim();
            var material = (MarkMaterial ?? string.Empty).Trim();
            FillCustomBuiltinForRun(ctx, product, material);
            return ctx;
        }

        /// <summary>
        /// Fills PerRunValues, keyed by segment Id, for each Product or Material builtin segment.
        /// The first gets the product text and the second the material text. Null segments and all
        /// other kinds are skipped, and a null template or segment list leaves the context
        /// untouched.
        /// </summary>
        private void FillCustomBuiltinForRun(NamingTokenContext ctx, string product, string material)
        {
            if (_namingTemplate == null || _namingTemplate.Segments == null)
            {
                return;
            }
            foreach (var seg in _namingTemplate.Segments)
            {
                if (seg == null)
                {
                    continue;
                }
                if (seg.Builtin == NamingBuiltinKind.Product)
                {
                    ctx.PerRunValues[seg.Id] = product;
                }
                else if (seg.Builtin == NamingBuiltinKind.Material)
                {
                    ctx.PerRunValues[seg.Id] = material;
                }
            }
        }

        private void RaiseNamingPreview()
        {
            RaisePropertyChanged(nameof(NamingExample));
        }

        public RelayCommand SetMarkModeCommand => _setMarkModeCommand;

        public RelayCommand SetExportModeCommand => _setExportModeCommand;

        public RelayCommand AddExportedProductCommand => _addExportedProductCommand;

        public RelayCommand OpenExportSettingsCommand => _openExportSettingsCommand;

        public RelayCommand CloseExportSettingsCommand => _closeExportSettingsCommand;

        public RelayCommand ChangeExportDirectoryCommand => _changeExportDirectoryCommand;

        public RelayCommand ResetExportDirectoryCommand => _resetExportDirectoryCommand;

        public RelayCommand EditNamingFormatCommand => _editNamingTemplateCommand;

        public string MarkProductType
        {
            get => _markProductType;
            set
            {
                // Compares the raw value, so changing only spaces still counts as a change.
                if (_markProductType == value) return;
                _markProductType = value;
                RaisePropertyChanged(nameof(MarkProductType));
                // 手动改名后，之前从字典选中的商品不再对应。
                var sel = MarkSelectedProduct;
                // A selection survives only when its trimmed Name equals the trimmed new value
                // under ordinal comparison. For example, selected "Sticker" with typed " Sticker "
                // is kept, while typed "sticker" drops it and IsMarkProductCustom becomes true.
                if (sel != null
                    && !string.Equals((sel.Name ?? string.Empty).Trim(),
                        (value ?? string.Empty).Trim(), StringComparison.Ordinal))
                {
                    MarkSelectedProduct = null;
                }
                // The naming preview is raised after every accepted change because product text
                // feeds the Product segment.
                RaiseNamingPreview();
            }
        }

        public Product MarkSelectedProduct
        {
            get => _markSelectedProduct;
            // Private setter, written only by ApplyMarkProductSelection, ClearMarkProduct, the
            // name check above and the catalog reload.
            private set
            {
                if (ReferenceEquals(_markSelectedProduct, value))
                {
                    return;
                }
                _markSelectedProduct = value;
                RaisePropertyChanged(nameof(MarkSelectedProduct));
                RaisePropertyChanged(nameof(HasMarkProduct));
                RaisePropertyChanged(nameof(IsMarkProductCustom));
            }
        }

        public bool HasMarkProduct => MarkSelectedProduct != null;

        public bool IsMarkProductCustom => MarkSelectedProduct == null;

        public string MarkMaterial
        {
            get => _markMaterial;
            set
            {
                if (_markMaterial == value) return;
                _markMaterial = value;
                RaisePropertyChanged(nameof(MarkMaterial));
                // 与 MarkProductType 对称处理。
                var sel = MarkSelectedMaterial;
                // Same rule as for products: trimmed, ordinal, case-sensitive equality keeps the
                // selected material, and anything else clears it.
                if (sel != null
                    && !string.Equals((sel.Name ?? string.Empty).Trim(),
                        (value ?? string.Empty).Trim(), StringComparison.Ordinal))
                {
                    MarkSelectedMaterial = null;
                }
                RaiseNamingPreview();
            }
        }

        public Material MarkSelectedMaterial
        {
            get => _markSelectedMaterial;
            private set
            {
                if (ReferenceEquals(_markSelectedMaterial, value))
                {
                    return;
                }
                _markSelectedMaterial = value;
                RaisePropertyChanged(nameof(MarkSelectedMaterial));
                RaisePropertyChanged(nameof(HasMarkMaterial));
                RaisePropertyChanged(nameof(IsMarkMaterialCustom));
            }
        }

        public bool HasMarkMaterial => MarkSelectedMaterial != null;

        public bool IsMarkMaterialCustom => MarkSelectedMaterial == null;

        public bool IsMarkHelpOpen
        {
            get => _isMarkHelpOpen;
            set
            {
                if (_isMarkHelpOpen == value) return;
                _isMarkHelpOpen = value;
                RaisePropertyChanged(nameof(IsMarkHelpOpen));
            }
        }

        public void ApplyMarkProductSelection(Product product)
        {
            if (product == null)
            {
                return;
            }
            // The selection is set before the name, so the name setter compares the new product
            // with its own Name and keeps it. A product with a null Name also survives, because
            // both sides become empty.
            MarkSelectedProduct = product;
            MarkProductType = product.Name;
        }

        public void ApplyMarkMaterialSelection(Material material)
        {
            if (material == null)
            {
                return;
            }
            MarkSelectedMaterial = material;
            MarkMaterial = material.Name;
        }

        private void ClearMarkProduct()
        {
            // Clearing the selection first leaves the name setter nothing to compare, so it only
            // stores null and refreshes the preview.
            MarkSelectedProduct = null;
            MarkProductType = null;
        }

        private void ClearMarkMaterial()
        {
            MarkSelectedMaterial = null;
            MarkMaterial = null;
        }

        /// <summary>名字在当前店铺可选字典里的商品。</summary>
        internal List<Product> GetMatchingProducts() => ProductTypes
            .Where(name => _productDict.ContainsKey(name))
            .Select(name => _productDict[name])
            .ToList();

        /// <summary>
        /// Both matching helpers keep the order of their name list and skip names that have no
        /// dictionary entry. Names dropped by ExcludeReady never appear among the products.
        /// </summary>
        internal List<Material> GetMatchingMaterials() => _materialTypes
            .Where(name => _materialDict.ContainsKey(name))
            .Select(name => _materialDict[name])
            .ToList();

        /// <summary>
        /// 从状态仓库读取已保存的命名模板库；没有可用模板时补一份默认模板并保存。
        /// </summary>
        private void InitializeExportNamingTemplate()
        {
            // The custom template is chosen by Id, ignoring case. When none exists, a seed with
            // Product, Material, Size in mm and a Sequence segment is added and persisted at once.
            // Any exception discards the stored library and uses the default library's Current
            // template without saving it.
            try
            {
                var bag = AttachBridge.Services?.State;
                // FromJson receives null when there is no state bag, and the code then falls back
                // to CreateWithDefault.
                _namingLibrary = NamingTemplateLibrary.FromJson(bag == null ? null : bag.BatchExportNamingLibrary);
                if (_namingLibrary == null)
                {
                    _namingLibrary = NamingTemplateLibrary.CreateWithDefault();
                }
                _namingTemplate = _namingLibrary.Templates == null
                    ? null
                    : _namingLibrary.Templates.FirstOrDefault(t => string.Equals(
                        t.Id, NamingTemplateLibrary.CustomTemplateId, StringComparison.OrdinalIgnoreCase));
                if (_namingTemplate == null)
                {
                    var seed = NamingTemplate.CreateNew("自定义");
                    seed.Id = NamingTemplateLibrary.CustomTemplateId;
                    seed.Segments.Add(NamingSegment.Product());
                    seed.Segments.Add(NamingSegment.Material());
                    seed.Segments.Add(NamingSegment.Size("mm", 0));
                    seed.Segments.Add(NamingSegment.Sequence(3, 1));
                    _namingLibrary.Templates.Add(seed);
                    _namingTemplate = seed;
                    PersistNamingLibrary();
                }
            }
            catch
            {
                _namingLibrary = NamingTemplateLibrary.CreateWithDefault();
                _namingTemplate = _namingLibrary.Current();
            }

            RaiseNamingPreview();
        }

        /// <summary>
        /// Writes the whole library back as JSON. It does nothing without a state bag or a library,
        /// and storage errors do not reach the caller.
        /// </summary>
        private void PersistNamingLibrary()
        {
            try
            {
                var bag = AttachBridge.Services?.State;
                if (bag != null && _namingLibrary != null)
                {
                    bag.BatchExportNamingLibrary = _namingLibrary.ToJson();
                }
            }
            catch
            {
                // 存储异常静默忽略，避免阻断导出主流程。
            }
        }

        private void SetMarkMode()
        {
            IsExportMode = false;
        }

        /// <summary>
        /// Unlike SetMarkMode, entering export mode also refreshes the selection state.
        /// </summary>
        private void SetExportMode()
        {
            IsExportMode = true;
            RefreshSelection();
        }

        private void OpenExportSettings()
        {
            IsExportSettingsOpen = true;
        }

        private void CloseExportSettings()
        {
            IsExportSettingsOpen = false;
        }

        /// <summary>
        /// Starts in the saved folder only when that folder still exists. Confirming both stores
        /// the path and switches ExportSaveToFolder on. Cancelling changes neither value, and
        /// dialog errors become a status toast.
        /// </summary>
        private void ChooseExportFolder()
        {
            try
            {
                using (var dlg = new WinForms.FolderBrowserDialog())
                {
                    if (HasCustomExportPath && Directory.Exists(ExportSaveDirectory))
                    {
                        dlg.SelectedPath = ExportSaveDirectory;
                    }
                    if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        ExportSaveDirectory = dlg.SelectedPath;
                        ExportSaveToFolder = true;
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("选择文件夹失败: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Only the folder is cleared and ExportSaveToFolder keeps its value.
        /// ResolveExportDirectory then falls back to the image's own folder.
        /// </summary>
        private void ResetExportPath()
        {
            ExportSaveDirectory = null;
        }

        private void EditNamingTemplate()
        {
            try
            {
                // A null result means the dialog was cancelled, and the current library stays
                // untouched.
                var result = NamingFormatDialog.Edit(null, _namingLibrary, ResolveExportExtension());
                if (result == null)
                {
                    return;
                }
                _namingLibrary = result;
                // Prefers the custom template in the edited library, falls back to its Current
                // template, then persists and refreshes the preview.
                _namingTemplate = _namingLibrary.Templates == null
                    ? null
                    : _namingLibrary.Templates.FirstOrDefault(t => string.Equals(
                        t.Id, NamingTemplateLibrary.CustomTemplateId, StringComparison.OrdinalIgnoreCase));
                if (_namingTemplate == null)
                {
                    _namingTemplate = _namingLibrary.Current();
                }
                PersistNamingLibrary();
                RaiseNamingPreview();
            }
            catch (Exception ex)
            {
                SetStatus("打开命名模板失败: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Only "JPG" selects ".jpg"; every other format, PDF included, yields ".png".
        /// ResolveExportContainer follows the same split.
        /// </summary>
        private string ResolveExportExtension()
        {
            return ExportFormat == "JPG" ? ".jpg" : ".png";
        }

        private string ResolveExportContainer()
        {
            return ExportFormat == "JPG" ? "JPG" : "PNG";
        }

        private string ResolveExportColorMode()
        {
            // PDF selects "RGB"; JPG and PNG select "RGBA".
            return ExportFormat == "PDF" ? "RGB" : "RGBA";
        }

        /// <summary>
        /// Turns the chosen text into a pixel limit. Any value other than the four numeric options,
        /// "不限制" included, gives 0.
        /// </summary>
        private int ResolveExportMaxEdge()
        {
            if (ExportMaxEdge == "8192") return 8192;
            if (ExportMaxEdge == "4096") return 4096;
            if (ExportMaxEdge == "2048") return 2048;
            if (ExportMaxEdge == "1080") return 1080;
            return 0;
        }

        /// <summary>
        /// Precedence is the custom folder, then the folder of imagePath, then the desktop. For
        /// example, with no custom folder and imagePath "D:\\art\\a.png", the result is "D:\\art".
        /// </summary>
        private string ResolveExportDirectory(string imagePath)
        {
            if (!string.IsNullOrEmpty(ExportSaveDirectory))
            {
                return ExportSaveDirectory;
            }
            if (!string.IsNullOrEmpty(imagePath))
            {
                string folder = Path.GetDirectoryName(imagePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    return folder;
                }
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// async void on a command, so any exception has to be caught here to reach the user as a
        /// toast. The busy flag is set before the first await, so a second click during the export
        /// returns at the guard.
        /// </summary>
        private async void AddExportedProduct()
        {
            if (_isBusy || _isScanningDocument)
            {
                return;
            }
            _isBusy = true;
            try
            {
                await AddExportedProductAsync();
            }
            catch (Exception ex)
            {
                SetStatus("导出失败: " + ex.Message, true);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Decodes the first frame with OnLoad, so pixels are read during the call. It writes a PNG
        /// preview capped at 1024 px to "&lt;name&gt;_preview.png" and returns PNG thumbnail bytes
        /// capped at 256 px. For 4000×2000: scale 0.256 gives 1024×512, then 0.25 gives 256×128.
        /// Any failure returns null, but previewPath may already be set.
        /// </summary>
        private static byte[] CreatePreviewImage(string imagePath, string outputDirectory, string sourceName, out string previewPath)
        {
            previewPath = null;
            try
            {
                BitmapFrame frame = BitmapDecoder.Create(
                    new Uri(imagePath, UriKind.Absolute),
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
                int maxSide = Math.Max(frame.PixelWidth, frame.PixelHeight);
                // Images whose longer side is 1024 px or less are not rescaled, and their frame is
                // used as the preview directly.
                double scale = maxSide > 1024 ? 1024d / maxSide : 1d;
                BitmapSource preview = scale < 1d
                    ? (BitmapSource)new TransformedBitmap(frame, new ScaleTransform(scale, scale))
                    : frame;
                var previewEncoder = new PngBitmapEncoder();
                previewEncoder.Frames.Add(BitmapFrame.Create(preview));
                previewPath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(sourceName) + "_preview.png");
                using (var file = File.Create(previewPath))
                {
                    previewEncoder.Save(file);
                }

                int previewSide = Math.Max(preview.PixelWidth, preview.PixelHeight);
                double thumbScale = previewSide > 256 ? 256d / previewSide : 1d;
                BitmapSource thumb = thumbScale < 1d
                    ? new TransformedBitmap(preview, new ScaleTransform(thumbScale, thumbScale))
                    : preview;
                var thumbEncoder = new PngBitmapEncoder();
                thumbEncoder.Frames.Add(BitmapFrame.Create(thumb));
                using (var stream = new MemoryStream())
                {
                    thumbEncoder.Save(stream);
                    return stream.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes only paths flagged as temporary. Null or empty paths and delete errors are
        /// ignored.
        /// </summary>
        private static void DeleteTempFile(string path, bool isTemp)
        {
            if (!isTemp || string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guard pattern as the other commands: nothing starts while a scan or any busy
        /// operation runs, and failures surface as a "标记失败" toast.
        /// </summary>
        private async void ConfirmMark()
        {
            if (_isBusy || _isScanningDocument)
            {
                return;
            }
            _isBusy = true;
            try
            {
                await ApplyMarkToSelectionAsync();
            }
            catch (Exception ex)
            {
                SetStatus("标记失败: " + ex.Message, true);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// A missing or already marked line returns before the busy flag is taken, so no state
        /// changes for it.
        /// </summary>
        private async void BindSelectedLine()
        {
            if (_isBusy || _isScanningDocument)
            {
                return;
            }
            var line = SelectedOrderLine;
            if (line == null || line.IsMarked)
            {
                return;
            }
            _isBusy = true;
            try
            {
                await BindLineToSelectionAsync(line);
            }
            catch (Exception ex)
            {
                SetStatus("绑定失败: " + ex.Message, true);
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async Task ApplyMarkToSelectionAsync()
        {
            // Both names go through NormalizeName before the ready check and tagging, so trimmed
            // or normalised text is what gets written to the shapes.
            var product = QuoteMarkProductPolicy.NormalizeName(MarkProductType);
            var material = QuoteMarkProductPolicy.NormalizeName(MarkMaterial);
            // When IsReadyName reports true for the product against the current dictionary,
            // marking is refused with a status message and no shape is tagged.
            if (QuoteMarkProductPolicy.IsReadyName(product, _productDict))
            {
                SetStatus("该商品名称不可用于标记，请重新选择商品", true);
                return;
            }
            // Only product and material are passed, and every other argument is null or false. A
            // null result or one without rows ends the method silently.
            var result = await TagSelectedShapesAsync(product, material, null, null, null, null, false, false, null, null);
            if (result == null || result.Rows.Count == 0)
            {
                return;
            }
            ApplyMarkPreview(result);
            // The prefix shows whether any existing registry rows were overwritten. For example,
            // product "X" over 2 new rows with no replacement gives "已标记 X × 2 个"; one row without
            // a product gives the prefix plus that row's SizeDisplay.
            var prefix = result.GetReplacedRows().Count > 0 ? "已覆盖标记 " : "已标记 ";
            if (string.IsNullOrEmpty(product))
            {
                ShowToast(result.Rows.Count == 1
                    ? prefix + result.Rows[0].SizeDisplay
                    : string.Format("{0}{1} 个对象", prefix, result.Rows.Count), ToastKind.Success);
            }
            else
            {
                ShowToast(result.Rows.Count == 1
                    ? prefix + product + " · " + result.Rows[0].SizeDisplay
                    : string.Format("{0}{1} × {2} 个", prefix, product, result.Rows.Count), ToastKind.Success);
            }
        }

        /// <summary>
        /// Compares two selection snapshots position by position: Index, StaticId, whether a tag is
        /// present (a read error counts as present) and TagId, with null equal to empty. Differing
        /// counts, or a null list on either side, count as different.
        /// </summary>
        private static bool SameSelection(List<CdrSelectedTagInfo> first, List<CdrSelectedTagInfo> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].Index != second[i].Index)
                {
                    return false;
                }
                if (first[i].StaticId != second[i].StaticId)
                {
                    return false;
                }
                if ((first[i].HasTag || first[i].ReadError) != (second[i].HasTag || second[i].ReadError))
                {
                    return false;
                }
                if (!string.Equals(first[i].TagId ?? string.Empty, second[i].TagId ?? string.Empty, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        private QuoteLineRowViewModel FindRegistryMark(CdrSelectedTagInfo tagInfo, string documentId)
        {
            // Only original tags that carry an id can match a registry row.
            if (tagInfo == null || string.IsNullOrEmpty(tagInfo.TagId) || !tagInfo.TagIsOriginal)
            {
                return null;
            }
            // The Guid must match exactly. The document id matches ignoring case, and an empty
            // DocId on either side acts as a wildcard.
            return MarkRegistry.FirstOrDefault(m =>
                string.Equals(m.MarkGuid ?? string.Empty, tagInfo.TagId, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(m.DocId) || string.IsNullOrEmpty(documentId)
                    || string.Equals(m.DocId, documentId, StringComparison.OrdinalIgnoreCase)));
        }

        private StatusMessage BuildOverwriteMessage(List<CdrSelectedTagInfo> tags, int shapeCount, string product,
            string material, string documentId, bool replaceExisting)
        {
            // Shows at most two distinct original tag ids joined with "、". Without any original
            // tag the text is "未知".
            var tagIds = tags
                .Where(t => t.TagIsOriginal)
                .Select(t => t.TagId)
                .Distinct()
                .Take(2)
                .ToList();
            string tagText = tagIds.Count > 0 ? string.Join("、", tagIds) : "未知";
            var registryRefs = GetMarkRowRefs();
            // The location wording depends on whether every selected tag is already in the
            // registry, per MarkDuplicatePolicy against a snapshot of the registry rows.
            string location = MarkOverwriteTextPolicy.LocationText(
                tags.All(t => MarkDuplicatePolicy.IsInRegistry(t, documentId, registryRefs)));
            string productText = string.IsNullOrWhiteSpace(product) ? "未填写" : product.Trim();
            string materialText = string.IsNullOrWhiteSpace(material) ? "未填写" : material.Trim();
            string target = productText + " | " + materialText;
            string message;
            // Three wordings exist: several shapes report counts and tag ids; a single untagged
            // shape (empty TagProductType) asks to mark; a single tagged shape asks to overwrite.
            // The single-shape branches read tags[0], so the list must not be empty there.
            if (shapeCount > 1)
            {
                message = string.Format("已选中 {0} 个对象（{1} 个标记）{2}，包含 {3}，是否覆盖？",
                    shapeCount, tags.Count, location, tagText);
            }
            else if (string.IsNullOrEmpty(tags[0].TagProductType))
            {
                message = "是否将选中对象标记为 " + target + "？";
            }
            else
            {
                message = "选中对象" + location + " 已标记为 " + tagText + "，是否覆盖为 " + target + "？";
            }
            // The note changes when any selected tag belongs to a registry row that came from an
            // order.
            bool hasSourceOrder = tags.Any(t =>
            {
                var row = FindRegistryMark(t, documentId);
                return row != null && row.HasSourceOrder;
            });
            var status = new StatusMessage
            {
                Message = message,
                Note = MarkOverwriteTextPolicy.Note(hasSourceOrder, replaceExisting),
                IsEnabled = true,
            };
            // SetBusy is passed true only when more than one shape is selected.
            status.SetBusy(shapeCount > 1);
            return status;
        }

        private void ApplyMarkPreview(MarkPreviewResult result)
        {
            if (result == null)
            {
                return;
            }
            // Replaced rows are removed first, and any order line they were bound to is cleared.
            foreach (var row in result.GetReplacedRows())
            {
                ClearLineMark(row);
                MarkRegistry.Remove(row);
            }
            // The insert position is computed after the removals and clamped to the new count; a
            // negative limit appends. For example, 5 rows with 1 replaced and limit 2 put two new
            // rows at positions 2 and 3. Each insert renumbers DisplayIndex.
            int insertAt = result.getLimit() >= 0
                ? Math.Min(result.getLimit(), MarkRegistry.Count)
                : MarkRegistry.Count;
            foreach (var row in result.Rows)
            {
                MarkRegistry.Insert(insertAt++, row);
            }
        }

        private void ResolveSubmitLine(DesignSubmitLine line)
        {
            // Captured before the product step, because that step can rewrite TagStoreId; the
            // material fallback must judge foreign ids against the tag's original store.
            string originalStoreId = line.TagStoreId;
            // When the product origin allows resolving, the line adopts the resolved id, display
            // name and link state. A found id also moves the line into _quoteStoreId. Otherwise
            // only an id judged foreign is dropped.
            if (QuoteCatalogLinkPolicy.ShouldResolve(_productDictOrigin))
            {
                var snapshot = new QuoteSnapshot { Id = line.ProductId, Name = line.ProductName, StoreId = line.TagStoreId };
                var link = QuoteBindingResolver.Resolve<Product>(snapshot, _productById, _productDict,
                    p => p.Id, p => p.Name, p => p.IsAvailable, true, _quoteStoreId);
                line.ProductId = link.Id;
                if (!string.IsNullOrEmpty(link.DisplayName))
                {
                    line.ProductName = link.DisplayName;
                }
                if (!string.IsNullOrEmpty(link.Id) && !string.IsNullOrEmpty(_quoteStoreId))
                {
                    line.TagStoreId = _quoteStoreId;
                }
                line.ProductState = link.State;
            }
            else
            {
                DropForeignId(line, originalStoreId, true);
            }
            if (QuoteCatalogLinkPolicy.ShouldResolve(_materialDictOrigin))
            {
                // This snapshot uses line.TagStoreId, which the product step may already have
                // switched to _quoteStoreId.
                var snapshot = new QuoteSnapshot { Id = line.MaterialId, Name = line.MaterialName, StoreId = line.TagStoreId };
                var link = QuoteBindingResolver.Resolve<Material>(snapshot, _materialById, _materialDict,
                    m => m.Id, m => m.Name, m => m.IsAvailable, true, _quoteStoreId);
                line.MaterialId = link.Id;
                if (!string.IsNullOrEmpty(link.DisplayName))
                {
                    line.MaterialName = link.DisplayName;
                }
                if (!string.IsNullOrEmpty(link.Id) && !string.IsNullOrEmpty(_quoteStoreId))
                {
                    line.TagStoreId = _quoteStoreId;
                }
                line.MaterialState = link.State;
                return;
            }
            DropForeignId(line, originalStoreId, false);
        }

        private void DropForeignId(DesignSubmitLine line, string tagStoreId, bool isProduct)
        {
            // A null CurrentStore is passed as a null store id. QuoteStoreGuard decides alone
            // whether the id is dropped.
            string currentStoreId = CurrentStore != null ? CurrentStore.StoreId : null;
            if (isProduct)
            {
                if (!QuoteStoreGuard.ShouldDropForeignId(line.ProductId, tagStoreId, currentStoreId))
                {
                    return;
                }
                // Dropping clears the id and marks it Unavailable, but keeps the name, so the line
                // still carries readable text.
                line.ProductId = null;
                line.ProductState = QuoteLinkState.Unavailable;
                return;
            }
            if (!QuoteStoreGuard.ShouldDropForeignId(line.MaterialId, tagStoreId, currentStoreId))
            {
                return;
            }
            line.MaterialId = null;
            line.MaterialState = QuoteLinkState.Unavailable;
        }

        private void RelinkRegistry()
        {
            foreach (var mark in MarkRegistry)
            {
                RelinkMark(mark);
            }
        }

        /// <summary>
        /// Same resolution as ResolveSubmitLine, but it writes both the type and name fields. When
        /// an origin may not be resolved, the row is left exactly as it is, with no foreign-id
        /// drop.
        /// </summary>
        private void RelinkMark(QuoteLineRowViewModel mark)
        {
            if (QuoteCatalogLinkPolicy.ShouldResolve(_productDictOrigin))
            {
                var snapshot = new QuoteSnapshot { Id = mark.ProductId, Name = mark.ProductType, StoreId = mark.TagStoreId };
                var link = QuoteBindingResolver.Resolve<Product>(snapshot, _productById, _productDict,
                    p => p.Id, p => p.Name, p => p.IsAvailable, true, _quoteStoreId);
                mark.ProductId = link.Id;
                if (!string.IsNullOrEmpty(link.DisplayName))
                {
                    mark.ProductType = link.DisplayName;
                    mark.ProductName = link.DisplayName;
                }
                if (!string.IsNullOrEmpty(link.Id) && !string.IsNullOrEmpty(_quoteStoreId))
                {
                    mark.TagStoreId = _quoteStoreId;
                }
                mark.ProductState = link.State;
            }
            if (QuoteCatalogLinkPolicy.ShouldResolve(_materialDictOrigin))
            {
                var snapshot = new QuoteSnapshot { Id = mark.MaterialId, Name = mark.Material, StoreId = mark.TagStoreId };
                var link = QuoteBindingResolver.Resolve<Material>(snapshot, _materialById, _materialDict,
                    m => m.Id, m => m.Name, m => m.IsAvailable, true, _quoteStoreId);
                mark.MaterialId = link.Id;
                if (!string.IsNullOrEmpty(link.DisplayName))
                {
                    mark.Material = link.DisplayName;
                    mark.MaterialName = link.DisplayName;
                }
                if (!string.IsNullOrEmpty(link.Id) && !string.IsNullOrEmpty(_quoteStoreId))
                {
                    mark.TagStoreId = _quoteStoreId;
                }
                mark.MaterialState = link.State;
            }
        }

        /// <summary>
        /// Strips every catalog id and marks both links Manual. Names and store ids stay, so a
        /// later RelinkRegistry can resolve the rows by name again.
        /// </summary>
        private void UnlinkRegistry()
        {
            foreach (var mark in MarkRegistry)
            {
                mark.ProductId = null;
                mark.MaterialId = null;
                mark.ProductState = QuoteLinkState.Manual;
                mark.MaterialState = QuoteLinkState.Manual;
            }
        }

        private static double ConvertToMm(double value, string unit)
        {
            // Unit matching ignores case, and null counts as mm. For example, 1.2 with "m" gives
            // 1200, 3 with "CM" gives 30, and any unknown unit is returned unchanged.
            string u = (unit ?? "mm").ToLowerInvariant();
            if (u == "m")
            {
                return value * 1000d;
            }
            if (u == "cm")
            {
                return value * 10d;
            }
            return value;
        }

        /// <summary>
        /// Two missing sizes match, and one missing does not. Both below 0.01 in magnitude count as
        /// equal. Otherwise the difference must be at most 5% of the larger magnitude: 100 against
        /// 96 gives 0.04 and matches, 100 against 94 gives 0.06 and does not.
        /// </summary>
        private static bool SizesMatch(double? first, double? second)
        {
            if (!first.HasValue && !second.HasValue)
            {
                return true;
            }
            if (!first.HasValue || !second.HasValue)
            {
                return false;
            }
            if (Math.Abs(first.Value) < 0.01 && Math.Abs(second.Value) < 0.01)
            {
                return true;
            }
            return Math.Abs(first.Value - second.Value)
                   / Math.Max(Math.Abs(first.Value), Math.Abs(second.Value)) <= 0.05;
        }

        public ObservableCollection<QuoteLineRowViewModel> MarkRegistry
        {
            get => _markRegistry;
            set
            {
                // The handler is moved from the old collection to the new one, so a replaced
                // collection no longer renumbers rows or repaints counts.
                if (_markRegistry != null)
                    _markRegistry.CollectionChanged -= OnMarkRegistryCollectionChanged;
                _markRegistry = value;
                if (_markRegistry != null)
                    _markRegistry.CollectionChanged += OnMarkRegistryCollectionChanged;
                RaisePropertyChanged(nameof(MarkRegistry));
                RefreshMarkVisuals();
            }
        }

        /// <summary>
        /// Reads Count directly, so MarkRegistry must not be null when this or the derived texts
        /// are evaluated.
        /// </summary>
        public bool HasMarks
            => MarkRegistry.Count > 0;

        public bool HasNoMarks => !HasMarks;

        public string MarkCountDisplay
            => HasMarks
                ? string.Format(IsExportMode ? "已登记 {0} 个" : "已标记 {0} 个", MarkRegistry.Count)
                : IsExportMode ? "已登记 0 个" : "已标记 0 个";

        /// <summary>
        /// Four labels from two flags. For example, mark mode without a real order gives "仅生成印章
        /// Tag", and export mode with an order gives "导出并提交".
        /// </summary>
        public string SubmitButtonText
            => IsExportMode
                ? (HasSelectedOrder ? "导出并提交" : "直接导出")
                : (HasSelectedOrder ? "绑定订单 · 生成印章" : "仅生成印章 Tag");

        public OrderLineSummary SelectedOrderLine
        {
            get => _selectedOrderLine;
            set
            {
                if (ReferenceEquals(_selectedOrderLine, value))
                {
                    return;
                }
                // Only the currently selected line is observed, so IsMarked changes on it refresh
                // the bind button. The old line is unhooked first to avoid stale updates.
                if (_selectedOrderLine != null)
                {
                    _selectedOrderLine.PropertyChanged -= OnSelectedOrderLinePropertyChanged;
                }
                _selectedOrderLine = value;
                if (_selectedOrderLine != null)
                {
                    _selectedOrderLine.PropertyChanged += OnSelectedOrderLinePropertyChanged;
                }
                RaisePropertyChanged(nameof(SelectedOrderLine));
                RaiseSelectedLineActionState();
            }
        }

        private void OnSelectedOrderLinePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsMarked matters here, because it is the only line property the two bind-state
            // properties read.
            if (e.PropertyName == nameof(OrderLineSummary.IsMarked))
            {
                RaiseSelectedLineActionState();
            }
        }

        private void RaiseSelectedLineActionState()
        {
            RaisePropertyChanged(nameof(CanBindSelectedLine));
            RaisePropertyChanged(nameof(BindLineButtonText));
        }

        /// <summary>
        /// 当前选中行存在且尚未绑定标记时可用。
        /// </summary>
        public bool CanBindSelectedLine
        {
            // Mirrors the early-return check in BindSelectedLine, so the command does nothing in
            // exactly the cases this reports false.
            get
            {
                return SelectedOrderLine != null && !SelectedOrderLine.IsMarked;
            }
        }

        /// <summary>「解除绑定」/「绑定订单」：当前选中行已标记就给解绑入口，否则给绑定入口。</summary>
        public string BindLineButtonText
        {
            // The label flips to "解除绑定" once the selected line is marked. BindSelectedLine itself
            // returns for a marked line.
            get
            {
                return SelectedOrderLine != null && SelectedOrderLine.IsMarked ? "解除绑定" : "绑定订单";
            }
        }

        private void OnMarkRegistryCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Renumbers every row from 1 after any add, remove, move or reset, so DisplayIndex
            // always follows list position. For example, removing the first of three rows relabels
            // the remaining two as 1 and 2.
            for (int i = 0; i < MarkRegistry.Count; i++)
            {
                MarkRegistry[i].DisplayIndex = i + 1;
            }
            // Counts, labels and the naming preview's next index are all refreshed after each
            // change.
            RefreshMarkVisuals();
        }

        private void RefreshMarkVisuals()
        {
            RaisePropertyChanged(nameof(HasMarks));
            RaisePropertyChanged(nameof(HasNoMarks));
            RaisePropertyChanged(nameof(MarkCountDisplay));
            RaisePropertyChanged(nameof(SubmitButtonText));
            RaiseNamingPreview();
        }

        public RelayCommand OpenDesktopStoreCommand => _openDesktopStoreCommand;

        public RelayCommand OpenOrdersPageCommand => _openOrdersPageCommand;

        public RelayCommand OpenInvitationsCommand => _openInvitationsCommand;

        public RelayCommand RefreshCommand => _refreshCommand;

        public RelayCommand SearchOrderCommand => _searchOrderCommand;

        public RelayCommand ClearOrderCommand => _clearOrderCommand;

        public RelayCommand ConfirmMarkCommand => _confirmMarkCommand;

        public RelayCommand ClearMarkProductCommand => _clearMarkProductCommand;

        public RelayCommand ClearMarkMaterialCommand => _clearMarkMaterialCommand;

        public RelayCommand BindSelectedLineCommand => _bindSelectedLineCommand;

        public RelayCommand ClearAllMarksCommand => _clearAllMarksCommand;

        public RelayCommand SubmitOrderCommand => _submitOrderCommand;

        public RelayCommand<QuoteLineRowViewModel> DeleteMarkCommand => _deleteMarkCommand;

        public RelayCommand<QuoteLineRowViewModel> LocateMarkCommand => _locateMarkCommand;

        public RelayCommand ScanDocumentCommand => _scanDocumentCommand;

        public RelayCommand OpenOrderDetailCommand => _openOrderDetailCommand;

        private void OpenDesktopStore()
        {
            AttachBridge.Services.Navigation.NavigateToSelroNex();
        }

        private void OpenInvitations()
        {
            AttachBridge.Services.Navigation.OpenSelroNexInvitations();
        }

        private void OpenOrdersPage()
        {
            AttachBridge.Services.Navigation.NavigateToSelroNexOrders();
        }

        private void OpenOrderDetail()
        {
            // Navigation runs only for a real, non-placeholder order, using its OrderNo.
            if (!HasSelectedOrder || SelectedOrder == null)
            {
                return;
            }
            AttachBridge.Services.Navigation.NavigateToOrderDetail(SelectedOrder.OrderNo);
        }

        private void Refresh()
        {
            // A manual refresh passes false, so a looked-up order survives the reload unless
            // SelectedOrder is null.
            LoadStore(false);
        }

        public bool IsSearchingOrder
        {
            get => _isSearchingOrder;
            set
            {
                // Ignores repeated values. SearchOrder checks this property to block a second
                // concurrent lookup.
                if (_isSearchingOrder == value)
                {
                    return;
                }
                _isSearchingOrder = value;
                RaisePropertyChanged(nameof(IsSearchingOrder));
            }
        }

        /// <summary>
        /// 清空订单搜索态：回到"未选订单"的占位状态。
        /// </summary>
        private void ClearOrder()
        {
            // Replaces the order with a fresh prompt summary rather than null. SelectedOrder's
            // setter therefore also drops the selected order line.
            SearchOrderNo = string.Empty;
            SelectedOrder = new OrderSummary
            {
                OrderNo = string.Empty,
                CustomerName = string.Empty,
                ProductSummary = "请输入订单号后搜索",
                TotalAmount = 0m,
            };
            OrderNotFound = false;
        }

        private async void SearchOrder()
        {
            // The input is trimmed for the lookup. Blank input installs the prompt summary and
            // makes no service call.
            var orderNo = SearchOrderNo?.Trim();
            OrderNotFound = false;
            if (string.IsNullOrEmpty(orderNo))
            {
                SelectedOrder = new OrderSummary
                {
                    OrderNo = string.Empty,
                    CustomerName = string.Empty,
                    ProductSummary = "请输入订单号后搜索",
                    TotalAmount = 0m,
                };
                return;
            }
            // The re-entry check comes after the blank-input branch. A blank search therefore
            // still resets the order even while another lookup is running.
            if (IsSearchingOrder)
            {
                // 防止重复触发
                return;
            }
            IsSearchingOrder = true;
            try
            {
                var order = await AttachBridge.Services.SelroNexQueries.GetOrderByNoAsync(orderNo);
                if (order != null)
                {
                    // After a found order is selected, ReconcileMarksWithSelectedOrder copies
                    // registry marks onto its unmarked lines before the success toast.
                    SelectedOrder = order;
                    ReconcileMarksWithSelectedOrder();
                    ShowToast("已加载订单: " + orderNo, ToastKind.Success);
                }
                else
                {
                    // A missing order sets OrderNotFound and shows an error, but leaves the
                    // previous SelectedOrder in place.
                    OrderNotFound = true;
                    SetStatus("未找到订单: " + orderNo, true);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsSearchingOrder = false;
            }
        }

        private async void ScanDocument()
        {
            // Checks both flags, so a scan never overlaps marking, binding, exporting or
            // submitting, and none of those start during a scan.
            if (_isScanningDocument || _isBusy)
            {
                return;
            }
            _isScanningDocument = true;
            try
            {
                await ScanDocumentTagsAsync();
            }
            catch (Exception ex)
            {
                SetStatus("扫描失败: " + ex.Message, true);
            }
            finally
            {
                _isScanningDocument = false;
            }
        }

        /// <summary>
        /// Snapshot of DocId, StaticId and MarkGuid per registry row, in registry order, for
        /// MarkDuplicatePolicy checks.
        /// </summary>
        private List<MarkRowRef> GetMarkRowRefs()
        {
            var refs = new List<MarkRowRef>(MarkRegistry.Count);
            foreach (var mark in MarkRegistry)
            {
                refs.Add(new MarkRowRef(mark.DocId, mark.StaticId, mark.MarkGuid));
            }
            return refs;
        }

        /// <summary>
        /// Builds a registry row from a scanned tag. The Guid serves as both MarkGuid and RowKey,
        /// and link states start Unavailable until a relink. Order sizes and unit take precedence
        /// over measured mm values, with "mm" as the default unit. Quantity starts at 1 and the
        /// remark empty.
        /// </summary>
        private static QuoteLineRowViewModel CreateMarkRow(ScanTagItem item, CdrDocumentTagScan scan)
        {
            CdrDocumentTagInfo info = item.Info;
            var row = new QuoteLineRowViewModel
            {
                MarkGuid = info.Guid,
                RowKey = info.Guid,
                ThumbnailBytes = item.ThumbnailBytes,
                ProductId = info.TagProductId,
                ProductType = info.TagProductType,
                ProductName = info.TagProductType,
                ProductState = QuoteLinkState.Unavailable,
                MaterialId = info.TagMaterialId,
                Material = info.TagMaterial,
                MaterialName = info.TagMaterial,
                MaterialState = QuoteLinkState.Unavailable,
                TagStoreId = info.TagStoreId,
            };
            row.Width = info.OrderWidth.HasValue ? info.OrderWidth : info.WidthMm;
            row.Height = info.OrderHeight.HasValue ? info.OrderHeight : info.HeightMm;
            row.Unit = string.IsNullOrEmpty(info.OrderUnit) ? "mm" : info.OrderUnit;
            row.Quantity = 1;
            row.Remark = string.Empty;
            row.DocId = scan.DocId ?? string.Empty;
            row.DocumentPath = scan.FullFileName ?? string.Empty;
            row.PageIndex = info.PageIndex;
            // StaticId is cast from the tag info to int here.
            row.StaticId = (int)info.StaticId;
            row.CreatedAt = DateTime.Now;
            row.SourceOrderNo = info.SourceOrderNo;
            row.SourceLineId = info.SourceLineId;
            return row;
        }

        private async void SubmitOrder()
        {
            // A running scan or another busy operation, including a pending submission, blocks submission.
            if (_isBusy || _isScanningDocument)
            {
                return;
            }
            _isBusy = true;
            try
            {
                await SubmitOrderAsync();
            }
            catch (Exception ex)
            {
                SetStatus("提交失败: " + ex.Message, true);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Prefers an ordinal RowKey match. It falls back to MarkGuid only when the line has no
        /// RowKey or no row carries it.
        /// </summary>
        private static QuoteLineRowViewModel FindRegistryRow(List<QuoteLineRowViewModel> rows, DesignSubmitLine line)
        {
            if (rows == null || line == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(line.RowKey))
            {
                var byKey = rows.FirstOrDefault(r => string.Equals(r.RowKey, line.RowKey, StringComparison.Ordinal));
                if (byKey != null)
                {
                    return byKey;
                }
            }
            if (!string.IsNullOrEmpty(line.MarkGuid))
            {
                return rows.FirstOrDefault(r => string.Equals(r.MarkGuid, line.MarkGuid, StringComparison.Ordinal));
            }
            return null;
        }

        private async Task SubmitOrderAsync()
        {
            // An empty registry only shows a mode-specific warning and opens no dialog.
            if (MarkRegistry.Count == 0)
            {
                ShowToast(IsExportMode ? "导出表为空，请先添加导出项" : "请先标记设计图", ToastKind.Warning);
                return;
            }
            // Rows are copied so later removals from MarkRegistry do not disturb the lookups and
            // loops below.
            var rows = new List<QuoteLineRowViewModel>(MarkRegistry);
            // When no row refers to a document, both preflights are skipped and treated as ready.
            // An empty preflight result would otherwise report not ready.
            bool allUnlinked = rows.All(r => string.IsNullOrEmpty(r.DocId));
            // Relinking before the dialog means it shows links against the current catalog
            // dictionaries.
            RelinkRegistry();
            ExportPreflightResult preflight;
            if (allUnlinked)
            {
                preflight = new ExportPreflightResult();
                preflight.SetReady(true);
            }
            else
            {
                preflight = await PreflightDocumentsAsync(rows);
            }
            // The dialog receives the rows, whether a real order is selected, the unsaved document
            // ids and a not-ready flag.
            var dialogVm = new DesignSubmitViewModel(rows, HasSelectedOrder, preflight.UnsavedDocIds(), !preflight.IsReady());
            if (HasSelectedOrder && SelectedOrder != null)
            {
                dialogVm.OrderSummary = string.Format(
                    "订单: {0}  客户: {1}  商品: {2}  合计: {3}",
                    SelectedOrder.OrderNo,
                    SelectedOrder.CustomerName,
                    SelectedOrder.ProductSummary,
                    SelectedOrder.TotalAmount);
            }
            RemoveConfirmDialog.Show(CoraToolBoxView.Current, dialogVm);
            // Result is read as soon as Show returns. Any outcome other than Confirmed ends the
            // submission with nothing changed.
            if (dialogVm.Result != DialogOutcome.Confirmed)
            {
                return;
            }
            var lines = dialogVm.GetMarkedLines();
            if (lines.Count == 0)
            {
                SetStatus("未选择任何要提交的设计", true);
                return;
            }
            // Quantity and remark edited in the dialog are copied back to the matching registry
            // rows. A null remark is stored as empty.
            foreach (var line in lines)
            {
                var row = FindRegistryRow(rows, line);
                if (row != null)
                {
                    row.Quantity = line.Quantity;
                    row.Remark = line.Remark ?? string.Empty;
                }
            }
            var queries = AttachBridge.Services?.SelroNexQueries;
            // Checked after the dialog, so a lost service still lets the user review the lines
            // first.
            if (queries == null)
            {
                SetStatus("店铺服务不可用，请重新登录后再试", true);
                return;
            }
            ExportPreflightResult sourceCheck;
            if (allUnlinked)
            {
                sourceCheck = new ExportPreflightResult();
                sourceCheck.SetReady(true);
            }
            else
            {
                // A second preflight, so the source-file check reflects document state after the
                // dialog closes.
                sourceCheck = await PreflightDocumentsAsync(rows);
            }

            bool skippedUnsaved = false;
            var tempFiles = new List<string>();
            string thumbnailDirectory = GetThumbnailTempDirectory();
            foreach (var line in lines)
            {
                var row = FindRegistryRow(rows, line);
                // Export rows submit their exported images and register any temp copies for later
                // deletion. Other rows get a thumbnail written from their stored bytes.
                if (row != null && row.IsExportRow)
                {
                    line.LocalImagePath = row.ExportedLineImagePath;
                    line.LocalSourceFilePath = row.ExportedImagePath;
                    if (row.ExportedImageIsTemp)
                    {
                        tempFiles.Add(row.ExportedImagePath);
                    }
                    if (row.ExportedLineImageIsTemp)
                    {
                        tempFiles.Add(row.ExportedLineImagePath);
                    }
                }
                else
                {
                    line.LocalImagePath = WriteThumbnailFile(line.MarkGuid, rows, thumbnailDirectory, tempFiles);
                    if (dialogVm.UploadSourceFiles)
                    {
                        var sourceRow = row ?? rows.FirstOrDefault(r => r.MarkGuid == line.MarkGuid);
                        // A source document is attached only when the dialog asked for source
                        // uploads, its path is among the dialog's exported paths (ignoring case),
                        // and its document is saved. Otherwise skippedUnsaved is set and the line
                        // goes without it.
                        if (sourceRow != null && dialogVm.GetExportedPaths().Any(p =>
                                string.Equals(p, sourceRow.DocumentPath, StringComparison.OrdinalIgnoreCase)))
                        {
                            if (!sourceCheck.IsReady()
                                || (!string.IsNullOrEmpty(sourceRow.DocId) && sourceCheck.UnsavedDocIds().Contains(sourceRow.DocId)))
                            {
                                skippedUnsaved = true;
                            }
                            else
                            {
                                line.LocalSourceFilePath = sourceRow.DocumentPath;
                            }
                        }
                    }
                }
            }
            if (skippedUnsaved)
            {
                ShowToast("部分设计文件尚未保存，已跳过上传源文件", ToastKind.Warning);
            }
            // Catalog resolution runs after the paths are set. Any line that QuoteSubmitPolicy
            // reports as inactive stops the whole submission with its description.
            foreach (var line in lines)
            {
                ResolveSubmitLine(line);
            }
            var inactive = QuoteSubmitPolicy.DescribeInactive(lines);
            if (inactive != null)
            {
                SetStatus(inactive, true);
                return;
            }
            var data = new DesignSubmitData
            {
                OrderNo = HasSelectedOrder ? SelectedOrder?.OrderNo : dialogVm.SearchedOrderNo,
                Lines = lines,
            };
            AttachBridge.Services.Navigation.WakeUpWindow();
            // On failure, temp files, registry rows and order marks all stay as they are, so the
            // same submission can be retried.
            if (!await queries.SubmitDesignOrder(data))
            {
                ShowToast(allUnlinked ? "导出提交失败，请稍后重试" : "提交失败，请稍后重试", ToastKind.Warning);
                return;
            }
            // Temp files are deleted only after a successful submit, and delete errors are
            // ignored.
            foreach (var path in tempFiles)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
            // Submitted rows leave the registry. Non-export rows also release their binding on the
            // selected order's lines.
            foreach (var line in lines)
            {
                var row = FindRegistryRow(rows, line);
                if (row != null)
                {
                    MarkRegistry.Remove(row);
                    if (!row.IsExportRow)
                    {
                        ClearLineMark(row);
                    }
                }
            }
            SelectedOrderLine = null;
            // Refetches the order so line states reflect the submission, then reapplies the
            // remaining registry marks. A failed refetch keeps the old order.
            if (HasSelectedOrder && SelectedOrder != null)
            {
                try
                {
                    var refreshed = await queries.GetOrderByNoAsync(SelectedOrder.OrderNo);
                    if (refreshed != null)
                    {
                        SelectedOrder = refreshed;
                        ReconcileMarksWithSelectedOrder();
                    }
                }
                catch
                {
                }
            }
            ShowToast(string.Format("已提交 {0} 条设计", lines.Count), ToastKind.Success);
        }

        private static string GetThumbnailTempDirectory()
        {
            // Uses a fixed folder under the system temp path. Every call deletes files last
            // written more than a day ago, and the path is returned even if creating or cleaning
            // the folder failed.
            string directory = Path.Combine(Path.GetTempPath(), "LordaFenSubmit");
            try
            {
                Directory.CreateDirectory(directory);
                foreach (string file in Directory.GetFiles(directory, "*.*"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1d))
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return directory;
        }

        private static string WriteThumbnailFile(string markGuid, List<QuoteLineRowViewModel> rows, string directory, List<string> tempFiles)
        {
            // Uses the first row with the given MarkGuid. A missing row or empty thumbnail bytes
            // return null, so the line gets no image.
            var row = rows.FirstOrDefault(r => r.MarkGuid == markGuid);
            byte[] bytes = row != null ? row.ThumbnailBytes : null;
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                // Named after the MarkGuid, or a random "N"-format Guid when empty, always with a
                // .jpg extension. Writing replaces an existing file of the same name.
                string name = string.IsNullOrEmpty(markGuid) ? Guid.NewGuid().ToString("N") : markGuid;
                string path = Path.Combine(directory, name + ".jpg");
                File.WriteAllBytes(path, bytes);
                // Recorded so the caller deletes it after a successful submit. A write error
                // returns null and records nothing.
                tempFiles.Add(path);
                return path;
            }
            catch
            {
                return null;
            }
        }

        private void ClearLineMark(QuoteLineRowViewModel mark)
        {
            // Applies only to non-export rows that came from an order, and only while that same
            // order is selected.
            if (mark == null || mark.IsExportRow || !mark.HasSourceOrder)
            {
                return;
            }
            if (!HasSelectedOrder || SelectedOrder == null)
            {
                return;
            }
            if (SelectedOrder.OrderNo != mark.SourceOrderNo)
            {
                return;
            }
            // The order line must match both the row's SourceLineId and its MarkGuid, so a line
            // rebound to another mark is left alone.
            var line = SelectedOrder.Lines?.FirstOrDefault(l => l.LineId == mark.SourceLineId && l.MarkGuid == mark.MarkGuid);
            if (line != null)
            {
                line.ClearMark();
            }
        }

        private void ClearAllLineMarks()
        {
            if (!HasSelectedOrder || SelectedOrder?.Lines == null)
            {
                return;
            }
            // Clears the mark of every line of the selected order, whatever registry rows exist.
            foreach (var line in SelectedOrder.Lines)
            {
                line.ClearMark();
            }
        }

        private void ReconcileMarksWithSelectedOrder()
        {
            if (!HasSelectedOrder || SelectedOrder == null)
            {
                return;
            }
            if (SelectedOrder.Lines == null)
            {
                return;
            }
            if (MarkRegistry.Count == 0)
            {
                return;
            }
            // Only unmarked lines are filled. The first registry row whose source order and line
            // match donates its MarkGuid, and already marked lines are never overwritten.
            foreach (var line in SelectedOrder.Lines)
            {
                if (line.IsMarked)
                {
                    continue;
                }
                var mark = MarkRegistry.FirstOrDefault(m =>
                    m.SourceOrderNo == SelectedOrder.OrderNo && m.SourceLineId == line.LineId);
                if (mark != null)
                {
                    line.MarkGuid = mark.MarkGuid;
                }
            }
        }

        private void ShowToast(string message, ToastKind kind)
        {
            try
            {
                // Toast failures are swallowed so a notification problem cannot abort the
                // operation that raised it. The message is shown for the duration value 2000.
                ToastNotifier.ShowToast(CdrServiceLocator.GetCurrentHostHandle(), message, kind, 2000);
            }
            catch
            {
            }
        }

        private void SetStatus(string message, bool isError)
        {
            // Every status goes out as a toast, with its tone taken from isError.
            ShowToast(message, ToastTone.FromIsError(isError));
        }

        private static bool ConfirmAction(string message, string title, bool warning)
        {
            // Yes returns true, and every other answer, including closing the box, returns false.
            // Without an open tool box view the box has no owner.
            var icon = warning ? MessageBoxImage.Warning : MessageBoxImage.Question;
            var owner = CoraToolBoxView.Current;
            var result = owner != null
                ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, icon)
                : MessageBox.Show(message, title, MessageBoxButton.YesNo, icon);
            return result == MessageBoxResult.Yes;
        }

        private async void LoadStore(bool resetOrder)
        {
            // The captured sequence number is checked after each await. A stale load returns
            // without touching State, the store or the catalog.
            int seq = ++_storeLoadSeq;
            State = LoadState.Loading;
            var services = AttachBridge.Services;
            // No services, no session or a logged-out session all give Empty with zero
            // invitations. Any previous store and catalog are left in place.
            if (services == null || !(services.Session?.HasActiveSession).GetValueOrDefault())
            {
                State = LoadState.Empty;
                PendingInvitationCount = 0;
                return;
            }
            var selroNex = AttachBridge.Services.SelroNex;
            if (selroNex == null)
            {
                State = LoadState.Empty;
                return;
            }
            List<StoreInfo> stores;
            try
            {
                stores = await selroNex.GetMyStoresAsync();
                if (seq != _storeLoadSeq)
                {
                    return;
                }
                if (stores == null)
                {
                    // A null store list counts as an error, an empty list as Empty, which still
                    // refreshes the invitation count without awaiting it.
                    State = LoadState.Error;
                    return;
                }
                if (stores.Count == 0)
                {
                    State = LoadState.Empty;
                    _ = RefreshInvitationCountAsync();
                    return;
                }
            }
            catch
            {
                // An exception marks Error only for the newest load, so a superseded load cannot
                // override a newer result.
                if (seq == _storeLoadSeq)
                {
                    State = LoadState.Error;
                }
                return;
            }
            // The first store flagged IsSelected becomes current. When none is flagged the panel
            // shows Error, and the order is reset only if asked or still null.
            CurrentStore = stores.Find(s => s.IsSelected);
            if (CurrentStore == null)
            {
                if (resetOrder || SelectedOrder == null)
                {
                    SelectedOrder = new OrderSummary
                    {
                        OrderNo = string.Empty,
                        CustomerName = string.Empty,
                        ProductSummary = "请输入订单号后搜索",
                        TotalAmount = 0m,
                    };
                }
                State = LoadState.Error;
                return;
            }
            // The catalog load runs its own stale check before touching the dictionaries; this
            // check covers the rest of the method.
            await LoadQuoteCatalogAsync(CurrentStore.StoreId, seq);
            if (seq != _storeLoadSeq)
            {
                return;
            }
            if (resetOrder || SelectedOrder == null)
            {
                SelectedOrder = new OrderSummary
                {
                    OrderNo = string.Empty,
                    CustomerName = string.Empty,
                    ProductSummary = "请输入订单号后搜索",
                    TotalAmount = 0m,
                };
            }
            State = LoadState.Ready;
            _ = RefreshInvitationCountAsync();
            // ProductTypes is raised again after the catalog rebuilt it in place, together with
            // MarkProductType.
            RaisePropertyChanged(nameof(ProductTypes));
            RaisePropertyChanged(nameof(MarkProductType));
        }

        private async Task RefreshInvitationCountAsync()
        {
            try
            {
                // Counts only pending received invitations. A missing service, a null page or any
                // exception sets the count to 0.
                var selroNex = AttachBridge.Services.SelroNex;
                if (selroNex == null)
                {
                    PendingInvitationCount = 0;
                    return;
                }
                var page = await selroNex.GetStaffInvitationsAsync();
                PendingInvitationCount = page?.Received != null
                    ? page.Received.FindAll(i => i.IsPending).Count
                    : 0;
            }
            catch
            {
                PendingInvitationCount = 0;
            }
        }

        private async Task LoadQuoteCatalogAsync(string storeId, int seq)
        {
            var selroNex = AttachBridge.Services.SelroNex;
            // Detects a switch of store before _quoteStoreId is overwritten further down.
            bool storeChanged = !string.Equals(storeId, _quoteStoreId, StringComparison.Ordinal);
            List<Product> products = null;
            try
            {
                // Products and materials are fetched one after the other. A failed fetch leaves
                // null, which is passed to Apply as the failure flag and recorded in the origin.
                if (selroNex != null)
                {
                    products = await selroNex.GetProductsAsync(null, null, null, null);
                }
            }
            catch
            {
            }
            List<Material> materials = null;
            try
            {
                if (selroNex != null)
                {
                    materials = await selroNex.GetMaterialsAsync(null, null);
                }
            }
            catch
            {
            }
            // Checked after both fetches and before any dictionary changes, so a superseded load
            // never mixes catalogs from two stores.
            if (seq != _storeLoadSeq)
            {
                return;
            }
            _productDictOrigin = QuoteStoreDictPolicy.Apply<Product>(ProductTypes, _productDict, products,
                p => p.Name, products == null, _productById, p => p.Id, p => p.IsAvailable);
            // Must run after the product dictionaries are rebuilt, because it prunes the freshly
            // filled name list against them.
            QuoteMarkProductPolicy.ExcludeReady(ProductTypes, _productDict);
            _materialDictOrigin = QuoteStoreDictPolicy.Apply<Material>(_materialTypes, _materialDict, materials,
                m => m.Name, materials == null, _materialById, m => m.Id, m => m.IsAvailable);
            RaisePropertyChanged(nameof(DictLoadFailedHint));
            RaisePropertyChanged(nameof(HasDictLoadFailed));
            _quoteStoreId = storeId;
            // The link policy decides from the store change and whether either origin may be
            // resolved. Clear strips registry links, and Refresh re-resolves them against the new
            // dictionaries.
            var sync = QuoteCatalogLinkPolicy.Decide(storeChanged,
                QuoteCatalogLinkPolicy.ShouldResolve(_productDictOrigin)
                || QuoteCatalogLinkPolicy.ShouldResolve(_materialDictOrigin));
            if (sync.Clear)
            {
                UnlinkRegistry();
            }
            if (sync.Refresh)
            {
                RelinkRegistry();
            }
            // The selections are re-pointed by name to the new dictionary objects. A name that no
            // longer exists clears the selection, turning the mark back to custom text.
            if (MarkSelectedProduct != null)
            {
                Product product;
                MarkSelectedProduct = _productDict.TryGetValue(MarkSelectedProduct.Name, out product) ? product : null;
            }
            if (MarkSelectedMaterial != null)
            {
                Material material;
                MarkSelectedMaterial = _materialDict.TryGetValue(MarkSelectedMaterial.Name, out material) ? material : null;
            }
        }

        private sealed class SelectedTagsResult
        {
            /// <summary>
            /// Plain holder for the outcome of reading tags from the current selection: cancelled,
            /// whether tags were found, and the tags.
            /// </summary>
            public bool cancelled;
            public bool hasTags;
            public List<CdrSelectedTagInfo> tags;
        }

        /// <summary>
        /// Starts not ready with an empty, case-insensitive set of unsaved document ids. Callers
        /// that skip the real preflight call SetReady(true) themselves.
        /// </summary>
        private sealed class ExportPreflightResult
        {
            private readonly HashSet<string> _unsavedDocIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private bool _isReady;

            public HashSet<string> UnsavedDocIds()
            {
                return _unsavedDocIds;
            }

            public bool IsReady()
            {
                return _isReady;
            }

            public void SetReady(bool value)
            {
                _isReady = value;
            }
        }

        /// <summary>
        /// Collects the new registry rows, the existing rows they replace, and an insertion index.
        /// The default limit of -1 makes ApplyMarkPreview append.
        /// </summary>
        private sealed class MarkPreviewResult
        {
            private readonly List<QuoteLineRowViewModel> _rows = new List<QuoteLineRowViewModel>();
            private readonly List<QuoteLineRowViewModel> _replacedRows = new List<QuoteLineRowViewModel>();
            private int _limit = -1;

            public List<QuoteLineRowViewModel> Rows => _rows;

            public List<QuoteLineRowViewModel> GetReplacedRows()
            {
                return _replacedRows;
            }

            public int getLimit()
            {
                return _limit;
            }

            public void setLimit(int value)
            {
                _limit = value;
            }
        }
    }
}
