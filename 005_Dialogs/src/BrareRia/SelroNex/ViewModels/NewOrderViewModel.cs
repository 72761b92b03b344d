/*
 * Backs the dialog for creating or editing an order. It holds the customer, contact phone,
 * delivery address, deadline, order mode, money fields and order lines, and turns them into an
 * OrderModel for the service. Permissions and price books load asynchronously after construction,
 * and whichever finishes later triggers RecalculatePrefill, which prices only lines that still
 * have no price. LoadOrder switches the instance into edit mode, where the customer cannot be
 * changed and phone and address stay read-only until their toggle commands run. Local files are
 * tracked per line in two maps, one keyed by line object and one keyed by line position.
 * SaveOrderAsync creates or updates the order, then uploads both sets of files and links them to
 * the saved lines by position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using DrareriaShared.UI;
using DrareriaShared.UI.Views;
using BrareRia.SelroNex.Views;
using BrareRia.Common;
using Prism.Commands;
using Prism.Mvvm;
using SilverUtil.Logging;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 新建/编辑 SelroNex 订单：顾客输入、联系方式（含切换）、交货/截止日期、
    /// 应收合计、优惠金额、订单模式。
    /// </summary>
    internal sealed class NewOrderViewModel : BindableBase
    {
        // ============================================================
        // 服务依赖
        // ============================================================
        private readonly ISelroNexService _service;
        /// <summary>
        /// Upload service for line files. When it is null, CountPendingUploads returns 0 and both
        /// upload steps return before sending anything.
        /// </summary>
        private readonly ISelroNexFileUploadService _fileUploadService;

        /// <summary>
        /// Starts as a permission service built with no staff and no subscription.
        /// LoadIdentityAndSubscriptionAsync later calls Update on this same instance, so every
        /// CanXxx getter reads the latest state without the field being reassigned.
        /// </summary>
        private SelroNexPermissionService _perms = new SelroNexPermissionService(null, null);

        // 权限相关 getter（桥接到 _perms）
        public bool CanCreateOrder => _perms.CanCreateOrder;
        public bool CanEditOrder => _perms.CanEditOrder;
        public bool CanEditPricing => _perms.CanEditPricing;
        public bool CanViewFinancial => _perms.CanViewFinancial;
        public bool CanViewPhone => _perms.CanViewPhone;

        /// <summary>
        /// 保存按钮是否可用：
        ///   · 新建订单（IsEditing=false）需要 CanCreateOrder
        ///   · 编辑订单（IsEditing=true） 需要 CanEditOrder
        /// </summary>
        public bool CanSave => IsEditing ? CanEditOrder : CanCreateOrder;

        /// <summary>通用权限代理：按权限码查询当前员工是否有该权限。</summary>
        public bool CanPerform(string permissionCode)
        {
            return _perms.Can(permissionCode);
        }

        /// <summary>
        /// Checked through the generic Can with a permission code taken from the resource table.
        /// The value is handed to the product dialogs and re-announced once identity has loaded.
        /// </summary>
        public bool CanConfigurePriceBooks => _perms.Can(ResourceStrings.Get(-1226161827));

        // 价格簿加载到内存，供明细行预填价格。
        private readonly List<PriceBook> _priceBooks = new List<PriceBook>();
        /// <summary>
        /// Together with _priceBooksLoadFailed this gives three states. Both false means the load
        /// has not finished, and RecalculatePrefill does nothing. Loaded means prices come from
        /// _priceBooks. Failed means each unpriced line gets a no-price reason.
        /// </summary>
        private bool _priceBooksLoaded;
        private bool _priceBooksLoadFailed;         // 加载失败时区分"用默认价"和"无价格簿"

        // 明细行 → 本地预览图路径
        private readonly Dictionary<OrderLineModel, string> _localPreviewPaths = new Dictionary<OrderLineModel, string>();
        // 明细行序号 → 待上传的源文件
        private readonly Dictionary<int, List<string>> _lineSourceFiles = new Dictionary<int, List<string>>();

        /// <summary>
        /// Owner window for every dialog opened from here. It stays null until SetOwnerWindow is
        /// called.
        /// </summary>
        private Window _owner;

        // ============================================================
        // 构造
        // ============================================================
        public NewOrderViewModel(ISelroNexService service, ISelroNexFileUploadService fileUploadService)
        {
            _service = service;
            _fileUploadService = fileUploadService;
            // Lines must exist before the asynchronous load below starts, because
            // RecalculatePrefill iterates it. Assigning through the setter also hooks
            // CollectionChanged to RecalcTotal.
            Lines = new ObservableCollection<OrderLineModel>();

            AddProductCommand = new DelegateCommand(() => AddProduct());
            EditProductCommand = new DelegateCommand<OrderLineModel>(l => EditProduct(l));
            RemoveProductCommand = new DelegateCommand<OrderLineModel>(l => ConfirmRemoveLine(l));

            ViewCustomerCommand = new DelegateCommand(() => ViewCustomerDetail());
            CreateCustomerCommand = new DelegateCommand(() => CreateCustomer());
            UnselectCustomerCommand = new DelegateCommand(() => ClearCustomerSelection());

            // The defaults equal the first entry of DeliveryOptions and the quotation mode, so a
            // new order starts as a pickup quotation.
            DeliveryType = "自取";
            ContactPhone = string.Empty;
            IsUrgent = false;
            OrderMode = "quotation";

            SetOrderModeCommand = new DelegateCommand<string>(mode => SetOrderMode(mode));

            // 切换按钮的命令
            EditPhoneCommand = new DelegateCommand(() => StartEditPhone());
            EditAddressCommand = new DelegateCommand(() => StartEditAddress());

            // Started without awaiting so the constructor returns at once. The CanXxx properties
            // report the initial permission state until this completes and raises their change
            // notifications.
            _ = LoadIdentityAndSubscriptionAsync();
        }

        /// <summary>加载当前员工角色 + 订阅，重算 CanXxx 属性。</summary>
        private async Task LoadIdentityAndSubscriptionAsync()
        {
            // If either service call throws, Update is skipped, but the notifications and the
            // prefill below still run.
            try
            {
                var staff = await _service.GetCurrentUserAsync();
                var subscription = await _service.GetSubscriptionAsync();
                _perms.Update(staff, subscription);
            }
            catch { /* service 失败不改现有 _perms */ }
            // Every permission-derived property is re-announced, including CanSave and
            // CanConfigurePriceBooks, so bindings read the updated permission service.
            RaisePropertyChanged(nameof(CanCreateOrder));
            RaisePropertyChanged(nameof(CanEditOrder));
            RaisePropertyChanged(nameof(CanEditPricing));
            RaisePropertyChanged(nameof(CanViewFinancial));
            RaisePropertyChanged(nameof(CanViewPhone));
            RaisePropertyChanged(nameof(CanConfigurePriceBooks));
            RaisePropertyChanged(nameof(CanSave));

            // 权限生效 → 重算预填（依赖 CanViewFinancial）
            RecalculatePrefill();
        }

        // ============================================================
        // 编辑目标订单，由 LoadOrder(...) 注入。
        // ============================================================
        private string _editingOrderNo;     // null = 新建
        /// <summary>
        /// Kept so that UpdateOrderAsync receives the order's original creation time rather than
        /// the time of the edit.
        /// </summary>
        private DateTime _editingCreatedAt;

        /// <summary>
        /// LoadOrder is the only place that sets _editingOrderNo, so an instance stays in create
        /// mode until it is called.
        /// </summary>
        public bool IsEditing => _editingOrderNo != null;

        /// <summary>编辑模式下不允许更换客户。</summary>
        public bool CanChangeCustomer => !IsEditing;

        // ============================================================
        // 切换按钮状态（编辑态默认 false，只读展示）
        //   · EditPhoneCommand / EditAddressCommand 切到 true 解锁编辑
        // ============================================================
        private bool _isEditingPhone;
        private bool _isEditingAddress;

        /// <summary>
        /// In edit mode this flag decides whether SaveOrderAsync sends the contact phone at all;
        /// see savePhone there.
        /// </summary>
        public bool IsEditingPhone
        {
            get => _isEditingPhone;
            set
            {
                if (SetProperty(ref _isEditingPhone, value))
                {
                    RaisePropertyChanged(nameof(CanEditPhone));
                    RaisePropertyChanged(nameof(IsPhoneReadOnly));
                }
            }
        }

        /// <summary>
        /// In edit mode this flag decides whether SaveOrderAsync sends the delivery address; see
        /// saveAddress there.
        /// </summary>
        public bool IsEditingAddress
        {
            get => _isEditingAddress;
            set
            {
                if (SetProperty(ref _isEditingAddress, value))
                {
                    RaisePropertyChanged(nameof(CanEditAddress));
                    RaisePropertyChanged(nameof(IsAddressReadOnly));
                }
            }
        }

        // 编辑模式下未解锁即不可编辑；新建模式下两个切换始终可用。
        public bool CanEditPhone => !IsEditing || IsEditingPhone;
        public bool CanEditAddress => !IsEditing || IsEditingAddress;

        // XAML IsReadOnly 绑定用 → 编辑模式下未解锁即 true
        public bool IsPhoneReadOnly => IsEditing && !IsEditingPhone;
        public bool IsAddressReadOnly => IsEditing && !IsEditingAddress;

        public DelegateCommand EditPhoneCommand { get; private set; }
        public DelegateCommand EditAddressCommand { get; private set; }

        // ============================================================
        // 把已有订单加载到本 VM，进入编辑模式
        // ============================================================
        /// <summary>加载已有订单并进入编辑模式。</summary>
        /// <param name="order">已加载的订单（含 Attachments）。</param>
        public void LoadOrder(OrderModel order)
        {
            // Set first so that IsEditing is already true for every setter that follows. This
            // makes RecalcTotal skip automatic naming and OnSearchKeywordChanged return early.
            _editingOrderNo = order.OrderNo;
            _editingCreatedAt = order.CreatedAt;
            _localPreviewPaths.Clear();
            _lineSourceFiles.Clear();
            // 切到编辑态前先锁住两个切换
            IsEditingPhone = false;
            IsEditingAddress = false;

            // ----- 顾客 -----
            CustomerPhone = order.CustomerPhone;
            CustomerName = order.CustomerName;
            // ----- 明细 -----
            Lines = new ObservableCollection<OrderLineModel>(order.Lines ?? new ObservableCollection<OrderLineModel>());
            foreach (var line in Lines)
            {
                // Numbers lines by their position, so lines at positions 0, 1 and 2 get SeqNo 1, 2
                // and 3 whatever values were stored.
                line.SeqNo = Lines.IndexOf(line) + 1;
                // Because RecalculatePrefill only touches lines whose PriceSource is None, marking
                // every line Manual keeps the stored prices through later prefills.
                line.PriceSource = PriceSource.Manual;   // 编辑已有订单时不自动重算价格
                line.MinChargeHit = false;
                line.PriceReason = null;
            }
            OrderName = order.OrderName;
            DepositAmount = order.DepositAmount;

            // Must run before ContactPhone, ContactPhoneId and DeliveryAddress are assigned.
            // Switching these flags to false runs the setters' clearing branches, which would wipe
            // values written earlier. If a flag is already false, nothing is cleared.
            UseCustomerPhone = false;
            UseCustomerAddress = false;

            // ----- 配送 -----
            DeliveryType = order.DeliveryType;
            ContactPhone = order.ContactPhone;
            ContactPhoneId = order.ContactPhoneId;
            DeliveryAddress = order.DeliveryAddress;
            // Both parts are taken from the one stored deadline, the date part and the time-of-day
            // part, and are written to the backing fields. The DeadlineDate and DeadlineTime
            // setters do not run here; DeliveryDeadline recombines the parts on read.
            _deadlineDate = order.DeliveryDeadline?.Date;
            _deadlineTime = order.DeliveryDeadline;
            // The setter clamps this against the TotalAmount computed from the lines assigned
            // above. With total 80, a stored discount of 100 is cut down to 80.
            DiscountAmount = order.DiscountAmount;
            // A missing mode falls back to quotation. Only the exact urgency value "rush" counts
            // as urgent.
            OrderMode = order.OrderMode ?? "quotation";
            IsUrgent = (order.Urgency == "rush");
            Remark = order.Remark;
            Attachments = new ObservableCollection<OrderAttachment>(order.Attachments ?? new ObservableCollection<OrderAttachment>());

            // ----- 客户编号链接 -----
            _suppressSearch = true;
            _selectedCustomerId = order.CustomerId;
            // Shows the customer name, or the phone when the order has no name.
            SearchKeyword = order.CustomerName ?? order.CustomerPhone;
            _suppressSearch = false;
            if (_selectedCustomerId != null)
            {
                CustomerLinkHint = string.IsNullOrEmpty(order.CustomerName) ? "客户编号" : "客户 " + order.CustomerName + " 的客户编号";
            }
            RaisePropertyChanged(nameof(IsCustomerSelected));

            // 编辑已有订单：按 customerId 拉取顾客详情，合入手机号/地址
            if (_selectedCustomerId != null)
            {
                // Fire-and-forget. When it finishes, it rebuilds the phone and address options and
                // reselects the order's saved phone id if that id is among them.
                _ = LoadCustomerAsync(_selectedCustomerId);
            }
        }

        // ============================================================
        // 顾客输入
        // ============================================================
        private string _searchKeyword;
        public string SearchKeyword
        {
            get => _searchKeyword;
            set { if (SetProperty(ref _searchKeyword, value)) OnSearchKeywordChanged(); }
        }

        private string _customerPhone;
        public string CustomerPhone
        {
            get => _customerPhone;
            set => SetProperty(ref _customerPhone, value);
        }

        private string _customerName;
        public string CustomerName
        {
            get => _customerName;
            set => SetProperty(ref _customerName, value);
        }

        private string _selectedCustomerId;
        private bool _suppressSearch;

        // ============================================================
        // 匹配到的顾客候选列表
        // ============================================================
        public ObservableCollection<Customer> CustomerSuggestions { get; } = new ObservableCollection<Customer>();

        private string _customerLinkHint;
        public string CustomerLinkHint
        {
            get => _customerLinkHint;
            set => SetProperty(ref _customerLinkHint, value);
        }
        /// <summary>
        /// Based on the id rather than SelectedCustomer. An order loaded with a CustomerId
        /// therefore counts as selected even though SelectedCustomer was never set.
        /// </summary>
        public bool IsCustomerSelected => _selectedCustomerId != null;

        /// <summary>选中顾客 → 用其姓名/手机号/地址回填。</summary>
        private Customer _selectedCustomer;
        public Customer SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // Setting the same Customer instance again does nothing, because SetProperty
                // returns false. Setting null leaves the form unchanged.
                if (SetProperty(ref _selectedCustomer, value) && value != null)
                    ApplyCustomer(value);
            }
        }

        // ============================================================
        // 命令
        // ============================================================
        public DelegateCommand ViewCustomerCommand { get; }
        public DelegateCommand CreateCustomerCommand { get; }
        public DelegateCommand UnselectCustomerCommand { get; }
        public DelegateCommand<string> SetOrderModeCommand { get; }

        /// <summary>搜索关键字变化：取消已选顾客并延迟搜索。</summary>
        private void OnSearchKeywordChanged()
        {
            // Neither a programmatic change wrapped in _suppressSearch nor any change in edit mode
            // clears the selection or starts a search.
            if (_suppressSearch || IsEditing) return;
            // Any typed change unlinks a previously chosen customer. The id sent on save therefore
            // always comes from a selection, a newly created customer or LoadOrder, never from
            // free text.
            if (_selectedCustomerId != null)
            {
                _selectedCustomerId = null;
                CustomerLinkHint = null;
                RaisePropertyChanged(nameof(IsCustomerSelected));
            }
            // Each change gets a new version number, and a search started earlier sees a higher
            // number after its delay and gives up. Typing "a" then "ab" within half a second
            // starts versions 1 and 2, and only version 2 queries the service.
            int version = Interlocked.Increment(ref _searchVersion);
            _ = SearchCustomersAsync(version);
        }

        private int _searchVersion;

        private bool _isSearchingCustomers;
        public bool IsSearchingCustomers
        {
            get => _isSearchingCustomers;
            set => SetProperty(ref _isSearchingCustomers, value);
        }

        /// <summary>防抖 500ms 后按关键字搜索顾客；期间关键字又变化则放弃。</summary>
        private async Task SearchCustomersAsync(int version)
        {
            var keyword = (SearchKeyword ?? string.Empty).Trim();
            // An empty or whitespace keyword clears the list at once, with no delay and no version
            // check.
            if (keyword.Length < 1)
            {
                CustomerSuggestions.Clear();
                return;
            }

            await Task.Delay(500);
            // Volatile.Read pairs with the Interlocked.Increment in OnSearchKeywordChanged so the
            // latest version is seen.
            if (version != Volatile.Read(ref _searchVersion)) return;

            IsSearchingCustomers = true;
            try
            {
                // A null result is treated as no matches and clears the list. A thrown error
                // leaves the previous suggestions in place, and the finally block still resets the
                // busy flag.
                var results = await _service.SearchCustomersAsync(keyword) ?? new List<Customer>();
                CustomerSuggestions.Clear();
                foreach (var customer in results)
                    CustomerSuggestions.Add(customer);
            }
            catch { }
            finally
            {
                IsSearchingCustomers = false;
            }
        }

        /// <summary>把顾客资料回填到表单：姓名、手机号选项、地址选项。</summary>
        private void ApplyCustomer(Customer customer)
        {
            if (customer == null) return;

            // While suppressed, setting SearchKeyword to the name neither unlinks nor searches.
            // _selectedCustomerId is assigned only after suppression ends, and nothing in between
            // can clear it.
            _suppressSearch = true;
            CustomerName = customer.Name;
            CustomerPhone = customer.PrimaryPhone;
            SearchKeyword = customer.Name;
            // The primary address is written only into an empty field, so an address already typed
            // is kept.
            if (string.IsNullOrWhiteSpace(DeliveryAddress))
                DeliveryAddress = FormatAddress(customer.PrimaryAddress);
            _suppressSearch = false;
            _selectedCustomerId = customer.CustomerId;

            PhoneOptions.Clear();
            ProgressState primaryOption = null;
            foreach (var phone in customer.Phones ?? new List<DrareriaShared.UI.Models.CustomerPhone>())
            {
                // Phones without a masked number are left out of the options.
                if (string.IsNullOrEmpty(phone.Masked)) continue;
                var option = CreatePhoneOption(phone);
                PhoneOptions.Add(option);
                if (phone.IsPrimary) primaryOption = option;
            }
            // In create mode, a primary phone switches to customer-phone mode and selects it;
            // without one, the contact fields are cleared. In edit mode the current contact
            // settings are left alone.
            if (!IsEditing && primaryOption != null)
            {
                UseCustomerPhone = true;
                SelectedPhoneOption = primaryOption;
            }
            else if (!IsEditing)
            {
                SelectedPhoneOption = null;
                ContactPhoneId = null;
                ContactPhone = string.Empty;
            }

            AddressOptions.Clear();
            // Options hold the formatted text (label prefix plus detail), the same form that ends
            // up in DeliveryAddress.
            foreach (var address in customer.Addresses ?? new List<CustomerAddress>())
            {
                if (!string.IsNullOrEmpty(address.Detail))
                    AddressOptions.Add(FormatAddress(address));
            }

            // Refetches the customer by id. That load may replace the options built here with the
            // fetched phones and addresses.
            _ = LoadCustomerAsync(_selectedCustomerId);
            CustomerLinkHint = "客户 " + customer.Name + " 的客户编号";
            CustomerSuggestions.Clear();
            RaisePropertyChanged(nameof(IsCustomerSelected));
        }

        /// <summary>
        /// Builds one selectable phone entry. SetCount receives the PhoneId, which
        /// SelectedPhoneOption reads back through GetCount. SetKey receives the masked number,
        /// which becomes ContactPhone. A label, when present, is wrapped between two resource
        /// strings in front of the number.
        /// </summary>
        private static ProgressState CreatePhoneOption(DrareriaShared.UI.Models.CustomerPhone phone)
        {
            string prefix = string.IsNullOrEmpty(phone.Label)
                ? string.Empty
                : ResourceStrings.Get(-1226148096) + phone.Label + ResourceStrings.Get(-1226159832);
            var option = new ProgressState();
            option.SetCount(phone.PhoneId);
            option.SetKey(phone.Masked);
            option.Label = prefix + phone.Masked;
            return option;
        }

        /// <summary>打开顾客详情窗口。</summary>
        private void ViewCustomerDetail()
        {
            // Does nothing until a customer id is linked, whether by selection, by creation or by
            // LoadOrder.
            if (_selectedCustomerId == null) return;
            var viewModel = new CustomerDetailViewModel(_service, null, _selectedCustomerId);
            new global::Dialogs.CustomerDetailDialog { DataContext = viewModel }.ShowWithOwner(_owner);
        }

        /// <summary>
        /// 「取消选择」按钮：清姓名 + id + 手机号 + 地址选项，
        /// 两个切换回到默认。编辑模式下禁用。
        /// </summary>
        private void ClearCustomerSelection()
        {
            // Edit mode keeps the order's customer, matching CanChangeCustomer being false there.
            if (IsEditing) return;
            _selectedCustomer = null;         // 不会触发 SelectedCustomer 再次 Apply
            _selectedCustomerId = null;
            CustomerName = null;
            CustomerPhone = null;
            // Runs OnSearchKeywordChanged without suppression. Since the id is already null, it
            // only bumps the search version, and the empty keyword clears the suggestions.
            SearchKeyword = string.Empty;
            CustomerLinkHint = null;
            PhoneOptions.Clear();
            AddressOptions.Clear();
            SelectedPhoneOption = null;
            ContactPhoneId = null;
            ContactPhone = string.Empty;
            // Both toggles return to customer-data mode. With PhoneOptions just emptied,
            // UseCustomerPhone has no option to pick.
            UseCustomerPhone = true;
            UseCustomerAddress = true;
            RaisePropertyChanged(nameof(IsCustomerSelected));
        }

        // ============================================================
        // 新建顾客：保存成功后回填。
        // ============================================================
        private async void CreateCustomer()
        {
            var dlg = new CustomerEditDialog(_service, null) { Owner = _owner };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.CustomerId))
            {
                try
                {
                    var saved = await _service.GetCustomerByIdAsync(dlg.CustomerId);
                    if (saved != null) ApplyCustomer(saved);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载顾客失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ============================================================
        // 联系方式 / 配送
        // ============================================================
        private string _orderName;
        /// <summary>
        /// Holds the last name generated by RecalcTotal. While OrderName is empty or still equals
        /// this value, RecalcTotal may overwrite it; once the user types a different name,
        /// automatic naming stops.
        /// </summary>
        private string _autoOrderName;
        public string OrderName { get => _orderName; set => SetProperty(ref _orderName, value); }

        // 使用客户资料 / 使用别的联系方式 模式（RadioButton 绑定）
        private bool _useCustomerPhone = true;
        private bool _useCustomerAddress = true;

        /// <summary>使用客户资料 — RadioButton Checked 绑定此属性。</summary>
        public bool UseCustomerPhone
        {
            get { return _useCustomerPhone; }
            set
            {
                if (!SetProperty(ref _useCustomerPhone, value)) return;
                RaisePropertyChanged(nameof(UseOtherPhone));
                // Switching to another phone clears the selected id and text so a new number can
                // be typed, and turns writing that number back to the customer on by default.
                if (!value)
                {
                    // 切到"使用别的联系方式" → 清选择，可输入新值
                    ContactPhoneId = null;
                    ContactPhone = string.Empty;
                    AddPhoneToCustomer = true;
                }
                else if (PhoneOptions.Count > 0 && SelectedPhoneOption == null)
                {
                    SelectedPhoneOption = PhoneOptions[0];
                }
            }
        }
        /// <summary>使用别的联系方式 — RadioButton IsChecked 取另一态。</summary>
        public bool UseOtherPhone
        {
            get { return !UseCustomerPhone; }
            set { UseCustomerPhone = !value; }
        }

        /// <summary>客户有效手机号列表。</summary>
        public ObservableCollection<ProgressState> PhoneOptions { get; } = new ObservableCollection<ProgressState>();

        private ProgressState _selectedPhoneOption;
        public ProgressState SelectedPhoneOption
        {
            get => _selectedPhoneOption;
            set
            {
                // Options whose id is zero or less change nothing. For a valid option, the id goes
                // to ContactPhoneId and the masked number to ContactPhone. Clearing the selection
                // keeps the previous contact values.
                if (SetProperty(ref _selectedPhoneOption, value) && value != null && value.GetCount() > 0)
                {
                    ContactPhoneId = value.GetCount();
                    ContactPhone = value.GetKey();
                }
            }
        }

        /// <summary>自由输入的联系手机号。绑定 TextBox 的 Text。</summary>
        private string _contactPhone;
        public string ContactPhone
        {
            get => _contactPhone;
            set => SetProperty(ref _contactPhone, value);
        }

        /// <summary>选中号的 phone_id。</summary>
        private int? _contactPhoneId;
        public int? ContactPhoneId
        {
            get => _contactPhoneId;
            set => SetProperty(ref _contactPhoneId, value);
        }

        /// <summary>自由输入号码的备注标签。</summary>
        private string _contactPhoneLabel = string.Empty;
        public string ContactPhoneLabel
        {
            get => _contactPhoneLabel;
            set => SetProperty(ref _contactPhoneLabel, value);
        }

        /// <summary>「使用别的联系方式」时，是否将此号写入客户账户。</summary>
        private bool _addPhoneToCustomer = true;
        public bool AddPhoneToCustomer
        {
            get => _addPhoneToCustomer;
            set => SetProperty(ref _addPhoneToCustomer, value);
        }

        /// <summary>使用客户资料 地址 — RadioButton Checked 绑定此属性。</summary>
        public bool UseCustomerAddress
        {
            get { return _useCustomerAddress; }
            set
            {
                if (!SetProperty(ref _useCustomerAddress, value)) return;
                RaisePropertyChanged(nameof(UseOtherAddress));
                // Switching to another address empties the field for typing. Switching back fills
                // in the first option, but only when the field is empty.
                if (!value)
                {
                    DeliveryAddress = string.Empty;
                }
                else if (AddressOptions.Count > 0 && string.IsNullOrWhiteSpace(DeliveryAddress))
                {
                    DeliveryAddress = AddressOptions[0];
                }
            }
        }
        public bool UseOtherAddress
        {
            get { return !UseCustomerAddress; }
            set { UseCustomerAddress = !value; }
        }

        public ObservableCollection<string> AddressOptions { get; } = new ObservableCollection<string>();

        private string _deliveryType;
        public string DeliveryType { get => _deliveryType; set => SetProperty(ref _deliveryType, value); }
        private string _deliveryAddress;
        public string DeliveryAddress { get => _deliveryAddress; set => SetProperty(ref _deliveryAddress, value); }

        // ============================================================
        // 交货/截止日期
        // ============================================================
        private DateTime? _deadlineDate;
        public DateTime? DeadlineDate
        {
            get => _deadlineDate;
            // Each part re-raises DeliveryDeadline, which is computed on every read.
            set { if (SetProperty(ref _deadlineDate, value)) RaisePropertyChanged(nameof(DeliveryDeadline)); }
        }

        private DateTime? _deadlineTime;
        public DateTime? DeadlineTime
        {
            get => _deadlineTime;
            set { if (SetProperty(ref _deadlineTime, value)) RaisePropertyChanged(nameof(DeliveryDeadline)); }
        }

        /// <summary>把日期和时间拼成最终的 DateTime（null 表示无截止日期）。</summary>
        public DateTime? DeliveryDeadline
        {
            get
            {
                // No date means no deadline, even if a time is set. A date without a time gives
                // midnight. A date plus a time whose TimeOfDay is 14:30 gives that date at 14:30,
                // and the time value's own date is discarded.
                if (_deadlineDate == null) return null;
                var d = _deadlineDate.Value.Date;
                if (_deadlineTime != null) d = d + _deadlineTime.Value.TimeOfDay;
                return d;
            }
        }

        private bool _isUrgent;
        public bool IsUrgent { get => _isUrgent; set => SetProperty(ref _isUrgent, value); }

        // ============================================================
        // 下单方式 / 备注
        // ============================================================
        private string _orderMode = "quotation";
        public string OrderMode
        {
            get => _orderMode;
            set
            {
                if (SetProperty(ref _orderMode, value))
                {
                    RaisePropertyChanged(nameof(IsQuotation));
                }
            }
        }

        /// <summary>判断当前下单方式是否为报价。</summary>
        public bool IsQuotation => OrderMode == "quotation";

        /// <summary>
        /// 是否需要弹「保存为报价单？」确认框。
        ///   · 新建订单 + 下单方式=报价 → true
        ///   · 编辑订单 / 切到其他模式   → false
        /// </summary>
        public bool ShouldConfirmQuotationSave => !IsEditing && IsQuotation;

        private string _remark;
        public string Remark { get => _remark; set => SetProperty(ref _remark, value); }

        // ============================================================
        // 金额
        // ============================================================

        /// <summary>实收金额（元），截断到分。</summary>
        private decimal? _depositAmount;
        public decimal? DepositAmount
        {
            get => _depositAmount;
            // Truncates toward zero rather than rounding: 5.678 becomes 5.67 and -1.239 becomes
            // -1.23. Null stays null.
            set => SetProperty(ref _depositAmount,
                value == null ? (decimal?)null : Math.Truncate(100 * value.Value) / 100);
        }

        /// <summary>优惠金额（元），截断到分。</summary>
        private decimal? _discountAmount;
        public decimal? DiscountAmount
        {
            get => _discountAmount;
            set
            {
                // Null is treated as 0, so the property never stores null once set. 12.345 becomes
                // 12.34.
                decimal trimmed = Math.Truncate(100 * (value ?? 0)) / 100;
                // 不允许大于明细合计（空合计时不设限制）
                if (TotalAmount > 0)
                    trimmed = Math.Max(0, Math.Min(trimmed, TotalAmount));
                if (SetProperty(ref _discountAmount, trimmed))
                    RaisePropertyChanged(nameof(ActualAmountDisplay));
            }
        }

        /// <summary>收钱卡实际合计展示文案。</summary>
        public string ActualAmountDisplay
        {
            get
            {
                // With a total of 100 and a discount of 15, the second format is filled with 85
                // and 15. A zero or missing discount uses the first format with the total alone.
                decimal disc = _discountAmount ?? 0;
                if (disc <= 0)
                    return string.Format(ResourceStrings.Get(-1226135753), TotalAmount);
                return string.Format(ResourceStrings.Get(-1226135716), TotalAmount - disc, disc);
            }
        }

        private ObservableCollection<OrderLineModel> _lines;
        public ObservableCollection<OrderLineModel> Lines
        {
            get => _lines;
            set
            {
                // The handler is removed from the old collection before the swap and added to the
                // new one, so only the current collection drives RecalcTotal. These events fire on
                // add, remove, replace and clear, not when a line's Amount changes; that is why
                // RecalcTotal is also called directly elsewhere.
                if (_lines != null)
                    _lines.CollectionChanged -= Lines_CollectionChanged;
                if (SetProperty(ref _lines, value))
                {
                    if (_lines != null)
                        _lines.CollectionChanged += Lines_CollectionChanged;
                    RecalcTotal();
                }
            }
        }

        private void Lines_CollectionChanged(object s, NotifyCollectionChangedEventArgs e) => RecalcTotal();

        /// <summary>订单附件集合。</summary>
        public ObservableCollection<OrderAttachment> Attachments { get; private set; } = new ObservableCollection<OrderAttachment>();

        private decimal _totalAmount;
        /// <summary>明细汇总金额（元），由各行 Amount 汇总。</summary>
        public decimal TotalAmount
        {
            get => _totalAmount;
            set
            {
                if (SetProperty(ref _totalAmount, value))
                    RaisePropertyChanged(nameof(ActualAmountDisplay));
            }
        }

        /// <summary>图片上传状态显示；null = 隐藏。</summary>
        private string _uploadStatusText;
        public string UploadStatusText
        {
            get => _uploadStatusText;
            set => SetProperty(ref _uploadStatusText, value);
        }

        // ============================================================
        // Product / Material / Category 属性
        // ============================================================

        private ObservableCollection<Product> _productOptions = new ObservableCollection<Product>();
        public ObservableCollection<Product> ProductOptions
        {
            get => _productOptions;
            set => SetProperty(ref _productOptions, value);
        }

        private ObservableCollection<Material> _materialOptions = new ObservableCollection<Material>();
        public ObservableCollection<Material> MaterialOptions
        {
            get => _materialOptions;
            set => SetProperty(ref _materialOptions, value);
        }

        private ObservableCollection<Product> _readyProducts = new ObservableCollection<Product>();
        public ObservableCollection<Product> ReadyProducts
        {
            get => _readyProducts;
            set => SetProperty(ref _readyProducts, value);
        }

        /// <summary>
        /// The private setter raises no change notification; the list is replaced only by
        /// LoadCatalogsAsync.
        /// </summary>
        private List<ProductCategory> _categoryOptions = new List<ProductCategory>();
        public List<ProductCategory> CategoryOptions
        {
            get => _categoryOptions;
            private set => _categoryOptions = value;
        }

        // ============================================================
        // 计量单位 / 配送方式选项（ComboBox ItemsSource）
        // ============================================================

        private readonly ObservableCollection<string> _unitOptions = new ObservableCollection<string>
        {
            "米", "厘米", "尺",
        };
        public ObservableCollection<string> UnitOptions => _unitOptions;

        private readonly ObservableCollection<string> _deliveryOptions = new ObservableCollection<string>
        {
            "自取", "快递", "送货上门",
        };
        public ObservableCollection<string> DeliveryOptions => _deliveryOptions;

        /// <summary>加载产品、现货产品、材料和产品分类，然后加载价格簿。</summary>
        public async Task LoadCatalogsAsync()
        {
            try
            {
                // The catalogs are fetched one after another. An exception in any fetch skips all
                // four assignments. A null or empty result keeps that list's current contents.
                var products = await _service.GetProductsAsync(null, null, true, "product");
                var readyProducts = await _service.GetProductsAsync(null, null, true, "custom");
                var materials = await _service.GetMaterialsAsync(null, true);
                var cats = await _service.GetProductCategoriesAsync();

                if (products != null && products.Count > 0)
                    ProductOptions = new ObservableCollection<Product>(products);
                if (readyProducts != null && readyProducts.Count > 0)
                    ReadyProducts = new ObservableCollection<Product>(readyProducts);
                if (materials != null && materials.Count > 0)
                    MaterialOptions = new ObservableCollection<Material>(materials);
                if (cats != null && cats.Count > 0)
                    CategoryOptions = cats;
            }
            catch { /* 失败保持初始默认 */ }

            // Runs even when catalog loading failed, so the price-book state always settles to
            // either loaded or failed.
            await LoadPriceBooksAsync();
        }

        /// <summary>加载价格簿列表并批量重算所有行的预填；
        /// 失败时设 _priceBooksLoadFailed=true。</summary>
        private async Task LoadPriceBooksAsync()
        {
            try
            {
                var books = await _service.GetPriceBooksAsync(null, null, null);
                // A null result is handled like an exception: the state becomes failed, and the
                // existing _priceBooks contents are left as they were.
                if (books == null)
                {
                    _priceBooksLoadFailed = true;
                    _priceBooksLoaded = false;
                }
                else
                {
                    _priceBooksLoadFailed = false;
                    // Cleared and refilled in place, so the list instance already handed to
                    // dialogs stays the same object.
                    _priceBooks.Clear();
                    _priceBooks.AddRange(books);
                    _priceBooksLoaded = true;
                }
            }
            catch
            {
                _priceBooksLoadFailed = true;
                _priceBooksLoaded = false;
            }

            RecalculatePrefill();
        }

        /// <summary>新建现货产品并刷新现货列表；成功返回 true。</summary>
        public async Task<bool> CreateReadyProductAsync(Product product)
        {
            if (product == null || string.IsNullOrWhiteSpace(product.Name)) return false;
            try
            {
                // The ready-product list is refetched rather than extended locally. A null refetch
                // keeps the old list but still reports success.
                await _service.CreateProductAsync(product);
                var readyProducts = await _service.GetProductsAsync(null, null, true, "custom");
                if (readyProducts != null)
                    ReadyProducts = new ObservableCollection<Product>(readyProducts);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ResourceStrings.Get(-1226136717) + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// async void wrapper so it fits a plain callback. It is handed to the product dialogs as
        /// their reload action.
        /// </summary>
        private async void ReloadPriceBooks()
        {
            await LoadPriceBooksAsync();
        }

        // ============================================================
        // 订单明细行自动预填
        // ============================================================

        /// <summary>对未定价的行按价格簿重新预填，并重算合计。</summary>
        private void RecalculatePrefill()
        {
            // Without financial permission, no line is priced automatically, and returning here
            // also skips the RecalcTotal below.
            if (!CanViewFinancial) return;
            if (!_priceBooksLoaded && !_priceBooksLoadFailed) return;

            // Only lines still at PriceSource.None are touched; Manual, Auto and Default prices
            // stay as they are.
            foreach (var line in Lines)
            {
                if (line != null && line.PriceSource == PriceSource.None)
                    ApplyPrefill(line);
            }
            RecalcTotal();
        }

        private void ApplyPrefill(OrderLineModel line)
        {
            // After a failed load, every unpriced line gets the same failure reason and a zero
            // price, with no fallback to the product's sale price.
            if (_priceBooksLoadFailed)
            {
                SetNoPrice(line, ResourceStrings.Get(-1226131257));
                return;
            }

            // An id that is set but not found in the loaded catalogs is passed on as missing. An
            // empty id never counts as missing.
            var product = ProductOptions.FirstOrDefault(p => p.ProductId == line.ProductId);
            var material = MaterialOptions.FirstOrDefault(m => m.MaterialId == line.MaterialId);
            bool productMissing = !string.IsNullOrEmpty(line.ProductId) && product == null;
            bool materialMissing = !string.IsNullOrEmpty(line.MaterialId) && material == null;

            var lookup = PriceBookLookup.Resolve(_priceBooks, line.ProductId, line.MaterialId, line.MaterialName, productMissing, materialMissing);
            if (lookup.HasBook)
            {
                // The unit defaults to 米, as it does for new lines. A book with no computable
                // price leaves the line unpriced with the calculator's explanation.
                var quote = QuotePriceCalculator.Calculate(lookup.Book, line.Width, line.Height, line.Unit ?? "米", line.Quantity);
                if (quote.HasPrice)
                {
                    line.UnitPrice = quote.UnitPriceYuan;
                    line.Amount = quote.AmountYuan;
                    line.PriceSource = PriceSource.Auto;
                    line.MinChargeHit = quote.MinChargeHit;
                    line.PriceReason = null;
                    return;
                }
                SetNoPrice(line, quote.Explanation);
                return;
            }

            // Only a NoBook status falls back to the product's sale price; other statuses keep the
            // lookup reason and no price. A SalePriceFen of 1250 gives a unit price of 12.50.
            // Quantity 3 gives an amount of 37.50, and quantity 0 is treated as 1, giving 12.50.
            if (lookup.Status == PriceBookLookupStatus.NoBook && product != null && product.SalePriceFen > 0)
            {
                decimal unitPrice = (decimal)product.SalePriceFen / 100m;
                int quantity = line.Quantity > 0 ? line.Quantity : 1;
                line.UnitPrice = unitPrice;
                line.Amount = unitPrice * quantity;
                line.PriceSource = PriceSource.Default;
                line.MinChargeHit = false;
                line.PriceReason = null;
                return;
            }

            SetNoPrice(line, lookup.Reason);
        }

        /// <summary>
        /// Resets the line to unpriced with amount 0. It then adds nothing to TotalAmount and stays
        /// eligible for the next prefill.
        /// </summary>
        private static void SetNoPrice(OrderLineModel line, string reason)
        {
            line.PriceSource = PriceSource.None;
            line.MinChargeHit = false;
            line.PriceReason = reason;
            line.UnitPrice = 0m;
            line.Amount = 0m;
        }

        public DelegateCommand AddProductCommand { get; }
        public DelegateCommand<OrderLineModel> EditProductCommand { get; }
        public DelegateCommand<OrderLineModel> RemoveProductCommand { get; }

        // ============================================================
        // 设计稿明细
        // ============================================================

        /// <summary>用设计稿提交的明细整体替换当前明细。</summary>
        public void ReplaceLinesFromDesign(IEnumerable<DesignSubmitLine> lines)
        {
            if (lines == null) return;
            // Clearing raises CollectionChanged. Both file maps are emptied because their old
            // positions and objects no longer refer to current lines.
            Lines.Clear();
            _lineSourceFiles.Clear();
            _localPreviewPaths.Clear();

            // Sequence numbers restart at 1, in the order the lines were submitted.
            int seq = 0;
            foreach (var ln in lines)
            {
                var newLine = OrderLineFromDesign(ln, ++seq);
                Lines.Add(newLine);
                // Called after Add so that IndexOf returns the line's final position.
                CacheDesignImageForLine(newLine, ln);
            }
            // RecalcTotal runs first because RecalculatePrefill may return before totaling, for
            // example without financial permission or before the price books settle.
            RecalcTotal();
            RecalculatePrefill();
        }

        /// <summary>把设计稿提交的明细追加到当前明细之后。</summary>
        public void AppendLinesFromDesign(IEnumerable<DesignSubmitLine> lines)
        {
            if (lines == null) return;

            // Numbering continues from the current count: with 3 existing lines, the appended ones
            // get 4, 5 and so on.
            int seq = Lines.Count;
            foreach (var ln in lines)
            {
                var newLine = OrderLineFromDesign(ln, ++seq);
                Lines.Add(newLine);
                CacheDesignImageForLine(newLine, ln);
            }
            RecalcTotal();
            RecalculatePrefill();
        }

        /// <summary>记下设计稿行的本地源文件，保存时上传。</summary>
        private void CacheDesignImageForLine(OrderLineModel line, DesignSubmitLine ln)
        {
            if (line == null || ln == null) return;
            if (string.IsNullOrEmpty(ln.LocalSourceFilePath)) return;

            // Stored under the position. Any list already at that index is replaced by this single
            // path.
            int index = Lines.IndexOf(line);
            if (index >= 0)
                _lineSourceFiles[index] = new List<string> { ln.LocalSourceFilePath };
        }

        /// <summary>把 DesignSubmitLine 转成 OrderLineModel。</summary>
        private static OrderLineModel OrderLineFromDesign(DesignSubmitLine ln, int seq)
        {
            // Display fields copy the names: ProductType takes ProductName and Material takes
            // MaterialName. PriceSource None lets the next prefill price the line.
            return new OrderLineModel
            {
                LineId         = Guid.NewGuid().ToString(),
                SeqNo          = seq,
                ProductId      = ln.ProductId,
                ProductName    = ln.ProductName    ?? string.Empty,
                ProductType    = ln.ProductName    ?? string.Empty,
                MaterialId     = ln.MaterialId,
                MaterialName   = ln.MaterialName   ?? string.Empty,
                Material       = ln.MaterialName   ?? string.Empty,
                Width          = ln.Width,
                Height         = ln.Height,
                Unit           = string.IsNullOrEmpty(ln.Unit) ? "米" : ln.Unit,
                Quantity       = ln.Quantity,
                Remark         = ln.Remark         ?? string.Empty,
                ImagePath      = ln.LocalImagePath,
                PriceSource    = PriceSource.None,
                Status         = "pending"
            };
        }

        /// <summary>按图片路径找到明细行并依次写入标记 GUID。</summary>
        public void AssignMarkGuids(List<string> filePaths, List<string> markGuids)
        {
            if (filePaths == null || markGuids == null) return;

            // Pairs the two lists by position up to the shorter length. For each path, only the
            // first line with exactly that ImagePath receives the GUID, and paths that match no
            // line are skipped.
            for (int i = 0; i < filePaths.Count && i < markGuids.Count; i++)
            {
                var path = filePaths[i];
                var line = Lines.FirstOrDefault(l => l.ImagePath == path);
                if (line != null)
                    line.MarkGuid = markGuids[i];
            }
        }

        /// <summary>
        /// Must be called before any command opens a dialog, or those dialogs get no owner.
        /// </summary>
        public void SetOwnerWindow(Window owner)
        {
            _owner = owner;
        }

        // ============================================================
        // 保存
        // ============================================================
        public OrderModel SavedOrder { get; private set; }

        /// <summary>新建或更新订单，成功后上传明细文件；未选顾客时返回 null。</summary>
        public async Task<OrderModel> SaveOrderAsync(ProgressViewModel progress)
        {
            progress?.SetTitle(ResourceStrings.Get(-1226136523));
            // In edit mode, phone and address are sent only after their toggles unlocked them;
            // otherwise those fields go out as null. New orders always pass this check.
            bool savePhone = !IsEditing || IsEditingPhone;
            bool saveAddress = !IsEditing || IsEditingAddress;
            // Captured before the save because UploadAttachmentsAsync later maps these positions
            // onto the saved order's lines.
            var lineImages = CollectLineImages();

            // Customer-phone mode sends only ContactPhoneId, and other-phone mode only the typed
            // ContactPhone. The address has a pattern from the resource table removed by
            // Regex.Replace. Lines and Attachments are copied into new collections that share the
            // same line and attachment objects.
            var order = new OrderModel
            {
                OrderNo = _editingOrderNo,
                CustomerPhone = CustomerPhone ?? string.Empty,
                CustomerName = CustomerName,
                OrderName = OrderName,
                Remark = Remark,
                DepositAmount = DepositAmount,
                ContactPhone = savePhone && !UseCustomerPhone ? (ContactPhone ?? string.Empty) : null,
                ContactPhoneId = savePhone && UseCustomerPhone ? ContactPhoneId : null,
                DeliveryType = DeliveryType ?? "自取",
                DeliveryAddress = saveAddress
                    ? Regex.Replace(DeliveryAddress ?? string.Empty, ResourceStrings.Get(-1226136544), string.Empty)
                    : null,
                Urgency = IsUrgent ? "rush" : ResourceStrings.Get(-1226146395),
                DeliveryDeadline = DeliveryDeadline,
                TotalAmount = TotalAmount,
                DiscountAmount = DiscountAmount.GetValueOrDefault(),
                PaidAmount = 0m,
                Lines = new ObservableCollection<OrderLineModel>(Lines),
                Payments = new ObservableCollection<PaymentRecordModel>(),
                Attachments = new ObservableCollection<OrderAttachment>(Attachments),
                Status = ResourceStrings.Get(-1226170389)
            };

            OrderModel saved;
            if (IsEditing)
            {
                // An update sends no OrderMode and keeps the original CreatedAt. Only UpdatedAt
                // and the log entry get the current time.
                order.OrderMode = null;
                // The order is built before this check, but no service call is made without a
                // linked customer; null is returned, just as for an unsuccessful save.
                if (_selectedCustomerId == null) return null;
                order.CustomerId = _selectedCustomerId;
                order.CreatedAt = _editingCreatedAt;
                order.UpdatedAt = DateTime.Now;
                order.Logs = CreateLog(ResourceStrings.Get(-1226136503));
                saved = await _service.UpdateOrderAsync(order);
            }
            else
            {
                // Only a new order sends the chosen mode.
                order.OrderMode = OrderMode;
                if (_selectedCustomerId == null) return null;
                order.CustomerId = _selectedCustomerId;
                order.CreatedAt = DateTime.Now;
                order.UpdatedAt = DateTime.Now;
                order.Logs = CreateLog(ResourceStrings.Get(-1226149251));
                saved = await _service.CreateOrderAsync(order);
            }

            // Follow-up steps run only after a non-null save. Exceptions from the create or update
            // call itself are not caught here and reach the caller.
            if (saved != null)
            {
                await AddContactPhoneAsync();
                SavedOrder = saved;
                // Both upload steps look up LineIds in saved.Lines by the local positions, so they
                // rely on the saved lines coming back in the same order as Lines.
                await UploadLineFilesAsync(saved, progress);
                await UploadAttachmentsAsync(saved, lineImages, progress);
            }
            return saved;
        }

        /// <summary>
        /// Builds a single log entry stamped with the current time and an operator name from the
        /// resource table.
        /// </summary>
        private static ObservableCollection<OperationLogEntry> CreateLog(string description)
        {
            return new ObservableCollection<OperationLogEntry>
            {
                new OperationLogEntry
                {
                    Timestamp = DateTime.Now,
                    OperatorName = ResourceStrings.Get(-1226159363),
                    Description = description
                }
            };
        }

        /// <summary>「使用别的联系方式」且勾选写入客户时，把号码加到客户账户。</summary>
        private async Task AddContactPhoneAsync()
        {
            // Runs only in other-phone mode, with write-back checked, a linked customer and a
            // non-empty trimmed number. Failures are ignored, so the save result is unaffected.
            if (UseCustomerPhone || !AddPhoneToCustomer || _selectedCustomerId == null) return;
            var phone = (ContactPhone ?? string.Empty).Trim();
            if (phone.Length == 0) return;

            try
            {
                // A blank label falls back to a default from the resource table.
                var label = !string.IsNullOrWhiteSpace(ContactPhoneLabel) ? ContactPhoneLabel.Trim() : ResourceStrings.Get(-1226136454);
                await _service.AddCustomerPhoneAsync(_selectedCustomerId, phone, label, false);
            }
            catch { }
        }

        // ============================================================
        // 明细行编辑
        // ============================================================

        private void AddProduct()
        {
            // Any exception while building or using the dialog is shown in a message box rather
            // than passed on.
            try
            {
                BrareRia.SelroNex.Views.ProductEditDialog dlg = new BrareRia.SelroNex.Views.ProductEditDialog();
                dlg.Owner = _owner;
                dlg.CanEditPricing = CanEditPricing;
                dlg.CanViewFinancial = CanViewFinancial;
                dlg.SetPickerOptions(ProductOptions, MaterialOptions, UnitOptions);
                dlg.SetAttachments(Attachments.ToList());
                // The dialog receives the price books, the configure permission, the service, the
                // reload callback and the failed flag, so it can price lines and trigger a reload
                // itself.
                dlg.SetPriceBookOptions(_priceBooks, true, CanConfigurePriceBooks, _service, ReloadPriceBooks, _priceBooksLoadFailed);
                if (dlg.ShowDialog() == true)
                {
                    // ResolveOrderLine(null) produces a new line, numbered after the current last.
                    // Files are attached after Add because AttachFiles needs the line's index.
                    var newLine = dlg.ResolveOrderLine(null);
                    newLine.SeqNo = Lines.Count + 1;
                    Lines.Add(newLine);
                    AttachFiles(newLine, dlg.ViewModel().GetPendingFilePaths());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开产品对话框失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>把产品作为新明细行加入，默认数量 1、价格取产品售价。</summary>
        public void AddProductLine(Product product)
        {
            if (product == null) return;

            // A SalePriceFen of 899 gives 8.99; zero or below gives 0. The line is marked Default,
            // so prefill leaves it alone, and the total updates through CollectionChanged.
            decimal defaultPrice = product.SalePriceFen > 0 ? (decimal)product.SalePriceFen / 100m : 0m;

            Lines.Add(new OrderLineModel
            {
                LineId = Guid.NewGuid().ToString(),
                SeqNo = Lines.Count + 1,
                ProductId = product.ProductId,
                ProductName = product.Name,
                ProductType = product.Name,
                Width = null,
                Height = null,
                Unit = "米",
                Quantity = 1,
                UnitPrice = defaultPrice,
                Amount = defaultPrice,
                PriceSource = PriceSource.Default,
                Status = "pending",
                ThumbnailUrl = product.ImageUrl,
                CopyProductImage = true
            });
        }

        private void EditProduct(OrderLineModel line)
        {
            if (line == null) return;
            try
            {
                BrareRia.SelroNex.Views.ProductEditDialog dlg = new BrareRia.SelroNex.Views.ProductEditDialog();
                dlg.Owner = _owner;
                dlg.CanEditPricing = CanEditPricing;
                dlg.CanViewFinancial = CanViewFinancial;
                dlg.SetPickerOptions(ProductOptions, MaterialOptions, UnitOptions);
                dlg.SetAttachments(Attachments.ToList());
                dlg.SetPriceBookOptions(_priceBooks, true, CanConfigurePriceBooks, _service, ReloadPriceBooks, _priceBooksLoadFailed);
                // The line's fields are loaded, then SetAttachments is called again with this
                // line's own local files from GetLineFiles.
                dlg.LoadOrderLine(line);
                dlg.SetAttachments(GetLineFiles(line));
                if (dlg.ShowDialog() == true)
                {
                    // The result is resolved against the original line. ReplaceLine keeps its
                    // position, so index-keyed source files still belong to it and newly picked
                    // files are appended to them.
                    var updatedLine = dlg.ResolveOrderLine(line);
                    // 将结果行替换到原行（保留序号）
                    ReplaceLine(line, updatedLine);
                    AttachFiles(updatedLine, dlg.ViewModel().GetPendingFilePaths());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开产品对话框失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>追加一行；可附带本地预览图和待上传文件。</summary>
        internal void AddLine(OrderLineModel line, string imagePath, IEnumerable<string> files)
        {
            if (line == null) return;
            // Numbered before Add. The preview is recorded only if the file exists on disk.
            line.SeqNo = Lines.Count + 1;
            Lines.Add(line);
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                _localPreviewPaths[line] = imagePath;
            if (files != null)
                AttachFiles(line, new List<string>(files));
            // A line arriving with PriceSource None gets priced here if permissions and price
            // books allow.
            RecalculatePrefill();
        }

        /// <summary>批量追加行，imagePaths 与 lines 按下标对应。</summary>
        internal void AddLines(IList<OrderLineModel> lines, IList<string> imagePaths)
        {
            if (lines == null) return;
            for (int i = 0; i < lines.Count; i++)
            {
                // When imagePaths is null or shorter than lines, the remaining lines get no
                // preview. Each line goes through AddLine, so the prefill runs once per line.
                string imagePath = imagePaths != null && i < imagePaths.Count ? imagePaths[i] : null;
                AddLine(lines[i], imagePath, null);
            }
        }

        /// <summary>把编辑后的行内容覆盖到原行（保留 SeqNo）。</summary>
        internal void ReplaceLine(OrderLineModel original, OrderLineModel updated)
        {
            if (updated == null) return;
            // The replacement inherits the original SeqNo.
            if (original != null) updated.SeqNo = original.SeqNo;

            int idx = original == null ? -1 : Lines.IndexOf(original);
            // The indexer assignment raises a Replace change and so runs RecalcTotal, and the
            // position stays the same, so _lineSourceFiles keys remain valid. If the original is
            // not in the list, the updated line is appended instead.
            if (idx >= 0) Lines[idx] = updated;
            else Lines.Add(updated);

            // 本地预览路径跟随新行
            string prePath;
            // Runs only when the two are different objects; the preview entry moves to the new key
            // so it is not lost.
            if (original != null && original != updated && _localPreviewPaths.TryGetValue(original, out prePath))
            {
                _localPreviewPaths.Remove(original);
                _localPreviewPaths[updated] = prePath;
            }
        }

        /// <summary>按行下标收集本地预览图路径。</summary>
        internal List<KeyValuePair<int, string>> CollectLineImages()
        {
            var result = new List<KeyValuePair<int, string>>();
            // Pairs use current positions: previews on the first and third lines give (0, path)
            // and (2, path).
            for (int i = 0; i < Lines.Count; i++)
            {
                string path;
                if (_localPreviewPaths.TryGetValue(Lines[i], out path) && !string.IsNullOrEmpty(path))
                    result.Add(new KeyValuePair<int, string>(i, path));
            }
            return result;
        }

        /// <summary>
        /// Set by UploadAttachmentsAsync to the number of preview files whose upload returned null
        /// or threw. It is reset to 0 at the start of that method, even when nothing is uploaded.
        /// </summary>
        public int PendingOriginalFailures { get; private set; }

        /// <summary>统计保存时需要上传的文件数。</summary>
        internal int CountPendingUploads()
        {
            // Uses the same conditions as the upload methods' early returns, so no store name
            // means zero pending files.
            if (_fileUploadService == null || string.IsNullOrEmpty(GetPrimaryStoreName())) return 0;

            int count = 0;
            foreach (var line in Lines)
            {
                // Each line whose ImagePath is an existing file adds one, without deduplication.
                if (AttachmentUploader.IsExistingFilePath(line.ImagePath))
                    count++;
            }

            // Source files and preview files are deduplicated case-insensitively within their own
            // set, not across the two, so a path present in both maps is counted twice.
            var sourceFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _lineSourceFiles)
            {
                foreach (var path in kv.Value)
                {
                    if (!string.IsNullOrEmpty(path) && sourceFiles.Add(path))
                        count++;
                }
            }

            var previewFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _localPreviewPaths)
            {
                if (!string.IsNullOrEmpty(kv.Value) && previewFiles.Add(kv.Value))
                    count++;
            }
            return count;
        }

        internal string GetPrimaryStoreName()
        {
            // Empty unless the service is a FailoverSelroNexService, and an empty store name turns
            // all uploads off.
            return (_service as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
        }

        /// <summary>上传各行的本地预览原图，并把附件关联到对应明细行。</summary>
        private async Task UploadAttachmentsAsync(OrderModel order, List<KeyValuePair<int, string>> lineImages, ProgressViewModel progress)
        {
            PendingOriginalFailures = 0;
            // The counter is reset first, so callers read 0 after any early return.
            if (lineImages == null || lineImages.Count == 0 || order == null || order.Lines == null) return;
            var storeName = GetPrimaryStoreName();
            if (_fileUploadService == null || string.IsNullOrEmpty(storeName)) return;

            var files = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in lineImages)
            {
                if (!string.IsNullOrEmpty(kv.Value) && seen.Add(kv.Value))
                    files.Add(kv.Value);
            }

            var uploaded = new Dictionary<string, OrderAttachment>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int index = 0;
                foreach (var file in files)
                {
                    index++;
                    UploadStatusText = string.Format(ResourceStrings.Get(-1226136339), index, files.Count);
                    progress?.SetTitle(ResourceStrings.Get(-1226136359));
                    int progressId = progress == null ? 0 : progress.BeginFile(Path.GetFileName(file), AttachmentUploader.GetFileSize(file));
                    try
                    {
                        var reporter = progress == null ? null : new Progress<int>(percent => progress.UpdateFilePercent(progressId, percent));
                        var attachment = await AttachmentUploader.UploadAttachmentAsync(_service, _fileUploadService, order.OrderNo, file, storeName, ResourceStrings.Get(-1226177474), null, reporter);
                        // A null result counts as a failure, just like an exception.
                        if (attachment != null)
                            uploaded[file] = attachment;
                        else
                            PendingOriginalFailures++;
                    }
                    catch (Exception ex)
                    {
                        PendingOriginalFailures++;
                        LocalLogger.Warn(ResourceStrings.Get(-1226161115),
                            ResourceStrings.Get(-1226136564) + Path.GetFileName(file) + ResourceStrings.Get(-1226151122) + ex.Message,
                            string.Empty, 0);
                    }
                    finally
                    {
                        progress?.CompleteFile();
                    }
                }
            }
            finally
            {
                // The status text is cleared even if the loop is left early.
                UploadStatusText = null;
            }

            foreach (var kv in lineImages)
            {
                OrderAttachment attachment;
                // Positions outside the saved lines and files whose upload failed are skipped.
                if (kv.Key < 0 || kv.Key >= order.Lines.Count || string.IsNullOrEmpty(kv.Value) || !uploaded.TryGetValue(kv.Value, out attachment))
                    continue;
                var lineId = order.Lines[kv.Key].LineId;
                if (string.IsNullOrEmpty(lineId)) continue;

                // Links the attachment on the server by the saved line's LineId. It then copies
                // the attachment fields onto the local line at the same position, so the view
                // shows them without reloading.
                await AttachmentUploader.UpdateOrderLineAsync(_service, order.OrderNo, lineId, attachment.AttachmentId);
                if (kv.Key < Lines.Count)
                {
                    var line = Lines[kv.Key];
                    line.LinkedAttachmentId = attachment.AttachmentId;
                    line.LinkedAttachmentName = attachment.FileName;
                    line.LinkedAttachmentUrl = attachment.DownloadUrl;
                }
            }
            // Every preview is forgotten after this pass, including failed ones;
            // PendingOriginalFailures is what records the failures.
            _localPreviewPaths.Clear();
        }

        /// <summary>The store the order is made in; the image import checks linked products against it.</summary>
        internal string GetCurrentStoreId()
        {
            return Http.CurrentStoreId;
        }

        /// <summary>返回某行关联的全部本地文件（去重）。</summary>
        internal List<string> GetLineFiles(OrderLineModel line)
        {
            var files = new List<string>();
            if (line == null) return files;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Source files are found by position and the preview by object. Source files come
            // first and the preview last, and case-insensitive duplicates are dropped.
            int index = Lines.IndexOf(line);
            List<string> sourceFiles;
            if (index >= 0 && _lineSourceFiles.TryGetValue(index, out sourceFiles))
            {
                foreach (var path in sourceFiles)
                {
                    if (!string.IsNullOrEmpty(path) && seen.Add(path))
                        files.Add(path);
                }
            }

            string previewPath;
            if (_localPreviewPaths.TryGetValue(line, out previewPath) && !string.IsNullOrEmpty(previewPath) && seen.Add(previewPath))
                files.Add(previewPath);
            return files;
        }

        /// <summary>给某行追加待上传文件（忽略重复）。</summary>
        internal void AttachFiles(OrderLineModel line, List<string> files)
        {
            if (line == null || files == null || files.Count == 0) return;
            // A line not in the collection gets no files, because the map is keyed by position.
            int index = Lines.IndexOf(line);
            if (index < 0) return;

            List<string> existing;
            if (!_lineSourceFiles.TryGetValue(index, out existing))
                existing = new List<string>();
            foreach (var path in files)
            {
                // Paths already present, compared case-insensitively, are skipped. A new list is
                // stored when the line had none.
                if (!string.IsNullOrEmpty(path) && !existing.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                    existing.Add(path);
            }
            _lineSourceFiles[index] = existing;
        }

        /// <summary>删除一行后：去掉该下标的键，大于它的键前移一位。</summary>
        private static void ShiftLineFilesAfterRemove(Dictionary<int, List<string>> map, int removedIndex)
        {
            if (map == null || removedIndex < 0) return;
            // The map is rebuilt into a new dictionary first, so moving key 3 to 2 never
            // overwrites an entry not yet read. Keys 0, 2 and 3 with index 2 removed become 0 and
            // 2, where the new 2 holds the old 3's files.
            var shifted = new Dictionary<int, List<string>>();
            foreach (var kv in map)
            {
                if (kv.Key == removedIndex) continue;
                shifted[kv.Key > removedIndex ? kv.Key - 1 : kv.Key] = kv.Value;
            }
            map.Clear();
            foreach (var kv in shifted)
                map[kv.Key] = kv.Value;
        }

        /// <summary>上传设计稿源文件，并把每行的第一个已上传文件关联到该行。</summary>
        private async Task UploadLineFilesAsync(OrderModel order, ProgressViewModel progress)
        {
            // Does nothing without pending source files or saved lines.
            if (_lineSourceFiles.Count == 0 || order?.Lines == null) return;
            var uploadService = _fileUploadService;
            var storeName = GetPrimaryStoreName();
            if (uploadService == null || string.IsNullOrEmpty(storeName)) return;

            // A case-insensitive union across all lines, so a file shared by several lines is
            // uploaded once.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _lineSourceFiles)
            {
                foreach (var path in kv.Value)
                    files.Add(path);
            }

            progress?.SetTitle(ResourceStrings.Get(-1226136359));
            var attachmentIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                int progressId = progress == null ? 0 : progress.BeginFile(Path.GetFileName(file), AttachmentUploader.GetFileSize(file));
                try
                {
                    var reporter = progress == null ? null : new Progress<int>(percent => progress.UpdateFilePercent(progressId, percent));
                    var attachment = await AttachmentUploader.UploadAttachmentAsync(_service, uploadService, order.OrderNo, file, storeName, ResourceStrings.Get(-1226177474), null, reporter);
                    // Only successful uploads are recorded. Failures are logged and skipped,
                    // without touching PendingOriginalFailures.
                    if (attachment != null)
                        attachmentIds[file] = attachment.AttachmentId;
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn(ResourceStrings.Get(-1226161115),
                        ResourceStrings.Get(-1226136380) + Path.GetFileName(file) + ResourceStrings.Get(-1226151122) + ex.Message,
                        string.Empty, 0);
                }
                finally
                {
                    progress?.CompleteFile();
                }
            }

            // For each line, the first of its files in list order that uploaded successfully is
            // linked. Its later files are uploaded but not linked to the line.
            foreach (var kv in _lineSourceFiles)
            {
                if (kv.Key < 0 || kv.Key >= order.Lines.Count) continue;
                var lineId = order.Lines[kv.Key].LineId;
                if (string.IsNullOrEmpty(lineId)) continue;

                foreach (var file in kv.Value)
                {
                    string attachmentId;
                    if (!attachmentIds.TryGetValue(file, out attachmentId)) continue;
                    await AttachmentUploader.UpdateOrderLineAsync(_service, order.OrderNo, lineId, attachmentId);
                    break;
                }
            }
            // The map is cleared whether or not every upload succeeded.
            _lineSourceFiles.Clear();
        }

        /// <summary>确认后删除明细行。</summary>
        private void ConfirmRemoveLine(OrderLineModel line)
        {
            if (line == null) return;

            const string confirmTitle = "删除订单明细行";

            // The prompt is built from two resource strings around the line's ProductType.
            // Anything but Yes keeps the line.
            if (MessageBox.Show(ResourceStrings.Get(-1226131443) + line.ProductType + ResourceStrings.Get(-1226131402),
                    confirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            RemoveLine(line);
        }

        /// <summary>删除一行并清理其关联文件，重排序号。</summary>
        internal void RemoveLine(OrderLineModel line)
        {
            if (line == null) return;

            // The index is taken before removal because the shift needs it. When the line is not
            // found, it is -1 and the map stays unchanged.
            int removedIndex = Lines.IndexOf(line);
            _localPreviewPaths.Remove(line);
            // Removing raises CollectionChanged, which re-totals.
            Lines.Remove(line);
            ShiftLineFilesAfterRemove(_lineSourceFiles, removedIndex);

            // 重写序号保持连续
            for (int i = 0; i < Lines.Count; i++)
            {
                Lines[i].SeqNo = i + 1;
            }
        }

        /// <summary>按 customerId 拉取顾客详情，刷新手机号/地址选项。</summary>
        private async Task LoadCustomerAsync(string customerId)
        {
            try
            {
                var customer = await _service.GetCustomerByIdAsync(customerId);
                if (customer == null) return;

                // Phone options are replaced only when the fetched customer has phones; otherwise
                // the options already built stay.
                if (customer.Phones != null && customer.Phones.Count > 0)
                {
                    PhoneOptions.Clear();
                    ProgressState primaryOption = null;
                    ProgressState currentOption = null;
                    foreach (var phone in customer.Phones)
                    {
                        if (string.IsNullOrEmpty(phone.Masked)) continue;
                        var option = CreatePhoneOption(phone);
                        PhoneOptions.Add(option);
                        if (phone.IsPrimary) primaryOption = option;
                        // In edit mode, the order's saved phone id is preferred over the primary
                        // phone.
                        if (IsEditing && _contactPhoneId.HasValue && phone.PhoneId == _contactPhoneId.Value)
                            currentOption = option;
                    }
                    var selected = currentOption ?? primaryOption;
                    if (selected != null)
                    {
                        // Set before the selection: the setter may pick the first option when none
                        // is selected, and the next line then replaces it with the chosen one.
                        UseCustomerPhone = true;
                        SelectedPhoneOption = selected;
                    }
                }

                if (customer.Addresses != null && customer.Addresses.Count > 0)
                {
                    AddressOptions.Clear();
                    foreach (var address in customer.Addresses)
                    {
                        if (!string.IsNullOrEmpty(address.Detail))
                            AddressOptions.Add(FormatAddress(address));
                    }
                    // Compares DeliveryAddress with each bare Detail. On a match, the field is
                    // rewritten in its formatted form with the label. Otherwise the primary
                    // address fills the field only when it is empty.
                    var match = customer.Addresses.FirstOrDefault(IsCurrentAddress);
                    if (match != null)
                        DeliveryAddress = FormatAddress(match);
                    else if (string.IsNullOrWhiteSpace(DeliveryAddress))
                        DeliveryAddress = FormatAddress(customer.PrimaryAddress);
                }
            }
            catch { }
        }

        private static string FormatAddress(CustomerAddress address)
        {
            // A null address or detail gives null, so the primary-address fallbacks can set
            // DeliveryAddress to null.
            if (address?.Detail == null) return null;
            if (!string.IsNullOrEmpty(address.Label))
                return ResourceStrings.Get(-1226148096) + address.Label + ResourceStrings.Get(-1226159832) + address.Detail;
            return address.Detail;
        }

        /// <summary>重算合计；新建订单时按明细自动生成订单名称（用户未手动改过时）。</summary>
        private void RecalcTotal()
        {
            // Sums the line amounts; unpriced lines count as 0.
            TotalAmount = 0m;
            foreach (var line in Lines)
                TotalAmount += line.Amount;
            // A discount above the new total is lowered to the total through the setter: a
            // discount of 50 with lines removed down to a total of 30 becomes 30.
            if (_discountAmount.GetValueOrDefault() > TotalAmount)
                DiscountAmount = TotalAmount;

            // In edit mode the order name is never changed automatically.
            if (IsEditing) return;
            // A name the user typed, one that differs from the last generated name, is kept.
            if (!string.IsNullOrEmpty(OrderName) && OrderName != _autoOrderName) return;

            string firstType = Lines.Count > 0 ? Lines[0].ProductType : null;
            // No lines gives an empty name and one line gives its ProductType. Three lines fill a
            // format from the resource table with the first type and 3, or with 3 alone when the
            // first type is blank.
            if (Lines.Count == 0)
                _autoOrderName = string.Empty;
            else if (Lines.Count == 1)
                _autoOrderName = firstType ?? string.Empty;
            else if (string.IsNullOrWhiteSpace(firstType))
                _autoOrderName = string.Format(ResourceStrings.Get(-1226131364), Lines.Count);
            else
                _autoOrderName = string.Format(ResourceStrings.Get(-1226148674), firstType, Lines.Count);
            OrderName = _autoOrderName;
        }

        private void SetOrderMode(string mode)
        {
            // Any string from the command parameter is accepted; IsQuotation is true only for
            // "quotation".
            OrderMode = mode;
        }

        private void StartEditPhone()
        {
            // Unlocks first, then switches to customer-phone mode. If that mode is already on, the
            // setter does nothing further.
            IsEditingPhone = true;
            UseCustomerPhone = true;
        }

        private void StartEditAddress()
        {
            IsEditingAddress = true;
            UseCustomerAddress = true;
        }

        /// <summary>
        /// An empty detail never matches. Otherwise the comparison is exact and case-sensitive.
        /// </summary>
        private bool IsCurrentAddress(CustomerAddress address)
        {
            if (!string.IsNullOrEmpty(address.Detail))
                return address.Detail == (DeliveryAddress ?? string.Empty);
            return false;
        }
    }
}
