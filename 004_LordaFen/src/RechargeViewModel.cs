/*
 * The view model behind the recharge page. It holds the bound state (goods, selected package,
 * current order, status texts) and the commands that call into the other partial files. Each
 * setter raises PropertyChanged only when the value actually changes, and also raises the derived
 * flags that depend on it. The constructor adds three PaymentProgressManager handlers; Dispose
 * removes them and stops polling. Activate starts the session monitor and loads the goods once per
 * activation.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.ViewModels;

/// <summary>
/// 对接支付前端RechargeViewModel
/// </summary>
internal sealed partial class RechargeViewModel : ViewModelBase, IDisposable
{
    #region Fields

    /// <summary>
    /// The normal polling limit, and the shorter limit used after the user chooses to keep waiting
    /// once the browser is closed.
    /// </summary>
    private static readonly TimeSpan StatusPollingTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan BrowserCloseStatusPollingTimeout = TimeSpan.FromSeconds(15);

    private readonly SessionStateMonitor _currentUser = SessionStateMonitor.GetInstance();

    private readonly NotificationHub _notificationHub = NotificationHub.GetInstance();

    /// <summary>
    /// This view model owns the token source; it is null whenever no polling loop is running.
    /// </summary>
    private CancellationTokenSource _statusPollingCancellationTokenSource;
    private bool _isActive;
    private bool _isLoading;
    private bool _isCreatingOrder;
    private bool _isQueryingStatus;
    private string _pageMessage = LoadingGoodsMessage;
    private RechargeMessageTone _pageMessageTone;
    private ProductInfo m_SelectedGoods;
    private string _currentOrderId = string.Empty;
    private string _paymentStatus = RechargeStatusNone;
    private string _paymentStatusText = StringTable.Get(-533105963);
    private string _paymentStatusDetail = StringTable.Get(-533106000);
    private string _tradeStatus = string.Empty;
    private bool _hasCurrentOrder;
    /// <summary>
    /// A default value means no timeout is being tracked.
    /// </summary>
    private DateTime _statusPollingStartedUtc;
    private string _currentBrowserWindowId;
    private string _currentPaymentUrl;
    /// <summary>
    /// Set just before this code closes the window itself, so that the resulting close event is
    /// ignored.
    /// </summary>
    private bool _ignoreNextBrowserClosedEvent;
    /// <summary>
    /// True only when the page opened through the InternalBrowser path. Only that path returns a
    /// window id that close events can be matched against.
    /// </summary>
    private bool _hasBoundPaymentWindow;
    /// <summary>
    /// True while polling with the 15-second limit after a browser-close wait.
    /// </summary>
    private bool _isBrowserClosePolling;
    private DateTime _browserClosePollingStartedUtc;
    /// <summary>
    /// Captured when the internal browser opens, so the closed-window dialog can be shown on that
    /// thread.
    /// </summary>
    private Dispatcher _paymentBrowserDispatcher;
    /// <summary>
    /// Lets OnProgressClosing close the progress window without a prompt after a success.
    /// </summary>
    private bool _isRechargeCompleted;
    /// <summary>
    /// Set when the user confirms closing the progress window, and cleared only by a new order. It
    /// stops polling and suppresses failure notices.
    /// </summary>
    private bool _isPaymentCancelled;
    private readonly ObservableCollection<ProductInfo> _goodsItems;
    private readonly RelayCommand _RefreshCommand;
    private readonly RelayCommand _webCreateOrderCommand;
    private readonly RelayCommand _webQueryStatusCommand;
    private readonly RelayCommand _webOpenResultPageCommand;

    #endregion

    #region Constructor

    public RechargeViewModel()
    {
        _goodsItems = new ObservableCollection<ProductInfo>();
        // Each lambda starts its async method and discards the returned Task; the methods report
        // errors through their own catch blocks.
        _RefreshCommand = new RelayCommand(() => LoadGoodsAsync(true), false);
        _webCreateOrderCommand = new RelayCommand(() => LegacyWebCreateOrderAsync(), false);
        _webQueryStatusCommand = new RelayCommand(() => LegacyWebQueryStatusAsync(false), false);
        _webOpenResultPageCommand = new RelayCommand(OpenRechargeResultPage, false);
        // These handlers drive the closing, closed and support behaviour in
        // RechargeViewModel.WebView.PageState.cs.
        PaymentProgressManager.AddProgressQueryHandler(new EventHandler<CancelEventArgs2>(OnProgressClosing));
        PaymentProgressManager.AddProgressClosedHandler(new EventHandler(OnProgressClosed));
        PaymentProgressManager.AddSupportRequestedHandler(new EventHandler(OnSupportRequested));
    }

    #endregion

    /// <summary>
    /// Removes the three handlers added in the constructor, then ends any polling loop.
    /// </summary>
    public void Dispose()
    {
        PaymentProgressManager.RemoveProgressQueryHandler(new EventHandler<CancelEventArgs2>(OnProgressClosing));
        PaymentProgressManager.RemoveProgressClosedHandler(new EventHandler(OnProgressClosed));
        PaymentProgressManager.RemoveSupportRequestedHandler(new EventHandler(OnSupportRequested));
        StopStatusPolling();
    }

    #region Properties

    public ObservableCollection<ProductInfo> GoodsItems => _goodsItems;

    public RelayCommand RefreshCommand => _RefreshCommand;

    public RelayCommand CreateOrderCommand => _webCreateOrderCommand;

    public RelayCommand QueryStatusCommand => _webQueryStatusCommand;

    public RelayCommand OpenResultPageCommand => _webOpenResultPageCommand;

    #endregion

    #region Interface

    public bool IsBusy => _isLoading || _isCreatingOrder || _isQueryingStatus;

    /// <summary>
    /// Creating an order is blocked while a payment is pending, which keeps the app to one order at
    /// a time.
    /// </summary>
    public bool CanCreateOrder => !_isLoading && !_isCreatingOrder && !IsPaymentPending && SelectedGoods != null;

    public bool CanQueryStatus => !_isQueryingStatus && HasCurrentOrder;

    /// <summary>
    /// Uses an ordinal comparison against the Pending constant.
    /// </summary>
    public bool IsPaymentPending => string.Equals(PaymentStatus, RechargeStatusPending, StringComparison.Ordinal);

    public bool HasGoods => GoodsItems.Count > 0;

    /// <summary>
    /// Also raises CanQueryStatus and CanOpenResultPage, because both read this value.
    /// </summary>
    public bool HasCurrentOrder
    {
        get => _hasCurrentOrder;
        private set
        {
            if (_hasCurrentOrder == value)
            {
                return;
            }
            _hasCurrentOrder = value;
            RaisePropertyChanged(() => HasCurrentOrder);
            RaisePropertyChanged(() => CanQueryStatus);
            RaisePropertyChanged(() => CanOpenResultPage);
        }
    }

    public bool CanOpenResultPage => HasCurrentOrder && !string.IsNullOrWhiteSpace(CurrentOrderId);

    public string PageMessage
    {
        get => _pageMessage;
        private set
        {
            if (string.Equals(_pageMessage, value, StringComparison.Ordinal))
            {
                return;
            }
            _pageMessage = value;
            RaisePropertyChanged(() => PageMessage);
        }
    }

    public RechargeMessageTone PageMessageTone
    {
        get => _pageMessageTone;

        private set
        {
            if (_pageMessageTone == value)
            {
                return;
            }

            _pageMessageTone = value;
            RaisePropertyChanged(() => PageMessageTone);
        }
    }

    /// <summary>
    /// Public so the view can bind to it. Because CanCreateOrder depends on the selection, it is
    /// raised too.
    /// </summary>
    public ProductInfo SelectedGoods
    {
        get => m_SelectedGoods;
        set
        {
            if (m_SelectedGoods == value)
            {
                return;
            }

            m_SelectedGoods = value;
            RaisePropertyChanged(() => SelectedGoods);
            RaisePropertyChanged(() => CanCreateOrder);
        }
    }

    public string CurrentOrderId
    {
        get => _currentOrderId;
        private set
        {
            if (string.Equals(_currentOrderId, value, StringComparison.Ordinal))
            {
                return;
            }
            _currentOrderId = value;
            RaisePropertyChanged(() => CurrentOrderId);
            RaisePropertyChanged(() => CanOpenResultPage);
        }
    }

    /// <summary>
    /// Raises every property that reads the status: the pending flag, CanCreateOrder and both badge
    /// properties.
    /// </summary>
    public string PaymentStatus
    {
        get => _paymentStatus;
        private set
        {
            if (string.Equals(_paymentStatus, value, StringComparison.Ordinal))
            {
                return;
            }
            _paymentStatus = value;
            RaisePropertyChanged(() => PaymentStatus);
            RaisePropertyChanged(() => IsPaymentPending);
            RaisePropertyChanged(() => CanCreateOrder);
            RaisePropertyChanged(() => StatusBadgeText);
            RaisePropertyChanged(() => StatusBadgeBrush);
        }
    }

    public string PaymentStatusText
    {
        get => _paymentStatusText;
        private set
        {
            if (string.Equals(_paymentStatusText, value, StringComparison.Ordinal))
            {
                return;
            }
            _paymentStatusText = value;
            RaisePropertyChanged(() => PaymentStatusText);
        }
    }

    public string PaymentStatusDetail
    {
        get => _paymentStatusDetail;
        private set
        {
            if (string.Equals(_paymentStatusDetail, value, StringComparison.Ordinal))
            {
                return;
            }
            _paymentStatusDetail = value;
            RaisePropertyChanged(() => PaymentStatusDetail);
        }
    }

    public string TradeStatus
    {
        get => _tradeStatus;
        private set
        {
            if (string.Equals(_tradeStatus, value, StringComparison.Ordinal))
            {
                return;
            }

            _tradeStatus = value;
            RaisePropertyChanged(() => TradeStatus);
        }
    }

    /// <summary>
    /// Maps the status to a label. Any value other than the three known ones, such as None, falls
    /// through to the last label.
    /// </summary>
    public string StatusBadgeText
    {
        get
        {
            string paymentStatus = PaymentStatus;
            if (paymentStatus == RechargeStatusSuccess)
            {
                return "已到账";
            }
            if (paymentStatus == RechargeStatusPending)
            {
                return "待支付";
            }
            if (paymentStatus == RechargeStatusFailure)
            {
                return StringTable.Get(-533105661);
            }
            return StringTable.Get(-533105652);
        }
    }

    /// <summary>
    /// Builds a new brush on every read, with one color per status and a fallback for any other
    /// value.
    /// </summary>
    public Brush StatusBadgeBrush
    {
        get
        {
            string paymentStatus = PaymentStatus;
            if (paymentStatus == RechargeStatusSuccess)
            {
                return CreateBrush("#FF12B76A");
            }
            if (paymentStatus == RechargeStatusPending)
            {
                return CreateBrush("#FFF67A2E");
            }
            if (paymentStatus == RechargeStatusFailure)
            {
                return CreateBrush(StringTable.Get(-533105445));
            }
            return CreateBrush(StringTable.Get(-533105467));
        }
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Repeated calls while already active only log. The goods load is started without being
    /// awaited.
    /// </summary>
    public void Activate()
    {
        if (_isActive)
        {
            CoraLogger.LogDebug(StringTable.Get(-533105481));
            return;
        }

        _isActive = true;
        CoraLogger.LogInfo(StringTable.Get(-533105284));
        _currentUser.Start();
        _ = LoadGoodsAsync(true);
    }

    /// <summary>
    /// Stops polling and drops the bound window id, so a later close event for that window fails
    /// the id check in OnPaymentBrowserClosed.
    /// </summary>
    public void Deactivate()
    {
        _isActive = false;
        CoraLogger.LogInfo(StringTable.Get(-533105385));
        StopStatusPolling();
        _currentBrowserWindowId = null;
    }

    /// <summary>
    /// Reloads the goods without replacing the current page message with the loading text.
    /// </summary>
    public void RefreshGoodsSilently()
    {
        _ = LoadGoodsAsync(false);
    }

    #endregion
}
