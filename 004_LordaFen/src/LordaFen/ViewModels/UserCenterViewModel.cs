/*
 * Backs a WPF user-center panel: it shows the signed-in account's profile, points and experience,
 * a paged points log, and a QR-code login when no session exists. A session load merges a local
 * snapshot from SessionStateMonitor with a cloud user-info probe, and the resulting verdict
 * decides whether a QR code is requested. A five-minute timer, session-change and recharge events,
 * and user commands all feed into LoadSessionAsync, which serializes itself with a pending flag.
 * The QR flow creates a code, polls its status every two seconds under a cancellation token,
 * consumes the login code once confirmed, and then reloads the session. Work that can finish off
 * the UI thread is sent back through the dispatcher captured at construction, and Attach/Detach
 * tie subscriptions, the timer and QR state to the view's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Views;
using DrareriaShared.UI.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SilverUtil;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using LordaFen.Services.UserCenter;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 用户中心视图模型
    /// </summary>
    public sealed partial class UserCenterViewModel : ViewModelBase
    {
        /// <summary>
        /// Queried with a GET by ProbeSessionAsync; a reply that carries user info is what turns
        /// the session verdict into LoggedIn.
        /// </summary>
        private static readonly string UserCenterApiUrl = "http://user.service.example/api/Index/userInfo";
        /// <summary>
        /// Used as the interval of the session refresh timer, so the whole session reloads every
        /// five minutes while the timer runs; QR status polling uses its own two-second delay.
        /// </summary>
        private static readonly TimeSpan QrPollInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static brushes are built once through CreateBrush, which freezes them so every instance
        /// and thread can share them; a string that fails to parse yields gray instead of throwing
        /// in the type initializer.
        /// </summary>
        private static readonly Brush StatusBrushInfo = CreateBrush("#FF3B82F6");
        private static readonly Brush StatusBrushSuccess = CreateBrush("#FF22C55E");
        private static readonly Brush StatusBrushWarning = CreateBrush("#FFF59E0B");
        private static readonly Brush StatusBrushError = CreateBrush("#FFEF4444");
        /// <summary>
        /// Overlay brushes tint the mask drawn over the QR image; they are always set together with
        /// its text and visibility through UpdateQrOverlay.
        /// </summary>
        private static readonly Brush OverlayBrushNeutral = CreateBrush("#BB1E293B");
        private static readonly Brush OverlayBrushSuccess = CreateBrush("#BB064E3B");
        private static readonly Brush OverlayBrushWarning = CreateBrush("#BB78350F");
        private static readonly Brush OverlayBrushError = CreateBrush("#FFEF4444");
        /// <summary>
        /// Dispatcher of the thread that ran the constructor; ExecuteOnDispatcherIfPresent sends
        /// timer, event, retry and download continuations to it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Shared singletons: the monitor supplies the local session snapshot and change events,
        /// and the hub delivers recharge results; both are subscribed in EnsureRegistered and
        /// released in UnregisterSubscriptions.
        /// </summary>
        private readonly SessionStateMonitor _sessionService = SessionStateMonitor.GetInstance();
        private readonly NotificationHub _notificationHub = NotificationHub.GetInstance();
        /// <summary>
        /// Built per instance from a packaged image and reused whenever user info is reset or an
        /// avatar cannot be built or decoded.
        /// </summary>
        private readonly ImageSource _defaultAvatar = CreatePlaceholderAvatar();
        /// <summary>
        /// Guards EnsureRegistered and UnregisterSubscriptions so handlers are added at most once,
        /// however often the constructor, Attach and Detach run.
        /// </summary>
        private bool _subscriptionsRegistered;
        /// <summary>
        /// _isRefreshing is true while LoadSessionAsync runs; a call that arrives meanwhile sets
        /// _refreshPending instead, and the running load starts one more pass from its finally
        /// block, so a burst of triggers collapses into a single extra reload.
        /// </summary>
        private bool _isRefreshing;
        private bool _refreshPending;
        /// <summary>
        /// Null when stopped; StartRefreshTimer checks it so that it never creates a second timer.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        private bool _isLoggedIn;
        private ImageSource _avatarImage;
        private ImageSource _qrImageSource;
        private Brush _qrStatusBrush = StatusBrushInfo;
        private string _qrStatusText = string.Empty;
        /// <summary>
        /// Holds only the page loaded last; each successful load clears and refills it.
        /// </summary>
        private readonly ObservableCollection<UserPointsLogItem> _pointsLogs =
            new ObservableCollection<UserPointsLogItem>();
        private int _pointsLogPage = 1;
        /// <summary>
        /// Fixed page size sent as page_size with every points-log request.
        /// </summary>
        private readonly int _pointsLogPageSize = 10;
        private bool _isPointsLogLoading;
        /// <summary>
        /// Set true when a requested page came back empty. CanNextPointsLogPage is its negation, so
        /// after an empty page the next-page command stays disabled until a non-empty page sets the
        /// flag back to false.
        /// </summary>
        private bool _canGoToNextPointsLogPage;
        private bool _qrOverlayVisible;
        private string _qrOverlayText = string.Empty;
        private Brush _qrOverlayBrush = OverlayBrushNeutral;
        private bool _isQrLoading;
        private double _experienceProgressPercent;
        /// <summary>
        /// Owns the current QR polling cycle. While it is set, non-forced QR requests are dropped,
        /// and replacing it is how a newer request makes an older in-flight request or poll loop
        /// stand down.
        /// </summary>
        private CancellationTokenSource _qrCancellationTokenSource;
        /// <summary>
        /// Id of the QR code being polled; PollQrStatusAsync stops once it is cleared, and
        /// ResetQrState asks the server to cancel it.
        /// </summary>
        private string _currentQrId;
        /// <summary>
        /// Set once a confirmed status starts consuming the login code; it keeps that code from
        /// being consumed twice and disables RefreshQrCommand meanwhile. Both failure paths clear
        /// it so the user can refresh.
        /// </summary>
        private bool _qrLoginSucceeded;
        /// <summary>
        /// Blocks overlapping QR creation; it is cleared as soon as the image is shown, so a forced
        /// refresh can start while polling continues.
        /// </summary>
        private bool _isRequestingQr;
        /// <summary>
        /// Generation counter for delayed retries: every schedule or cancel increments it, and a
        /// retry runs only if the value it captured is still current when it wakes.
        /// </summary>
        private int _sessionCheckSequence;
        private bool _showLogoutConfirm;
        /// <summary>
        /// Last verdict from the cloud probe, or default(SessionVerdict) before the first probe;
        /// ApplyQrStateForVerdict reads it to choose between requesting a QR code, clearing QR
        /// state and showing a checking message.
        /// </summary>
        private SessionVerdict _lastSessionVerdict;
        /// <summary>
        /// The sub-view flag and the skeleton flag combine in the Show* properties: with the
        /// skeleton on, the main area shows the refresh skeleton, or the points-log skeleton when
        /// the sub-view is open.
        /// </summary>
        private bool _showPointsLogSubView;
        private bool _showRefreshSkeleton;
        /// <summary>
        /// Sent as Trusted when a QR login code is consumed; it has a public setter so the view can
        /// change it.
        /// </summary>
        private bool _isTrustedDevice;

        /// <summary>
        /// 初始化用户中心视图模型
        /// </summary>
        public UserCenterViewModel()
        {
            // Commands are created first because the session load started at the end of the
            // constructor raises CanExecuteChanged on them. Note which handler each command runs:
            // RechargePointsCommand opens the member center, OpenOfficialWebsiteCommand opens the
            // points recharge page, and QrScanDocCommand opens the official website.
            RefreshCommand = new RelayCommand(ExecuteRefresh);
            RechargePointsCommand = new RelayCommand(ExecuteOpenMemberCenter);
            OpenInviteRewardCommand = new RelayCommand(ExecuteOpenMemberBenefit);
            // Commands with a login predicate re-evaluate only when RaiseCanExecuteChanged is
            // called; LoadSessionAsync does that for Logout, DeviceManagement, RefreshQr and
            // QrScanDoc after each load.
            OpenOfficialWebsiteCommand = new RelayCommand(ExecuteRechargePoints, () => _isLoggedIn);
            RefreshQrCommand = new RelayCommand(ExecuteRefreshQr, CanRequestQr);
            QrScanDocCommand = new RelayCommand(ExecuteOpenOfficialWebsite);
            CopyUidCommand = new RelayCommand(ExecuteCopyUid);
            SwitchToLoginCommand = new RelayCommand(ExecuteSwitchToLogin);
            NavigateToPointsLogCommand = new RelayCommand(ExecuteNavigateToPointsLog);
            DeviceManagementCommand = new RelayCommand(ExecuteOpenDeviceManagement, () => _isLoggedIn);
            BackToMainCommand = new RelayCommand(ExecuteBackToMain);
            LogoutCommand = new RelayCommand(ExecuteLogout, () => _isLoggedIn);
            ConfirmLogoutCommand = new RelayCommand(ExecuteConfirmLogout);
            CancelLogoutCommand = new RelayCommand(ExecuteCancelLogout);
            RefreshPointsLogCommand = new RelayCommand(ExecuteRefreshPointsLog, () => CanRefreshPointsLog);
            PrevPointsLogPageCommand = new RelayCommand(ExecutePrevPointsLogPage, () => CanPrevPointsLogPage);
            NextPointsLogPageCommand = new RelayCommand(ExecuteNextPointsLogPage, () => CanNextPointsLogPage);
            // Captured here, so the view model has to be constructed on the UI thread for later
            // marshaling to reach that thread; it is set before EnsureRegistered because the
            // registered handlers depend on it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Subscribes and starts the session monitor, resets the display fields to their
            // placeholders, starts the five-minute timer and starts the first session load without
            // awaiting it.
            EnsureRegistered();
            ResetUserInfo();
            _qrStatusBrush = StatusBrushInfo;
            _qrStatusText = string.Empty;
            _qrOverlayVisible = false;
            _qrOverlayText = string.Empty;
            _qrOverlayBrush = OverlayBrushNeutral;
            AppendDiagnosticsLog($"构造UserCenterViewModel完成");
            StartRefreshTimer();
            LoadSession();
        }

        /// <summary>
        /// 积分日志集合
        /// </summary>
        public ObservableCollection<UserPointsLogItem> PointsLogs => _pointsLogs;

        /// <summary>
        /// 当前积分日志页码
        /// </summary>
        public int PointsLogPage
        {
            // The setter also refreshes the page text and the previous-page command, because both
            // depend on the page number.
            get => _pointsLogPage;
            private set
            {
                if (_pointsLogPage != value)
                {
                    _pointsLogPage = value;
                    RaisePropertyChanged(nameof(PointsLogPage));
                    RaisePropertyChanged(nameof(PointsLogPageText));
                    RaisePropertyChanged(nameof(CanNextPointsLogPage));
                    PrevPointsLogPageCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 积分日志页码文本
        /// </summary>
        public string PointsLogPageText => $"第 {Math.Max(1, PointsLogPage)} 页";

        /// <summary>
        /// 积分日志是否正在加载
        /// </summary>
        public bool IsPointsLogLoading
        {
            // Every paging command and its Can* property depend on this flag, so each change
            // notifies all of them; during a load all three commands are disabled.
            get => _isPointsLogLoading;
            private set
            {
                if (_isPointsLogLoading != value)
                {
                    _isPointsLogLoading = value;
                    RaisePropertyChanged(nameof(IsPointsLogLoading));
                    RaisePropertyChanged(nameof(CanNextPointsLogPage));
                    RaisePropertyChanged(nameof(CanRefreshPointsLog));
                    RaisePropertyChanged(nameof(CanPrevPointsLogPage));
                    PrevPointsLogPageCommand?.RaiseCanExecuteChanged();
                    NextPointsLogPageCommand?.RaiseCanExecuteChanged();
                    RefreshPointsLogCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 是否可以跳转上一页积分日志
        /// </summary>
        public bool CanPrevPointsLogPage => !IsPointsLogLoading && PointsLogPage > 1;

        /// <summary>
        /// 是否可以跳转下一页积分日志
        /// </summary>
        public bool CanNextPointsLogPage => !IsPointsLogLoading && !_canGoToNextPointsLogPage;

        /// <summary>
        /// 是否可以刷新积分日志
        /// </summary>
        public bool CanRefreshPointsLog => !IsPointsLogLoading;

        /// <summary>
        /// 刷新积分日志命令
        /// </summary>
        public RelayCommand RefreshPointsLogCommand { get; }

        /// <summary>
        /// 上一页积分日志命令
        /// </summary>
        public RelayCommand PrevPointsLogPageCommand { get; }

        /// <summary>
        /// 下一页积分日志命令
        /// </summary>
        public RelayCommand NextPointsLogPageCommand { get; }

        /// <summary>
        /// 显示登录面板
        /// </summary>
        public bool ShowLoginPanel
        {
            get
            {
                // The login panel shows only when the user is logged out and no refresh skeleton
                // is up; ShowMainView and ShowPointsLogSubView need the opposite, so at most one
                // of the three is true at a time, and all three are false while the skeleton
                // shows.
                return _isLoggedIn == false && _showRefreshSkeleton == false;
            }
        }

        /// <summary>
        /// 展示二维码图像源
        /// </summary>
        public ImageSource QrImageSource
        {
            get => _qrImageSource;
            private set
            {
                // Compared by reference: a freshly created image always raises a change, even for
                // identical QR content.
                if (!ReferenceEquals(_qrImageSource, value))
                {
                    _qrImageSource = value;
                    RaisePropertyChanged(nameof(QrImageSource));
                }
            }
        }

        /// <summary>
        /// 二维码状态文本
        /// </summary>
        public string QrStatusText
        {
            get => _qrStatusText;
            private set
            {
                if (_qrStatusText != value)
                {
                    _qrStatusText = value;
                    RaisePropertyChanged(nameof(QrStatusText));
                }
            }
        }

        /// <summary>
        /// 二维码状态颜色
        /// </summary>
        public Brush QrStatusBrush
        {
            get => _qrStatusBrush;
            private set
            {
                if (!ReferenceEquals(_qrStatusBrush, value))
                {
                    _qrStatusBrush = value;
                    RaisePropertyChanged(nameof(QrStatusBrush));
                }
            }
        }

        /// <summary>
        /// 二维码状态遮罩是否可见
        /// </summary>
        public bool QrOverlayVisible
        {
            get => _qrOverlayVisible;
            private set
            {
                if (_qrOverlayVisible != value)
                {
                    _qrOverlayVisible = value;
                    RaisePropertyChanged(nameof(QrOverlayVisible));
                }
            }
        }

        /// <summary>
        /// 二维码状态遮罩文本
        /// </summary>
        public string QrOverlayText
        {
            get => _qrOverlayText;
            private set
            {
                if (_qrOverlayText != value)
                {
                    _qrOverlayText = value;
                    RaisePropertyChanged(nameof(QrOverlayText));
                }
            }
        }

        /// <summary>
        /// 二维码状态遮罩颜色
        /// </summary>
        public Brush QrOverlayBrush
        {
            get => _qrOverlayBrush;
            private set
            {
                if (!ReferenceEquals(_qrOverlayBrush, value))
                {
                    _qrOverlayBrush = value;
                    RaisePropertyChanged(nameof(QrOverlayBrush));
                }
            }
        }

        /// <summary>
        /// 是否正在获取二维码
        /// </summary>
        public bool IsQrLoading
        {
            get => _isQrLoading;
            private set
            {
                if (_isQrLoading != value)
                {
                    _isQrLoading = value;
                    RaisePropertyChanged(nameof(IsQrLoading));
                    // RefreshQrCommand depends on this through CanRequestQr, so the command is
                    // queried again whenever loading starts or ends.
                    RefreshQrCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// 用户头像
        /// </summary>
        public ImageSource AvatarImage
        {
            get => _avatarImage;
            private set
            {
                if (!ReferenceEquals(_avatarImage, value))
                {
                    _avatarImage = value;
                    RaisePropertyChanged(nameof(AvatarImage));
                }
            }
        }
        /// <summary>
        /// 用户昵称
        /// </summary>
        public string UserDisplayName
        {
            get => _userDisplayName;
            private set
            {
                if (_userDisplayName != value)
                {
                    _userDisplayName = value;
                    RaisePropertyChanged(nameof(UserDisplayName));
                }
            }
        }

        /// <summary>
        /// 最近登录时间显示文本
        /// </summary>
        public string LastLoginText
        {
            get => _lastLoginText;
            private set
            {
                if (_lastLoginText != value)
                {
                    _lastLoginText = value;
                    RaisePropertyChanged(nameof(LastLoginText));
                }
            }
        }

        /// <summary>
        /// 用户UID
        /// </summary>
        public string UserUidLabel
        {
            get => _userUidLabel;
            private set
            {
                if (_userUidLabel != value)
                {
                    _userUidLabel = value;
                    RaisePropertyChanged(nameof(UserUidLabel));
                    // UserUid is derived from this label, so both notify together.
                    RaisePropertyChanged(nameof(UserUid));
                }
            }
        }
        /// <summary>
        /// 纯UID（不含"UID: "前缀）
        /// </summary>
        public string UserUid
        {
            get
            {
                // Strips the "UID: " prefix from the label; the placeholder label yields "—",
                // which ExecuteCopyUid treats as having no UID.
                return _userUidLabel?.Replace("UID: ", "")?.Trim() ?? "—";
            }
        }
        /// <summary>
        /// 用户等级
        /// </summary>
        public string UserLevelLabel
        {
            get => _userLevelLabel;
            private set
            {
                if (_userLevelLabel != value)
                {
                    _userLevelLabel = value;
                    RaisePropertyChanged(nameof(UserLevelLabel));
                }
            }
        }
        /// <summary>
        /// 积分数量
        /// </summary>
        public string PointsSummaryValue
        {
            get => _pointsSummaryValue;
            private set
            {
                if (_pointsSummaryValue != value)
                {
                    _pointsSummaryValue = value;
                    RaisePropertyChanged(nameof(PointsSummaryValue));
                }
            }
        }
        /// <summary>
        /// 临时积分
        /// </summary>
        public string TempPointsSummaryValue
        {
            get => _tempPointsSummaryValue;
            private set
            {
                if (_tempPointsSummaryValue != value)
                {
                    _tempPointsSummaryValue = value;
                    RaisePropertyChanged(nameof(TempPointsSummaryValue));
                }
            }
        }
        /// <summary>
        /// 显示主视图（已登录且无Sub视图）
        /// </summary>
        public bool ShowMainView
        {
            get
            {
                return _isLoggedIn && !_showPointsLogSubView && !_showRefreshSkeleton;
            }
        }

        /// <summary>
        /// 显示积分日志Sub视图
        /// </summary>
        public bool ShowPointsLogSubView
        {
            get
            {
                return _isLoggedIn && _showPointsLogSubView && !_showRefreshSkeleton;
            }
        }
        /// <summary>
        /// 本机是否作为可信设备登录
        /// </summary>
        public bool IsTrustedDevice
        {
            get => _isTrustedDevice;
            set
            {
                if (_isTrustedDevice == value) return;
                _isTrustedDevice = value;
                RaisePropertyChanged(nameof(IsTrustedDevice));
            }
        }
        /// <summary>
        /// 显示积分日志骨架
        /// </summary>
        public bool ShowPointsLogSkeleton
        {
            get
            {
                // Shows in the sub-view both during an explicit points-log refresh and during any
                // session reload, which is why SetRefreshing notifies it.
                return _showPointsLogSubView && (_isRefreshing || _showRefreshSkeleton);
            }
        }
        /// <summary>
        /// 退出登录确认浮层显示
        /// </summary>
        public bool ShowLogoutConfirm
        {
            get => _showLogoutConfirm;
            set
            {
                if (_showLogoutConfirm != value)
                {
                    _showLogoutConfirm = value;
                    RaisePropertyChanged(nameof(ShowLogoutConfirm));
                }
            }
        }
        /// <summary>
        /// 显示刷新占位骨架
        /// </summary>
        public bool ShowRefreshSkeleton
        {
            get
            {
                // Hidden while the points-log sub-view is open; that view uses
                // ShowPointsLogSkeleton instead.
                return _showRefreshSkeleton && !_showPointsLogSubView;
            }
        }
        /// <summary>
        /// 经验进度文本
        /// </summary>
        public string ExperienceProgressText
        {
            get => _experienceProgressText;
            private set
            {
                if (_experienceProgressText != value)
                {
                    _experienceProgressText = value;
                    RaisePropertyChanged(nameof(ExperienceProgressText));
                }
            }
        }
        /// <summary>
        /// 经验进度百分比
        /// </summary>
        public double ExperienceProgressPercent
        {
            get => _experienceProgressPercent;
            private set
            {
                // Comparing against double.Epsilon means any nonzero difference counts as a
                // change.
                if (Math.Abs(_experienceProgressPercent - value) > double.Epsilon)
                {
                    _experienceProgressPercent = value;
                    RaisePropertyChanged(nameof(ExperienceProgressPercent));
                }
            }
        }

        /// <summary>
        /// 刷新命令
        /// </summary>
        public RelayCommand RefreshCommand { get; }

        /// <summary>
        /// 充值积分命令
        /// </summary>
        public RelayCommand RechargePointsCommand { get; }

        /// <summary>
        /// 邀请奖励命令
        /// </summary>
        public RelayCommand OpenInviteRewardCommand { get; }

        /// <summary>
        /// 打开官方网站命令
        /// </summary>
        public RelayCommand OpenOfficialWebsiteCommand { get; }

        /// <summary>
        /// 刷新二维码命令
        /// </summary>
        public RelayCommand RefreshQrCommand { get; }
        /// <summary>
        /// 扫一扫文档命令
        /// </summary>
        public RelayCommand QrScanDocCommand { get; }
        /// <summary>
        /// 复制UID命令
        /// </summary>
        public RelayCommand CopyUidCommand { get; }
        /// <summary>
        /// 切换到登录Tab命令
        /// </summary>
        public RelayCommand SwitchToLoginCommand { get; }
        /// <summary>
        /// 进入积分日志视图命令
        /// </summary>
        public RelayCommand NavigateToPointsLogCommand { get; }
        /// <summary>
        /// 设备管理命令
        /// </summary>
        public RelayCommand DeviceManagementCommand { get; }

        /// <summary>
        /// 返回主视图命令
        /// </summary>
        public RelayCommand BackToMainCommand { get; }
        /// <summary>
        /// 退出登录命令（请求确认）
        /// </summary>
        public RelayCommand LogoutCommand { get; }
        /// <summary>
        /// 确认退出登录命令
        /// </summary>
        public RelayCommand ConfirmLogoutCommand { get; }
        /// <summary>
        /// 取消退出登录命令
        /// </summary>
        public RelayCommand CancelLogoutCommand { get; }
        /// <summary>
        /// Initial values are the same ones ResetUserInfo writes, so the view starts with the
        /// placeholders it shows after logout.
        /// </summary>
        private string _userDisplayName = "游客";
        private string _lastLoginText = string.Empty;
        private string _userUidLabel = "UID: —";
        private string _userLevelLabel = "等级 — 级";
        private string _pointsSummaryValue = "—";
        private string _tempPointsSummaryValue = "—";
        private string _experienceProgressText = string.Empty;

        /// <summary>
        /// Run by RechargePointsCommand. The recharge dialog is tried first; only if launching it
        /// throws does the personal center page open. The message box in the catch is wrapped in
        /// its own try so a failing box stays silent.
        /// </summary>
        private void ExecuteOpenMemberCenter()
        {
            try
            {
                if (TryShowRechargeDialog())
                {
                    return;
                }
                OpenPersonalCenter();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show("无法打开个人中心窗口：" + ex.Message, "Hold",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 尝试打开充值对话框；成功返回true
        /// </summary>
        private static bool TryShowRechargeDialog()
        {
            // Turns any exception from the launcher into false so the caller can fall back to the
            // web page.
            try
            {
                RechargeDialogLauncher.ShowRechargeDialog();
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Run by DeviceManagementCommand, which is enabled only while logged in.
        /// </summary>
        private void ExecuteOpenDeviceManagement()
        {
            try
            {
                DeviceManagementWindow.ShowOrActivate();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show("无法打开设备管理：" + ex.Message, "Hold",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch
                {
                }
            }
        }

        private void ExecuteOpenMemberBenefit()
        {
            try
            {
                // OpenPageInAppBrowser ignores the call if the combined address comes back blank.
                OpenPageInAppBrowser(DrareriaEnvironment.Combine("/document/member/benifits"));
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show("无法打开会员权益文档：" + ex.Message, "Hold",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Run by OpenOfficialWebsiteCommand. When a session token exists it is URL-escaped and
        /// appended as login_token, and the address is opened through the shell. The log line uses
        /// pageUrl, which is the address before the token is added.
        /// </summary>
        private void ExecuteRechargePoints()
        {
            try
            {
                string url = "https://www.service.example/user/recharge/pointsrule";
                string pageUrl = url;
                string token = AttachBridge.Services.Session?.AccessToken;

                if (!string.IsNullOrWhiteSpace(token))
                {
                    url = $"{url}?login_token={Uri.EscapeDataString(token)}";
                }

                AppendDiagnosticsLog("正在打开充值积分页面: " + pageUrl);
                // UseShellExecute lets the shell hand the URL to its registered handler instead of
                // treating it as a program; failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"打开充值积分页面失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Repeat calls keep the running timer. Background priority lets ticks yield to input and
        /// rendering, and ticks run on _dispatcher's thread, so LoadSession starts there.
        /// </summary>
        private void StartRefreshTimer()
        {
            if (_refreshTimer != null)
            {
                return;
            }

            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = QrPollInterval
            };
            _refreshTimer.Tick += OnRefreshTimerTick;
            _refreshTimer.Start();
        }

        /// <summary>
        /// Unhooks and drops the timer, so the next StartRefreshTimer builds a fresh one.
        /// </summary>
        private void StopRefreshTimer()
        {
            if (_refreshTimer == null)
            {
                return;
            }

            _refreshTimer.Stop();
            _refreshTimer.Tick -= OnRefreshTimerTick;
            _refreshTimer = null;
        }

        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            // Each tick is a plain session reload; if one is already running, the tick only sets
            // _refreshPending.
            LoadSession();
        }

        /// <summary>
        /// 加载指定页的积分日志
        /// </summary>
        private async Task LoadPointsLogAsync(int pageNumber)
        {
            // Rejects page numbers below 1, overlapping loads and the logged-out state; this is
            // what makes the previous-page command harmless on page 1 and lets several refresh
            // triggers arrive at once.
            if (pageNumber <= 0 || IsPointsLogLoading || !_isLoggedIn)
            {
                return;
            }

            // Set before the request so every paging command is disabled until the load ends; the
            // request catch and the finally block below both clear it again.
            IsPointsLogLoading = true;

            HttpProxyResponse response;
            try
            {
                var payload = new JObject
                {
                    ["page"] = pageNumber,
                    ["page_size"] = _pointsLogPageSize
                };
                // The JSON body carries the page and size; the request itself sets a 60-second
                // timeout, and 30000 is passed separately to the bridge call.
                var request = new HttpProxyRequest
                {
                    Method = "POST",
                    Url = "http://user.service.example/api/Index/pointsLog",
                    Body = payload.ToString(Formatting.None),
                    TimeoutMilliseconds = 60000,
                    Headers = new Dictionary<string, string>
                    {
                        ["Content-Type"] = "application/json"
                    }
                };
                // ConfigureAwait(true) resumes on the UI thread, which the collection and property
                // updates below need.
                response = await AttachBridge.Services.Http.SendHttpRequestAsync(request, 30000).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog("[LoadPointsLogAsync] 请求积分日志失败: " + ex.Message);
                ToastNotifier.ShowToast(IntPtr.Zero, "积分记录加载失败", true, 2000);
                IsPointsLogLoading = false;
                return;
            }

            try
            {
                // Each failure case below shows a toast and returns, leaving the current list and
                // page number untouched; the finally block still ends the loading state.
                if (response == null)
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "服务器无响应", true, 2000);
                    return;
                }

                if (!response.Success || response.StatusCode != 200)
                {
                    string error = string.IsNullOrWhiteSpace(response.ErrorMessage)
                        ? string.Format("请求失败({0})", response.StatusCode)
                        : response.ErrorMessage;
                    ToastNotifier.ShowToast(IntPtr.Zero, error, true, 2000);
                    return;
                }

                if (string.IsNullOrWhiteSpace(response.Body))
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "服务器返回为空", true, 2000);
                    return;
                }

                JObject root;
                try
                {
                    root = JObject.Parse(response.Body);
                }
                catch (JsonReaderException)
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "数据解析失败", true, 2000);
                    return;
                }

                // A missing code reads as 0 through GetValueOrDefault and so falls into the
                // generic failure branch. Code 20001 is reported as an expired login, and any code
                // other than 10000 shows the server's msg text, or a default text when msg is
                // absent.
                int? code = root.Value<int?>("code");
                if (code.GetValueOrDefault() == 20001)
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "登录已失效，请重新登录", true, 2000);
                    return;
                }

                if (code.GetValueOrDefault() != 10000)
                {
                    string message = root.Value<string>("msg") ?? "加载失败";
                    ToastNotifier.ShowToast(IntPtr.Zero, message, true, 2000);
                    return;
                }

                // Anything other than an array at data.list counts as a format error; entries in
                // the array that are not objects are skipped.
                var list = root["data"]?["list"] as JArray;
                if (list == null)
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "数据格式错误", true, 2000);
                    return;
                }

                var items = new List<UserPointsLogItem>();
                foreach (JToken token in list)
                {
                    var obj = token as JObject;
                    if (obj != null)
                    {
                        items.Add(UserPointsLogItem.FromJson(obj));
                    }
                }

                // An empty page disables next-page. On page 1 the list is also cleared; on later
                // pages the previous rows stay and PointsLogPage is unchanged. Example: on page 3,
                // Next asks for page 4; if page 4 is empty, page 3's rows and number remain and
                // Next is disabled.
                if (items.Count == 0)
                {
                    if (pageNumber <= 1)
                    {
                        _canGoToNextPointsLogPage = true;
                        PointsLogs.Clear();
                        PointsLogPage = 1;
                    }
                    else
                    {
                        _canGoToNextPointsLogPage = true;
                    }
                    NextPointsLogPageCommand?.RaiseCanExecuteChanged();
                    return;
                }

                // A non-empty page re-enables next-page, replaces the list as a whole and only
                // then takes the new page number, so the number never runs ahead of the rows
                // shown.
                _canGoToNextPointsLogPage = false;
                NextPointsLogPageCommand?.RaiseCanExecuteChanged();
                PointsLogs.Clear();
                foreach (UserPointsLogItem item in items)
                {
                    PointsLogs.Add(item);
                }
                PointsLogPage = pageNumber;
            }
            finally
            {
                IsPointsLogLoading = false;
            }
        }

        /// <summary>
        /// Opens the user center page with AppendToken set, token key login_token, TokenTtlSeconds
        /// 180 and Topmost; any exception becomes false.
        /// </summary>
        private bool OpenPersonalCenter()
        {
            try
            {
                return WebPageOpener.Open(new WebPageOpenRequest
                {
                    Url = "https://www.service.example/user/center",
                    AppendToken = true,
                    TokenQueryKey = "login_token",
                    TokenTtlSeconds = 180,
                    Topmost = true
                }).Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Blank addresses are dropped; the opener's result is not inspected.
        /// </summary>
        private static void OpenPageInAppBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            WebPageOpener.Open(new WebPageOpenRequest
            {
                Url = url
            });
        }

        /// <summary>
        /// 视图附加时注册订阅并恢复计时器
        /// </summary>
        public void Attach()
        {
            // Repeat calls add no handlers or timers because EnsureRegistered and
            // StartRefreshTimer both check their state first. Re-applying the last verdict
            // requests a QR code again if Detach had cleared one.
            AppendDiagnosticsLog("[Attach] 视图已附加");
            EnsureRegistered();
            StartRefreshTimer();
            ApplyQrStateForVerdict();
        }

        /// <summary>
        /// 视图分离时取消订阅并停止计时器
        /// </summary>
        public void Detach()
        {
            // Resetting QR state cancels the poll loop and asks the server to cancel the current
            // code, so no polling continues while the view is detached.
            AppendDiagnosticsLog("[Detach] 视图已分离");
            UnregisterSubscriptions();
            StopRefreshTimer();
            ResetQrState();
        }

        /// <summary>
        /// 外部请求刷新
        /// </summary>
        public void RequestRefresh()
        {
            AppendDiagnosticsLog("[RequestRefresh] 收到外部刷新请求");
            // External refreshes reload the session without the skeleton.
            TriggerRefresh();
        }

        private void TriggerRefresh()
        {
            // Not awaited; LoadSessionAsync catches its own exceptions.
            _ = RefreshWithSkeletonAsync(false);
        }

        /// <summary>
        /// Ignored while a session load runs. With the points-log sub-view open only the log
        /// reloads, from page 1; otherwise the session reloads behind the main skeleton. The
        /// skeleton flag is raised before the async work so the view switches at once.
        /// </summary>
        private void ExecuteRefresh()
        {
            if (_isRefreshing)
            {
                return;
            }

            if (_showPointsLogSubView)
            {
                AppendDiagnosticsLog("[ExecuteRefresh] 刷新积分日志");
                _showRefreshSkeleton = true;
                RaisePropertyChanged(nameof(ShowPointsLogSkeleton));
                _ = LoadPointsLogWithSkeletonAsync();
                return;
            }

            AppendDiagnosticsLog("[ExecuteRefresh] 刷新用户信息, 显示骨架");
            _showRefreshSkeleton = true;
            RaisePropertyChanged(nameof(ShowRefreshSkeleton));
            RaisePropertyChanged(nameof(ShowPointsLogSubView));
            RaisePropertyChanged(nameof(ShowLoginPanel));
            RaisePropertyChanged(nameof(ShowMainView));
            _ = RefreshWithSkeletonAsync(true);
        }

        /// <summary>
        /// 刷新积分日志，并保证骨架的最短显示时间
        /// </summary>
        private async Task LoadPointsLogWithSkeletonAsync()
        {
            // Yielding at ApplicationIdle lets the dispatcher render the skeleton before the load
            // begins.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

            var gateStart = DateTimeOffset.UtcNow;
            await LoadPointsLogAsync(1).ConfigureAwait(true);

            var elapsed = (DateTimeOffset.UtcNow - gateStart).TotalMilliseconds;
            // Keeps the skeleton up for at least 500 ms so it does not flash. Example: a load that
            // takes 120 ms is followed by a 380 ms delay; one that takes 700 ms adds none.
            if (elapsed < 500)
            {
                await Task.Delay((int)(500 - elapsed)).ConfigureAwait(true);
            }

            _showRefreshSkeleton = false;
            RaisePropertyChanged(nameof(ShowPointsLogSkeleton));
        }

        /// <summary>
        /// 刷新会话；若 showSkeleton 为 true，按门控时长补足骨架的最短显示时间
        /// </summary>
        private async Task RefreshWithSkeletonAsync(bool showSkeleton)
        {
            // Without a skeleton this is a plain awaited session load. If a load is already
            // running, LoadSessionAsync only marks a pending pass and returns at once, so the
            // skeleton then stays for the 500 ms minimum rather than for the whole reload.
            if (showSkeleton)
            {
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }

            var gateStart = DateTimeOffset.UtcNow;
            await LoadSessionAsync().ConfigureAwait(true);

            if (!showSkeleton)
            {
                return;
            }

            var elapsed = (DateTimeOffset.UtcNow - gateStart).TotalMilliseconds;
            if (elapsed < 500)
            {
                await Task.Delay((int)(500 - elapsed)).ConfigureAwait(true);
            }

            _showRefreshSkeleton = false;
            RaisePropertyChanged(nameof(ShowRefreshSkeleton));
            RaisePropertyChanged(nameof(ShowPointsLogSubView));
            RaisePropertyChanged(nameof(ShowLoginPanel));
            RaisePropertyChanged(nameof(ShowMainView));

            // After an explicit refresh that leaves the user logged out, a warning toast points to
            // the QR login.
            if (!_isLoggedIn)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "当前未登录，请扫码登录", ToastKind.Warning, 2000);
            }
        }

        /// <summary>
        /// Wrapper that does not await, for callers that cannot: the timer, event handlers,
        /// commands and retries.
        /// </summary>
        private void LoadSession()
        {
            _ = LoadSessionAsync();
        }

        /// <summary>
        /// 从本地会话与云端加载登录状态和用户信息
        /// </summary>
        private async Task LoadSessionAsync()
        {
            AppendDiagnosticsLog($"[LoadSessionAsync] 开始, isRefreshing={_isRefreshing}, refreshPending={_refreshPending}");
            // A load requested while another runs is remembered and replayed once in finally
            // instead of running in parallel.
            if (_isRefreshing)
            {
                _refreshPending = true;
                AppendDiagnosticsLog("[LoadSessionAsync] 已有刷新进行中, 标记待处理");
                return;
            }

            // Any retry scheduled by an earlier failed load is voided, because this load takes its
            // place.
            CancelRefreshRetry();
            SetRefreshing(true);
            AppendDiagnosticsLog("[LoadSessionAsync] 开始刷新");

            bool failed = false;
            try
            {
                AppendDiagnosticsLog("[LoadSessionAsync] 刷新本地会话状态");
                // Refreshes the local monitor first; its snapshot decides which branch runs.
                await _sessionService.RefreshSessionAsync().ConfigureAwait(true);

                UserSessionSnapshot snapshot = _sessionService.GetSnapshot();
                _isLoggedIn = snapshot != null && snapshot.IsLoggedIn;
                AppendDiagnosticsLog($"[LoadSessionAsync] 快照为空={snapshot == null}, IsLoggedIn={_isLoggedIn}");

                // Logged-in branch: local data is shown at once and the verdict is set to LoggedIn
                // before the cloud probe runs. Only an explicit LoggedOut verdict logs the user
                // out; Unknown, as after a request exception, keeps the local login.
                if (_isLoggedIn)
                {
                    ApplyUserSnapshot(snapshot);
                    AppendDiagnosticsLog("[LoadSessionAsync] 已应用本地快照, 校验云端会话");
                    UpdateSessionVerdict(SessionVerdict.LoggedIn);

                    if (await ProbeSessionAsync() == SessionVerdict.LoggedOut)
                    {
                        AppendDiagnosticsLog("[LoadSessionAsync] 云端会话已失效, 切换为未登录");
                        _isLoggedIn = false;
                        ResetUserInfo();
                        UpdateSessionVerdict(SessionVerdict.LoggedOut);
                    }
                }
                else
                {
                    // Logged-out branch: _isLoggedIn stays false whatever the probe returns; the
                    // verdict only steers the QR state through ApplyQrStateForVerdict.
                    ResetUserInfo();
                    AppendDiagnosticsLog("[LoadSessionAsync] 本地未登录, 探测云端会话");
                    SessionVerdict verdict = await ProbeSessionAsync();
                    UpdateSessionVerdict(verdict);
                }

                // Visibility properties and login-dependent commands are queried again after both
                // branches, then the QR area is brought in line with the new verdict.
                RaisePropertyChanged(nameof(ShowLoginPanel));
                RaisePropertyChanged(nameof(ShowPointsLogSubView));
                RaisePropertyChanged(nameof(ShowMainView));
                RaisePropertyChanged(nameof(ShowPointsLogSkeleton));
                LogoutCommand?.RaiseCanExecuteChanged();
                DeviceManagementCommand?.RaiseCanExecuteChanged();
                RefreshQrCommand?.RaiseCanExecuteChanged();
                QrScanDocCommand?.RaiseCanExecuteChanged();
                ApplyQrStateForVerdict();
                AppendDiagnosticsLog("[LoadSessionAsync] 刷新完成");
            }
            catch (Exception ex)
            {
                // A failed load schedules one retry 1.5 seconds later instead of rethrowing.
                failed = true;
                AppendDiagnosticsLog("[LoadSessionAsync] 异常: 刷新状态失败, " + ex.Message + ", 稍后重试");
                ScheduleRefreshRetry();
            }
            finally
            {
                SetRefreshing(false);
                AppendDiagnosticsLog($"[LoadSessionAsync] 结束, 成功={!failed}, 待处理={_refreshPending}");

                // One replay covers any number of requests that arrived during this load. If the
                // load failed and a request was pending, the replay's CancelRefreshRetry voids the
                // retry just scheduled.
                if (_refreshPending)
                {
                    _refreshPending = false;
                    AppendDiagnosticsLog("[LoadSessionAsync] 发现挂起请求, 再次刷新");
                    await LoadSessionAsync().ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Run by QrScanDocCommand; a failed open is reported in a message box.
        /// </summary>
        private void ExecuteOpenOfficialWebsite()
        {
            if (!WebPageOpener.Open(new WebPageOpenRequest { Url = "https://www.service.example/" }).Success)
            {
                MessageBox.Show("无法打开官方网站", "Hold",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Setting the clipboard is tried up to three times, 50 ms apart. The exception filter lets
        /// the first two failures retry; the third escapes to the outer catch, which logs it and
        /// shows a failure toast.
        /// </summary>
        private void ExecuteCopyUid()
        {
            try
            {
                string uid = UserUid;

                // The "—" placeholder means no user is shown, so nothing is copied.
                if (string.IsNullOrWhiteSpace(uid) || uid == "—")
                {
                    return;
                }

                const int maxRetries = 3;

                for (int i = 0; i < maxRetries; i++)
                {
                    try
                    {
                        Clipboard.SetText(uid);
                        ToastNotifier.ShowToast(IntPtr.Zero, "UID已复制到剪贴板", ToastKind.Success, 2000);
                        return;
                    }
                    catch when (i < maxRetries - 1)
                    {
                        // Thread.Sleep blocks the calling UI thread, at most twice for 50 ms.
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"[ExecuteCopyUid] 异常: 复制UID失败, {ex.Message}");

                ToastNotifier.ShowToast(IntPtr.Zero, "复制失败，请稍后重试", true, 2000);
            }
        }
        private void ExecuteSwitchToLogin()
        {
            // A plain session reload; the login panel's QR code follows from the verdict it
            // produces.
            LoadSession();
        }
        private void ExecuteNavigateToPointsLog()
        {
            // Only a logged-in user can open the sub-view, and it always starts from page 1.
            if (!_isLoggedIn)
            {
                return;
            }
            _showPointsLogSubView = true;
            RaisePropertyChanged(nameof(ShowPointsLogSubView));
            RaisePropertyChanged(nameof(ShowMainView));
            AppendDiagnosticsLog($"[ExecuteNavigateToPointsLog] 切换到Sub视图");

            _ = LoadPointsLogAsync(1);
        }
        private void ExecuteBackToMain()
        {
            // The loaded log rows stay in place; the next visit reloads page 1.
            _showPointsLogSubView = false;
            RaisePropertyChanged(nameof(ShowPointsLogSubView));
            RaisePropertyChanged(nameof(ShowMainView));
            AppendDiagnosticsLog($"[ExecuteBackToMain] 完成执行, 返回主视图");
        }
        private void ExecuteLogout()
        {
            // Logout takes two steps: this only shows the confirmation overlay, and
            // ConfirmLogoutCommand does the work.
            ShowLogoutConfirm = true;
        }
        private void ExecuteCancelLogout()
        {
            ShowLogoutConfirm = false;
        }
        /// <summary>
        /// async void because it is a command handler; the one await sits inside try, so exceptions
        /// from the server call are logged instead of escaping. The server logout carries the
        /// device id when one exists, its response is not examined, and the local session is
        /// cleared whether or not the call succeeded.
        /// </summary>
        private async void ExecuteConfirmLogout()
        {
            AppendDiagnosticsLog($"[ExecuteConfirmLogout] 开始执行, 确认退出登录");
            ShowLogoutConfirm = false;
            try
            {
                string deviceId = AttachBridge.Services.Session?.CreateSnapshot()?.DeviceId;
                string oneTapUrl = "https://www.service.example/api/user/one_tap_login/logout";

                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    oneTapUrl += $"?deviceId={Uri.EscapeDataString(deviceId)}";
                }

                var oneTapRequest = new HttpProxyRequest
                {
                    Method = "GET",
                    Url = oneTapUrl
                };
                await AttachBridge.Services.Http.SendHttpRequestAsync(oneTapRequest, 30000).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"[ExecuteConfirmLogout] one_tap_login/logout 异常: {ex.Message}");
            }

            AttachBridge.Services.Session?.ClearSession();
            AppendDiagnosticsLog($"[ExecuteConfirmLogout] 完成执行, 已退出登录");
        }

        private void UpdateSessionVerdict(SessionVerdict verdict)
        {
            // Repeated verdicts are ignored so the log records only changes; the stored value is
            // what ApplyQrStateForVerdict reads.
            if (_lastSessionVerdict == verdict)
            {
                return;
            }

            _lastSessionVerdict = verdict;
            AppendDiagnosticsLog(string.Format("[UpdateSessionVerdict] 会话状态变更为 {0}", verdict));
        }

        /// <summary>
        /// 按当前会话判定更新二维码状态
        /// </summary>
        private void ApplyQrStateForVerdict()
        {
            // Three cases in order: when SessionProbe.ShouldRequestQr accepts the verdict, a
            // non-forced QR request starts, which RequestQrAsync drops if a cycle already owns a
            // token source; a LoggedIn verdict clears all QR state; otherwise, while logged out
            // with no active cycle, a checking message is shown.
            if (SessionProbe.ShouldRequestQr(_lastSessionVerdict))
            {
                _ = RequestQrAsync(false);
                return;
            }

            if (_lastSessionVerdict == SessionVerdict.LoggedIn)
            {
                ResetQrState();
                return;
            }

            if (!_isLoggedIn && _qrCancellationTokenSource == null)
            {
                UpdateQrState("正在检查登录状态…", StatusBrushInfo);
            }
        }

        /// <summary>
        /// 请求新的登录二维码并开始轮询状态
        /// </summary>
        private async Task RequestQrAsync(bool force)
        {
            // force marks the refresh button as opposed to automatic requests: only a forced call
            // replaces a QR cycle that still exists. A logged-in user gets the QR state cleared
            // instead.
            if (_isLoggedIn)
            {
                ResetQrState();
                return;
            }
            if (_isRequestingQr)
            {
                return;
            }
            if (_qrCancellationTokenSource != null && !force)
            {
                return;
            }

            _isRequestingQr = true;
            try
            {
                // ResetQrState cancels the previous token source and server code before the new
                // source is installed, which makes an older poll loop exit on its next check.
                ResetQrState();
                var cancellationSource = new CancellationTokenSource();
                _qrCancellationTokenSource = cancellationSource;
                _currentQrId = null;
                _qrLoginSucceeded = false;
                QrImageSource = null;
                IsQrLoading = true;
                UpdateQrState(string.Empty, StatusBrushInfo);
                UpdateQrOverlay(string.Empty, OverlayBrushNeutral, false);

                QrLoginCreateResult result = await AttachBridge.Services.QrLogin.CreateQrLoginAsync().ConfigureAwait(true);
                // A request that was superseded while awaiting creation, by a forced refresh or a
                // reset, drops its result without touching the display.
                if (_qrCancellationTokenSource != cancellationSource || cancellationSource.IsCancellationRequested)
                {
                    return;
                }

                // A missing id or content leaves no image and a clickable refresh overlay.
                if (result == null || string.IsNullOrWhiteSpace(result.QrId) || string.IsNullOrWhiteSpace(result.QrContent))
                {
                    UpdateQrState("二维码获取失败", StatusBrushWarning);
                    UpdateQrOverlay("点击刷新二维码", OverlayBrushWarning, true);
                    return;
                }

                _currentQrId = result.QrId;
                QrImageSource = CreateQrImage(result.QrContent);
                UpdateQrState(string.Empty, StatusBrushInfo);
                UpdateQrOverlay(string.Empty, OverlayBrushNeutral, false);
                IsQrLoading = false;
                // Clearing these before polling lets the refresh button work while polling
                // continues; the finally block repeats it when polling ends.
                _isRequestingQr = false;

                // Polling runs inside this call, so the task completes only when the poll loop
                // ends.
                await PollQrStatusAsync(cancellationSource.Token).ConfigureAwait(true);
            }
            finally
            {
                IsQrLoading = false;
                _isRequestingQr = false;
                RefreshQrCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 轮询二维码登录状态
        /// </summary>
        private async Task PollQrStatusAsync(CancellationToken cancelToken)
        {
            // Loops every two seconds until cancelled or until the QR id is cleared. failureCount
            // counts null results in a row: any reply resets it, and the fifth failure in a row
            // ends polling with a refresh prompt.
            int failureCount = 0;
            while (!cancelToken.IsCancellationRequested && !string.IsNullOrWhiteSpace(_currentQrId))
            {
                QrLoginStatusResult status = null;
                try
                {
                    status = await AttachBridge.Services.QrLogin.GetQrLoginStatusAsync(_currentQrId).ConfigureAwait(true);
                }
                catch
                {
                }

                if (status == null)
                {
                    failureCount++;
                    if (failureCount >= 5)
                    {
                        UpdateQrState("二维码状态获取失败", StatusBrushWarning);
                        UpdateQrOverlay("点击刷新二维码", OverlayBrushWarning, true);
                        return;
                    }

                    UpdateQrState("网络异常，正在重试…", StatusBrushWarning);
                    UpdateQrOverlay("点击刷新二维码", OverlayBrushWarning, true);
                }
                else
                {
                    failureCount = 0;
                    // Status is matched after trimming and lower-casing; a null status becomes
                    // empty and falls into the last branch.
                    string state = (status.Status ?? string.Empty).Trim().ToLowerInvariant();
                    if (state == "waiting")
                    {
                        UpdateQrState(string.Empty, StatusBrushInfo);
                        UpdateQrOverlay(string.Empty, OverlayBrushNeutral, false);
                    }
                    else if (state == "scanned")
                    {
                        UpdateQrState("已扫码，请在手机上确认", StatusBrushSuccess);
                        UpdateQrOverlay("已扫码", OverlayBrushSuccess, true);
                    }
                    else if (state == "confirmed")
                    {
                        // The flag stops the same code from being consumed twice; the consume is
                        // awaited here and polling ends after it, whatever its outcome.
                        if (!_qrLoginSucceeded)
                        {
                            _qrLoginSucceeded = true;
                            RefreshQrCommand?.RaiseCanExecuteChanged();
                            UpdateQrState("正在登录…", StatusBrushInfo);
                            UpdateQrOverlay(string.Empty, OverlayBrushNeutral, false);
                            await ConsumeQrLoginAsync(status.LoginCode, cancelToken).ConfigureAwait(true);
                            return;
                        }
                    }
                    else if (state == "expired")
                    {
                        // Expired and canceled codes end polling; a new code then needs the
                        // refresh command.
                        UpdateQrState("二维码已过期", StatusBrushWarning);
                        UpdateQrOverlay("二维码已失效，点击刷新", OverlayBrushWarning, true);
                        return;
                    }
                    else if (state == "canceled")
                    {
                        UpdateQrState("已取消登录", StatusBrushWarning);
                        UpdateQrOverlay("二维码已失效，点击刷新", OverlayBrushWarning, true);
                        return;
                    }
                    else
                    {
                        // Unrecognized states show the refresh prompt but keep polling.
                        UpdateQrState(string.Empty, StatusBrushInfo);
                        UpdateQrOverlay("点击刷新二维码", OverlayBrushWarning, true);
                    }
                }

                try
                {
                    // Cancellation during the wait ends the loop at once instead of after the next
                    // status call.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancelToken).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 使用二维码登录凭证完成登录
        /// </summary>
        private async Task ConsumeQrLoginAsync(string loginCode, CancellationToken cancelToken)
        {
            // An empty login code and a failed consume both clear _qrLoginSucceeded and re-enable
            // refresh, so the user can request a new code.
            if (string.IsNullOrWhiteSpace(loginCode))
            {
                UpdateQrState("登录凭证无效", StatusBrushError);
                UpdateQrOverlay("登录失败", OverlayBrushError, true);
                _qrLoginSucceeded = false;
                RefreshQrCommand?.RaiseCanExecuteChanged();
                return;
            }

            QrLoginConsumeResultData result = null;
            try
            {
                // PersistLogin is always requested; Trusted follows IsTrustedDevice. Exceptions
                // are swallowed and handled like a failed result.
                result = await AttachBridge.Services.QrLogin.ConsumeQrLoginAsync(new QrLoginConsumeRequest
                {
                    LoginCode = loginCode,
                    PersistLogin = true,
                    Trusted = IsTrustedDevice
                }).ConfigureAwait(true);
            }
            catch
            {
            }

            if (result == null || !result.Success)
            {
                UpdateQrState("登录失败，请重试", StatusBrushError);
                UpdateQrOverlay("登录失败", OverlayBrushError, true);
                _qrLoginSucceeded = false;
                RefreshQrCommand?.RaiseCanExecuteChanged();
                return;
            }

            UpdateQrState("登录成功", StatusBrushSuccess);
            UpdateQrOverlay("登录成功", OverlayBrushSuccess, true);
            // Success is shown for 800 ms before cleanup; CancellationToken.None keeps a reset
            // from cutting the delay short.
            await Task.Delay(800, CancellationToken.None).ConfigureAwait(true);

            // Polling is stopped and the QR fields cleared before the session reload.
            StopQrPolling();
            _currentQrId = null;
            _qrLoginSucceeded = false;
            RefreshQrCommand?.RaiseCanExecuteChanged();
            QrImageSource = null;
            IsQrLoading = false;
            // The reload's LoggedIn verdict then runs ResetQrState through ApplyQrStateForVerdict.
            LoadSession();
        }

        private void StopQrPolling()
        {
            try
            {
                // Cancel then Dispose on the current source; exceptions, such as cancelling a
                // source already disposed, are swallowed. The field itself is left set, and
                // ResetQrState nulls it afterwards.
                _qrCancellationTokenSource?.Cancel();
                _qrCancellationTokenSource?.Dispose();
            }
            catch
            {
            }
        }

        private void ResetQrState()
        {
            // The server cancel is started without awaiting, so teardown does not wait on the
            // network.
            if (!string.IsNullOrWhiteSpace(_currentQrId))
            {
                string cancelId = _currentQrId;
                AttachBridge.Services.QrLogin?.CancelQrLoginAsync(cancelId);
            }

            // Full teardown: stops polling, clears the id and success flag, and blanks the image,
            // status and overlay.
            StopQrPolling();
            _qrCancellationTokenSource = null;
            _currentQrId = null;
            _qrLoginSucceeded = false;
            IsQrLoading = false;
            QrImageSource = null;
            UpdateQrState(string.Empty, StatusBrushInfo);
            UpdateQrOverlay(string.Empty, OverlayBrushNeutral, false);
        }

        private void UpdateQrState(string text, Brush brush)
        {
            // A null text or brush falls back to empty text and the info brush.
            QrStatusText = text ?? string.Empty;
            QrStatusBrush = brush ?? StatusBrushInfo;
        }
        private void UpdateQrOverlay(string text, Brush brush, bool visible)
        {
            QrOverlayText = text ?? string.Empty;
            QrOverlayBrush = brush ?? OverlayBrushNeutral;
            QrOverlayVisible = visible;
        }

        private static Brush CreateBrush(string hex)
        {
            try
            {
                // Freeze makes the brush immutable so it can be shared across threads and
                // instances.
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.Gray;
            }
        }
        private static ImageSource CreateQrImage(string content)
        {
            // Blank content or any generation error gives null, which leaves the QR area empty.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                var generator = new QRCodeGenerator();
                // Error correction level Q; GetGraphic(20) draws 20 pixels per module.
                using (QRCodeData qrData = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q))
                {
                    var qrCode = new PngByteQRCode(qrData);
                    byte[] qrBytes = qrCode.GetGraphic(20);

                    var stream = new MemoryStream(qrBytes);
                    try
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad decodes the whole PNG during EndInit, which is why the stream can
                        // be disposed right after; Freeze lets the image cross threads.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        return image;
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        private void OnSessionStateChanged(object sender, EventArgs e)
        {
            AppendDiagnosticsLog($"[OnSessionStateChanged] 收到会话状态变更事件");
            // Session change events may be raised on any thread, so handling is sent to the UI
            // dispatcher.
            ExecuteOnDispatcherIfPresent(HandleSessionStateChanged);
        }

        private void OnSessionEvent(object sender, SessionEventArgs e)
        {
            // The event args are captured in the closure and handled on the UI thread.
            ExecuteOnDispatcherIfPresent(() => HandleSessionEvent(e));
        }

        /// <summary>
        /// A finished recharge changes the points, so the user info is loaded again.
        /// </summary>
        private void HandleSessionEvent(SessionEventArgs e)
        {
            if (e != null && e.Kind == RechargeResultKind.RechargeSucceeded)
            {
                AppendDiagnosticsLog("[HandleSessionEvent] 充值成功, 重新加载会话");
                LoadSession();
            }
        }

        /// <summary>
        /// Decodes a downloaded avatar; bytes that are no picture give the default avatar.
        /// </summary>
        private ImageSource TryLoadAvatarFromBytes(byte[] imageBytes)
        {
            return DrareriaShared.UI.Models.ImageBytesConverter.ToBitmapImage(imageBytes) ?? _defaultAvatar;
        }

        private void ApplyUserSnapshot(UserSessionSnapshot snapshot)
        {
            AppendDiagnosticsLog($"[ApplyUserSnapshot] 应用用户快照");

            // Writes local snapshot values to the display. A snapshot marked logged in but without
            // a UID is skipped entirely, leaving whatever was shown before.
            if (snapshot == null)
            {
                AppendDiagnosticsLog($"[ApplyUserSnapshot] 快照为空, 重置用户信息");
                ResetUserInfo();
                return;
            }

            if (string.IsNullOrWhiteSpace(snapshot.UserUid) && snapshot.IsLoggedIn)
            {
                AppendDiagnosticsLog($"[ApplyUserSnapshot] UID为空, 跳过");
                return;
            }

            // A blank nickname falls back to the UID.
            string displayName = string.IsNullOrWhiteSpace(snapshot.Nickname)
                ? snapshot.UserUid
                : snapshot.Nickname;
            UserDisplayName = displayName;
            UserUidLabel = "UID: " + snapshot.UserUid;
            UserLevelLabel = string.Format("等级 {0} 级", snapshot.AccountLevel);
            // N0 groups digits by the current culture and shows no decimals; 12345 becomes
            // "12,345" under an en-US culture.
            PointsSummaryValue = snapshot.Points.ToString("N0");
            TempPointsSummaryValue = snapshot.TempPoints.ToString("N0");

            ExperienceProgressText = string.Format("{0} / {1}", snapshot.Exp, snapshot.NextLevelExp);
            // Percent is Exp over NextLevelExp, clamped to 0 to 100. Example: 250 of 1000 gives
            // 25; 1200 of 1000 clamps to 100; a NextLevelExp of 0 gives 0.
            double progressPercent = snapshot.NextLevelExp > 0
                ? (double)snapshot.Exp / snapshot.NextLevelExp * 100
                : 0;
            ExperienceProgressPercent = Math.Max(0, Math.Min(100, progressPercent));

            if (string.IsNullOrWhiteSpace(snapshot.LastLogin))
            {
                LastLoginText = string.Empty;
            }
            else
            {
                // TimeUtil formats the raw time string for display.
                LastLoginText = "最近登录 " + TimeUtil.FormatDisplayTime(snapshot.LastLogin);
            }

            // An avatar that cannot be built falls back to the placeholder.
            AvatarImage = TryBuildAvatar(snapshot) ?? _defaultAvatar;

            AppendDiagnosticsLog("[ApplyUserSnapshot] 应用完成, UID=" + snapshot.UserUid + ", 已刷新显示");
        }
        private void ResetUserInfo()
        {
            // Restores every display field to the placeholders the fields start with; used when
            // logged out, for a null snapshot and when the cloud reports a lost session.
            AppendDiagnosticsLog($"[ResetUserInfo] 重置用户信息为默认值");
            UserDisplayName = "游客";
            // 概览卡片 UID/等级/积分 重置为 em-dash 占位
            UserUidLabel = "UID: —";
            UserLevelLabel = "等级 — 级";
            PointsSummaryValue = "—";
            TempPointsSummaryValue = "—";
            ExperienceProgressText = string.Empty;
            ExperienceProgressPercent = 0;
            LastLoginText = string.Empty;
            AvatarImage = _defaultAvatar;
        }
        private ImageSource TryBuildAvatar(UserSessionSnapshot snapshot)
        {
            try
            {
                // Inline base64 data is preferred over a URL. Invalid base64 or image data throws,
                // is logged, and returns null without the URL being tried.
                if (!string.IsNullOrWhiteSpace(snapshot?.AvatarBase64))
                {
                    var bytes = Convert.FromBase64String(snapshot.AvatarBase64);
                    var stream = new MemoryStream(bytes);
                    try
                    {
                        var avatar = new BitmapImage();
                        avatar.BeginInit();
                        avatar.CacheOption = BitmapCacheOption.OnLoad;
                        avatar.StreamSource = stream;
                        avatar.EndInit();
                        avatar.Freeze();
                        return avatar;
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                }

                if (!string.IsNullOrWhiteSpace(snapshot?.Avatar))
                {
                    // A URL avatar is created from the URI with OnLoad caching.
                    var avatar = new BitmapImage();
                    avatar.BeginInit();
                    avatar.CacheOption = BitmapCacheOption.OnLoad;
                    avatar.UriSource = new Uri(snapshot.Avatar);
                    avatar.EndInit();
                    return avatar;
                }
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"[TryBuildAvatar] 构建头像失败, {ex.Message}");
            }

            return null;
        }

        private async Task LoadUserAvatarAsync(string imageUrl)
        {
            // Blank addresses are ignored; an empty download or any exception keeps the current
            // avatar.
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return;
            }

            try
            {
                // ConfigureAwait(false) means the continuation may run off the UI thread, so the
                // assignment below is sent to the dispatcher.
                byte[] imageBytes = await AttachBridge.Services.Http.GetBytesAsync(imageUrl, 15000).ConfigureAwait(false);

                if (imageBytes == null || imageBytes.Length == 0)
                {
                    return;
                }

                ExecuteOnDispatcherIfPresent(() =>
                {
                    AvatarImage = TryLoadAvatarFromBytes(imageBytes);
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// 请求云端用户信息并判定会话状态
        /// </summary>
        private async Task<SessionVerdict> ProbeSessionAsync()
        {
            // Maps the cloud reply to a verdict: a request exception gives Unknown, a reply
            // without user info gives the verdict from SessionProbe.FromResponse, and a reply with
            // user info gives LoggedIn.
            AppendDiagnosticsLog("[ProbeSessionAsync] 开始请求云端用户信息");

            HttpProxyResponse response;
            try
            {
                var request = new HttpProxyRequest
                {
                    Method = "GET",
                    Url = UserCenterApiUrl
                };
                response = await AttachBridge.Services.Http.SendHttpRequestAsync(request, 30000).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog("[ProbeSessionAsync] 请求失败: " + ex.Message);
                return SessionVerdict.Unknown;
            }

            // FromResponse supplies the verdict, an optional reason that is logged, and the user
            // info object when one exists.
            SessionProbeResult result = SessionProbe.FromResponse(response);
            if (!string.IsNullOrEmpty(result.Reason))
            {
                AppendDiagnosticsLog(result.Reason);
            }
            if (result.UserInfo == null)
            {
                return result.Verdict;
            }

            JObject userInfo = result.UserInfo;
            int? points = userInfo.Value<int?>("points");
            int? tempPoints = userInfo.Value<int?>("temp_points");
            int? level = userInfo.Value<int?>("current_level_num");
            int? exp = userInfo.Value<int?>("exp");
            int? nextLevelExp = userInfo.Value<int?>("next_level_exp");
            // The second field name is read when the first is absent.
            string nickname = userInfo.Value<string>("nickname") ?? userInfo.Value<string>("nick_name");
            string uid = userInfo.Value<string>("uid") ?? userInfo.Value<string>("user_uid");
            string avatar = userInfo.Value<string>("avatar");
            string lastLogin = userInfo.Value<string>("last_login") ?? userInfo.Value<string>("last_item_time");

            // Display updates are posted to the UI thread; the verdict is returned without waiting
            // for them.
            ExecuteOnDispatcherIfPresent(() =>
                ApplyUserInfo(points, tempPoints, exp, nextLevelExp, level, uid, nickname, avatar, lastLogin));
            return SessionVerdict.LoggedIn;
        }

        /// <summary>
        /// 将云端返回的用户信息应用到显示
        /// </summary>
        private void ApplyUserInfo(int? points, int? tempPoints, int? exp, int? nextLevelExp, int? level,
            string uid, string nickname, string avatar, string lastLogin)
        {
            // Merges cloud data over what is shown: only present, non-blank fields overwrite,
            // negatives are clamped to 0, and experience changes only when both values are
            // present. changed only controls the log line.
            bool changed = false;
            if (!string.IsNullOrWhiteSpace(uid))
            {
                UserUidLabel = "UID: " + uid;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(nickname))
            {
                UserDisplayName = nickname;
                changed = true;
            }
            else if (!string.IsNullOrWhiteSpace(uid) && string.IsNullOrWhiteSpace(UserDisplayName))
            {
                // The UID becomes the name only when the nickname is missing and the current name
                // is blank; the guest placeholder name is not blank, so it stays.
                UserDisplayName = uid;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(avatar))
            {
                // The avatar download is not awaited; its image arrives later through the
                // dispatcher.
                _ = LoadUserAvatarAsync(avatar);
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(lastLogin))
            {
                LastLoginText = "最近登录 " + TimeUtil.FormatDisplayTime(lastLogin);
                changed = true;
            }

            if (points.HasValue)
            {
                // Negative points display as 0; the same clamp applies to temp points, level and
                // experience.
                int value = Math.Max(0, points.Value);
                PointsSummaryValue = value.ToString("N0");
                changed = true;
            }

            if (tempPoints.HasValue)
            {
                int value = Math.Max(0, tempPoints.Value);
                TempPointsSummaryValue = value.ToString("N0");
                changed = true;
            }

            if (level.HasValue)
            {
                UserLevelLabel = string.Format("等级 {0} 级", Math.Max(0, level.Value));
                changed = true;
            }

            if (exp.HasValue && nextLevelExp.HasValue)
            {
                int currentExp = Math.Max(0, exp.Value);
                int targetExp = Math.Max(0, nextLevelExp.Value);
                ExperienceProgressText = string.Format("{0} / {1}", currentExp, targetExp);
                // Same formula and clamp as in ApplyUserSnapshot, applied after the inputs are
                // clamped to 0.
                double progressPercent = targetExp > 0
                    ? (double)currentExp / targetExp * 100
                    : 0;
                ExperienceProgressPercent = Math.Max(0, Math.Min(100, progressPercent));
                changed = true;
            }

            if (changed)
            {
                AppendDiagnosticsLog("[ApplyUserInfo] 已应用云端用户信息");
            }
        }

        private static ImageSource CreatePlaceholderAvatar()
        {
            // Frozen placeholder loaded from the application's packaged resources.
            var avatar = new BitmapImage();
            avatar.BeginInit();
            avatar.CacheOption = BitmapCacheOption.OnLoad;
            avatar.UriSource = new Uri("pack://application:,,,/Resources/Images/default_avatar.png", UriKind.Absolute);
            avatar.EndInit();
            avatar.Freeze();
            return avatar;
        }

        public override void Cleanup()
        {
            // Releases the event subscriptions, any pending retry and the timer before the base
            // cleanup.
            UnregisterSubscriptions();
            StopRefreshTimer();
            base.Cleanup();
        }

        private void EnsureRegistered()
        {
            // Repeat calls do nothing while registered; the session monitor is started here as
            // well.
            if (_subscriptionsRegistered)
            {
                return;
            }

            _sessionService.AddChangedHandler(OnSessionStateChanged);
            _notificationHub.AddHandler(OnSessionEvent);
            _sessionService.Start();
            _subscriptionsRegistered = true;
            AppendDiagnosticsLog("[EnsureRegistered] 已注册事件订阅");
        }

        private void UnregisterSubscriptions()
        {
            if (!_subscriptionsRegistered)
            {
                return;
            }

            // Removes both handlers and voids any pending retry; the monitor is left running.
            _sessionService.RemoveChangedHandler(OnSessionStateChanged);
            _notificationHub.RemoveHandler(OnSessionEvent);
            _subscriptionsRegistered = false;
            CancelRefreshRetry();
            AppendDiagnosticsLog("[UnregisterSubscriptions] 已取消事件订阅");
        }

        private void ScheduleRefreshRetry()
        {
            // Captures a new generation number and, after 1.5 seconds on the thread pool, reloads
            // only if no later schedule or cancel changed it. Example: a failure schedules attempt
            // 7; a new load calls CancelRefreshRetry and makes it 8, so the waiting retry sees 7
            // against 8 and stops.
            int attempt = Interlocked.Increment(ref _sessionCheckSequence);
            AppendDiagnosticsLog(string.Format("[ScheduleRefreshRetry] 计划重试刷新, attempt={0}, delay={1}ms", attempt, 1500));
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500).ConfigureAwait(false);
                }
                catch
                {
                    return;
                }

                if (attempt != Volatile.Read(ref _sessionCheckSequence))
                {
                    AppendDiagnosticsLog(string.Format("[ScheduleRefreshRetry] 重试已失效, attempt={0}", attempt));
                    return;
                }

                // The reload has to start on the UI thread, so it is sent there from the pool
                // thread.
                ExecuteOnDispatcherIfPresent(LoadSession);
            });
        }

        private void CancelRefreshRetry()
        {
            // Cancelling is only advancing the generation counter; waiting retries notice when
            // they wake.
            int sequence = Interlocked.Increment(ref _sessionCheckSequence);
            AppendDiagnosticsLog(string.Format("[CancelRefreshRetry] 取消挂起的重试, sequence={0}", sequence));
        }

        private void SetRefreshing(bool value)
        {
            // Only real changes notify; the points-log skeleton is the one property that reads
            // this flag.
            if (_isRefreshing == value)
            {
                return;
            }

            _isRefreshing = value;
            RaisePropertyChanged(nameof(ShowPointsLogSkeleton));
        }

        private void ExecuteOnDispatcherIfPresent(Action action)
        {
            if (action == null)
            {
                return;
            }

            // Runs inline when already on the dispatcher's thread or when there is no dispatcher;
            // otherwise queues the action and returns without waiting.
            if (_dispatcher == null || _dispatcher.CheckAccess())
            {
                action();
                return;
            }

            _dispatcher.BeginInvoke(action);
        }

        private void AppendDiagnosticsLog(string message)
        {
            // Every diagnostics line goes to the local logger at Debug level under this class
            // name.
            LocalLogger.Write("UserCenterViewModel", message, LogLevel.Debug, string.Empty, 0);
        }

        private void ExecuteRefreshQr()
        {
            // Forced, so it replaces a QR cycle that is still polling.
            _ = RequestQrAsync(true);
        }

        private bool CanRequestQr()
        {
            // Refresh is allowed only while logged out, not loading a code, and not in the middle
            // of consuming a confirmed login.
            return !_isLoggedIn && !IsQrLoading && !_qrLoginSucceeded;
        }

        private void ExecuteRefreshPointsLog()
        {
            // Always reloads from page 1.
            _ = LoadPointsLogAsync(1);
        }

        private void ExecutePrevPointsLogPage()
        {
            // From page 1 this asks for page 0, which LoadPointsLogAsync rejects.
            _ = LoadPointsLogAsync(_pointsLogPage - 1);
        }

        private void ExecuteNextPointsLogPage()
        {
            // The last page is not known in advance; an empty result keeps the current page and
            // disables Next.
            _ = LoadPointsLogAsync(_pointsLogPage + 1);
        }

        private void HandleSessionStateChanged()
        {
            AppendDiagnosticsLog("[HandleSessionStateChanged] 在UI线程重新加载会话");
            LoadSession();
        }

        /// <summary>
        /// 积分日志项模型
        /// </summary>
        public sealed class UserPointsLogItem
        {
            /// <summary>
            /// These brushes are shared by all items and frozen once in the static constructor.
            /// </summary>
            private static readonly Brush PositiveBrush;
            private static readonly Brush NegativeBrush;
            private static readonly Brush NeutralBrush;


            static UserPointsLogItem()
            {
                PositiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2BA768"));
                NegativeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC0504B"));
                NeutralBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5C687A"));
                // Freeze is wrapped in try so that a failure only leaves the brushes unfrozen.
                try
                {
                    (PositiveBrush as SolidColorBrush)?.Freeze();
                    (NegativeBrush as SolidColorBrush)?.Freeze();
                    (NeutralBrush as SolidColorBrush)?.Freeze();
                }
                catch
                {
                }
            }

            /// <summary>
            /// 日期
            /// </summary>
            public string Date { get; private set; }

            /// <summary>
            /// 积分变动数量
            /// </summary>
            public int ChangeAmount { get; private set; }

            /// <summary>
            /// 变动说明
            /// </summary>
            public string Description { get; private set; }

            /// <summary>
            /// 变动后积分余额
            /// </summary>
            public int Balance { get; private set; }

            /// <summary>
            /// 变动后临时积分余额
            /// </summary>
            public int BalanceTemp { get; private set; }

            /// <summary>
            /// 流水号
            /// </summary>
            public string FlowNo { get; private set; }

            /// <summary>
            /// 积分变动文本（正数带加号）
            /// </summary>
            public string ChangeAmountText
            {
                get
                {
                    // Positive amounts get a plus sign, negatives already carry their minus, and
                    // zero shows bare: 5 gives "+5", -3 gives "-3", 0 gives "0".
                    if (ChangeAmount > 0)
                    {
                        return "+" + ChangeAmount.ToString();
                    }
                    return ChangeAmount.ToString();
                }
            }

            /// <summary>
            /// 积分变动颜色
            /// </summary>
            public Brush ChangeAmountBrush
            {
                get
                {
                    // The sign picks the brush: positive, negative, or neutral for zero.
                    if (ChangeAmount > 0)
                    {
                        return PositiveBrush;
                    }
                    if (ChangeAmount < 0)
                    {
                        return NegativeBrush;
                    }
                    return NeutralBrush;
                }
            }

            /// <summary>
            /// 余额文本
            /// </summary>
            public string BalanceText => string.Format("{0} + {1}", Balance, BalanceTemp);

            /// <summary>
            /// 余额标签
            /// </summary>
            public string BalanceLabel => string.Format("余额 {0} / 临时 {1}", Balance, BalanceTemp);

            /// <summary>
            /// 从API JSON转换
            /// </summary>
            /// <param name="obj">积分日志对象</param>
            /// <returns>日志项</returns>
            public static UserPointsLogItem FromJson(JObject obj)
            {
                // Missing fields become empty strings or 0 instead of failing, so a sparse entry
                // still yields a row.
                var item = new UserPointsLogItem
                {
                    Date = obj.Value<string>("date") ?? string.Empty
                };
                item.ChangeAmount = obj.Value<int?>("change").GetValueOrDefault();
                item.Description = obj.Value<string>("description") ?? string.Empty;
                item.Balance = obj.Value<int?>("balance").GetValueOrDefault();
                item.BalanceTemp = obj.Value<int?>("balance_temp").GetValueOrDefault();
                item.FlowNo = obj.Value<string>("flow_no") ?? string.Empty;
                return item;
            }
        }
    }
}
