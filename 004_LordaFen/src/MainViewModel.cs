using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.ViewModels;
using LordaFen.Views;
using Dialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static StringTable;

internal sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// A shared monitor instance, so every reader sees the same login state.
    /// </summary>
    private readonly SessionStateMonitor sessionMonitor = SessionStateMonitor.GetInstance();

    /// <summary>默认头像。</summary>
    private readonly ImageSource defaultAvatar = LoadImage(GetString(-533154704));
    /// <summary>UI 线程调度器（构造时即在 UI 线程获取）。</summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private bool isSessionAvailable;
    private bool useOuterMenuScrollViewer = true;
    private Visibility menuInfoVisibility;
    private Visibility menuViewVisibility;
    private object menuViewContent;
    private ObservableCollection<NamespaceOption> toolBtns;
    private Visibility menuBtnNameVisibility;
    private string userStatusText;
    private ImageSource userAvatarSource;
    private object savedMenuViewContent;
    private Visibility savedMenuViewVisibility = Visibility.Hidden;
    private ToolUnitHost toolUnitHost;
    private ToolSettingsView toolSettingsView;
    private ContentControl quotationBookView;
    private ImageAiToolboxView imageAiToolboxView;
    private PromptTemplateToolsView promptTemplateToolsView;
    private ImageCommonToolsView imageCommonToolsView;
    private ImageUpscaleToolsView imageUpscaleToolsView;
    private AiChatView aiChatView;
    private UserCenterView userCenterView;
    private TaskCenterView taskCenterView;
    private string currentNameSpace = string.Empty;
    private bool currentRequiresLogin;
    private string selectedMenuNameSpace = string.Empty;
    private Visibility loginOverlayVisibility = Visibility.Collapsed;
    private string loginOverlayTitle;
    private bool hasPinnedBanner;
    private string pinnedBannerTitle = string.Empty;
    private string pinnedBannerSummary = string.Empty;
    private int unreadAnnouncementCount;

    public MainViewModel()
    {
        BusyIndicator.Initialize();
        InitializeCommands();
        MenuInfoVisibility = Visibility.Hidden;
        MenuViewVisibility = Visibility.Hidden;
        MenuBtnNameVisibility = Visibility.Visible;
        UseOuterMenuScrollViewer = true;
        UserAvatarSource = defaultAvatar;
        UserStatusText = GetString(-533175588);
        ToolBtns = new ObservableCollection<NamespaceOption>
        {
            new NamespaceOption
            {
                Key = GetString(-533154754),
                NameSpace = GetString(-533194597),
                Title = GetString(-533154769),
            },
            new NamespaceOption
            {
                Key = GetString(-533154792),
                NameSpace = GetString(-533154807),
                Title = GetString(-533154565),
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = GetString(-533154588),
                NameSpace = GetString(-533154603),
                Title = GetString(-533154616),
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = "AiChat",
                NameSpace = GetString(-533154417),
                Title = "AI 对话",
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = GetString(-533154631),
                NameSpace = GetString(-533154646),
                Title = GetString(-533154663),
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = GetString(-533154678),
                NameSpace = GetString(-533154437),
                Title = GetString(-533154456),
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = GetString(-533154471),
                NameSpace = GetString(-533154486),
                Title = GetString(-533154503),
                IsEnabled = true,
            },
            new NamespaceOption
            {
                Key = GetString(-533154518),
                NameSpace = GetString(-533154533),
                Title = GetString(-533154545),
                IsEnabled = true,
            },
        };

        // 监听工具子视图的导航请求（跨视图通过消息解耦，避免 ViewModel 互相引用）
        LordaFen.Common.ToolboxMessenger.Current.Register<bool>(this, GetString(-533154312), OnMenuBtnNameVisibilityChanged);
        LordaFen.Common.ToolboxMessenger.Current.Register<NoticeItem>(this, OnNoticeReceived);
        LordaFen.Common.ToolboxMessenger.Current.Register<ValueHolder>(this, OnTaskCenterRequested);
        LordaFen.Common.ToolboxMessenger.Current.Register<NamespaceHolder>(this, OnNavigateRequested);

        TaskCenterState.GetInstance().PropertyChanged += new PropertyChangedEventHandler(OnTaskCenterStateChanged);
        try
        {
            // A failure here is ignored so the rest of construction still runs.
            TempDirectoryPaths.GetInstance().Start();
        }
        catch
        {
        }
        // The handler is added before Start so that no change raised on start is missed.
        // RefreshSessionState then reads the state already present.
        sessionMonitor.AddChangedHandler(new EventHandler(OnSessionChanged));
        sessionMonitor.Start();
        DrareriaSessionEvents.LoginExpiredDetected += new EventHandler(OnLoginExpired);
        RefreshSessionState();
        var articleQueue = ArticleQueue.GetInstance();
        // Two AddItemChanged overloads are used: one delivers the unread count, the other each new
        // announcement.
        articleQueue.AddItemChanged(new EventHandler<int>(OnUnreadCountChanged));
        articleQueue.AddPinnedBannerChanged(new EventHandler<NotificationItem>(OnPinnedBannerChanged));
        articleQueue.AddItemChanged(new EventHandler<NotificationItem>(OnAnnouncementReceived));
        // All queue handlers are attached before polling starts, so the first results reach this
        // view model.
        articleQueue.StartPolling();
        PointsDialogController.Initialize();
    }

    private void OnTaskCenterStateChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null or blank PropertyName means "all properties changed" in WPF. Either case is
        // forwarded, so a computed property reading TaskCenterState can refresh.
        if (string.IsNullOrWhiteSpace(e.PropertyName) || e.PropertyName == GetString(-533176201))
        {
            RaisePropertyChanged(GetString(-533154339));
        }
    }

    /// <summary>
    /// 是否有任务通知（供任务中心菜单徽章读取）。
    /// </summary>
    public bool HasTaskCenterNotification => TaskCenterState.GetInstance().HasNotification;

    /// <summary>外层菜单滚动容器的启用状态。</summary>
    public bool UseOuterMenuScrollViewer
    {
        get => useOuterMenuScrollViewer;
        set
        {
            if (useOuterMenuScrollViewer == value) return;
            useOuterMenuScrollViewer = value;
            RaisePropertyChanged(GetString(-533154371));
        }
    }

    private void OnNoticeReceived(NoticeItem message)
    {
        if (message == null) return;
        var uiDispatcher = dispatcher;
        if (uiDispatcher == null) return;
        // BeginInvoke so the messenger's sender is not blocked while the toast is shown.
        uiDispatcher.BeginInvoke(new Action(() => HandleNotice(message)));
    }

    private void OpenTaskCenter(string taskId)
    {
        try
        {
            // Set before the login check so UpdateLoginOverlay shows the overlay over whatever
            // section is current when the user is logged out; in that case no switch happens.
            currentRequiresLogin = true;
            if (!IsUserLoggedIn)
            {
                UpdateLoginOverlay(GetString(-533154503));
                return;
            }

            UseOuterMenuScrollViewer = false;
            SelectedMenuNameSpace = GetString(-533154486);
            // Unlike Navigate, opening the task center never toggles it closed. When it is already
            // current, only a hidden view or missing content is restored.
            if (currentNameSpace != GetString(-533154486))
            {
                MenuViewContent = CreateMenuView(GetString(-533154486));
                MenuInfoVisibility = Visibility.Visible;
                MenuViewVisibility = Visibility.Visible;
                currentNameSpace = GetString(-533154486);
            }
            else
            {
                if (MenuViewVisibility != Visibility.Visible)
                {
                    MenuViewVisibility = Visibility.Visible;
                }
                if (MenuViewContent == null)
                {
                    MenuViewContent = CreateMenuView(GetString(-533154486));
                }
            }

            TaskCenterState.GetInstance().Attach();
            if (!string.IsNullOrWhiteSpace(taskId))
            {
                // The task id is forwarded only after the view exists and the state is attached,
                // so the receiving view can act on it.
                LordaFen.Common.ToolboxMessenger.Current.Send(new TextHolder(taskId));
            }
        }
        catch
        {
        }
    }

    private void OnMenuBtnNameVisibilityChanged(bool isVisible)
    {
        MenuBtnNameVisibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void InitializeCommands()
    {
        // The false argument is MvvmLight's keepTargetAlive, so each command holds its target only
        // weakly.
        ShowMainHoldWindowCommand = new RelayCommand(new Action(ToggleMenu), false);
        ToolBtnClickedCommand = new RelayCommand<object>(new Action<object>(OnToolBtnClicked), false);
        ShowToolSettingsViewCommand = new RelayCommand(new Action(ShowToolSettings), false);
        UserStatusCommand = new RelayCommand(new Action(OnUserStatus), false);
        OpenAnnouncementListCommand = new RelayCommand(new Action(OpenAnnouncementList), false);
        DismissPinnedBannerCommand = new RelayCommand(new Action(DismissPinnedBanner), false);
        ViewPinnedBannerDetailCommand = new RelayCommand(new Action(ViewPinnedBannerDetail), false);
        LoginOverlayCommand = new RelayCommand(new Action(OnLoginOverlay), false);
    }

    private void OnToolBtnClicked(object parameter)
    {
        try
        {
            var option = parameter as NamespaceOption;
            if (option == null)
            {
                return;
            }

            // This namespace opens an external canvas board instead of a panel; currentNameSpace
            // and the selection are left untouched.
            if (string.Equals(option.NameSpace, GetString(-533187453), StringComparison.Ordinal))
            {
                LordaFen.AttachBridge.Services?.Navigation?.OpenCanvasBoard();
                return;
            }

            Navigate(option);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, GetString(-533154402),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 按 NameSpace 解析为目标栏目并切换，等价于点击该栏目按钮。
    /// </summary>
    private void NavigateByNameSpace(string nameSpace)
    {
        if (string.IsNullOrWhiteSpace(nameSpace) || ToolBtns == null) return;

        // An unknown namespace gets a bare option: IsEnabled false (no login overlay) and a null
        // Title, which leaves the overlay title unchanged.
        var option = ToolBtns.FirstOrDefault(x => x.NameSpace == nameSpace) ?? new NamespaceOption { NameSpace = nameSpace };
        OnToolBtnClicked(option);
    }

    private static bool HasOwnScrollHost(string nameSpace)
    {
        return nameSpace == GetString(-533154486) || nameSpace == GetString(-533154807) ||
                    nameSpace == GetString(-533154603) || nameSpace == GetString(-533154417) ||
                    nameSpace == GetString(-533154533) || nameSpace == GetString(-533154182) ||
                    nameSpace == GetString(-533154193);
    }

    private void Navigate(NamespaceOption option)
    {
        var nameSpace = option.NameSpace;
        // Clicking the section that is already open closes it (else branch) instead of reloading
        // it, so every caller that navigates here toggles rather than forces open.
        if (currentNameSpace != nameSpace)
        {
            // Set before the content swap: sections listed in HasOwnScrollHost scroll themselves,
            // and the outer scroll viewer is switched off for them.
            UseOuterMenuScrollViewer = !HasOwnScrollHost(nameSpace);

            MenuViewContent = CreateMenuView(nameSpace);
            MenuViewVisibility = Visibility.Visible;
            currentNameSpace = nameSpace;
            SelectedMenuNameSpace = nameSpace;
            // IsEnabled doubles as the "requires login" flag. The first button leaves it false, so
            // the default section never shows the login overlay.
            currentRequiresLogin = option.IsEnabled;
            UpdateLoginOverlay(option.Title);
            if (nameSpace == GetString(-533154486))
            {
                TaskCenterState.GetInstance().Attach();
            }
            else
            {
                TaskCenterState.GetInstance().MarkActiveChanged();
            }

            if (nameSpace == GetString(-533154807) || nameSpace == GetString(-533154603))
            {
                var launchMode = nameSpace == GetString(-533154807) ? AiFeatureKind.AiPainting : AiFeatureKind.PromptTemplate;
                // Queued at Loaded priority so the intro notice runs after the new view has been
                // laid out. The return skips nothing else; it only ends the method early.
                dispatcher.BeginInvoke(new Action(() => RestoreToolboxHostAsync(launchMode)), DispatcherPriority.Loaded);
                return;
            }
        }
        else
        {
            MenuViewContent = null;
            MenuViewVisibility = Visibility.Hidden;
            currentNameSpace = string.Empty;
            SelectedMenuNameSpace = string.Empty;
            currentRequiresLogin = false;
            IsLoginOverlayVisible = Visibility.Collapsed;
            UseOuterMenuScrollViewer = true;
            if (nameSpace == GetString(-533154486))
            {
                TaskCenterState.GetInstance().MarkActiveChanged();
            }
        }
    }

    private ContentControl CreateFallbackView(string nameSpace, string reason)
    {
        var panel = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(24.0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        var fontFamily = new System.Windows.Media.FontFamily(GetString(-533154210));
        ((System.Windows.Controls.Panel)(panel)).Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = GetString(-533173340),
            FontFamily = fontFamily,
            FontSize = 48.0,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = DrareriaShared.UI.Services.ThemeManager.Res(GetString(-533174555)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0.0,0.0,0.0,16.0),
        });
        ((System.Windows.Controls.Panel)(panel)).Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = GetString(-533154053),
            FontSize = 16.0,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = DrareriaShared.UI.Services.ThemeManager.Res(GetString(-533174592)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        ((System.Windows.Controls.Panel)(panel)).Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = GetString(-533154066),
            FontSize = 12.0,
            Foreground = DrareriaShared.UI.Services.ThemeManager.Res(GetString(-533174555)),
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0.0,8.0,0.0,0.0),
        });

        return new System.Windows.Controls.ContentControl { Content = panel };
    }

    private System.Windows.Controls.ContentControl CreateMenuView(string nameSpace)
    {
        try
        {
            if (nameSpace == null)
            {
                return null;
            }

            if (nameSpace == GetString(-533154145) || nameSpace == GetString(-533154172) || nameSpace == GetString(-533153930))
            {
                return CreateFallbackView(nameSpace, GetString(-533153945));
            }

            if (nameSpace == GetString(-533194597))
            {
                // Views are created once and cached in fields, so switching away and back reuses
                // the same instance along with its state.
                if (toolUnitHost == null)
                {
                    toolUnitHost = new ToolUnitHost();
                }
                return toolUnitHost;
            }

            if (nameSpace == GetString(-533154807))
            {
                if (imageAiToolboxView == null)
                {
                    imageAiToolboxView = new ImageAiToolboxView();
                    imageAiToolboxView.DataContext = new ImageAiToolboxViewModel();
                }
                return imageAiToolboxView;
            }

            if (nameSpace == GetString(-533154603))
            {
                if (promptTemplateToolsView == null)
                {
                    promptTemplateToolsView = new PromptTemplateToolsView();
                }
                return promptTemplateToolsView;
            }

            if (nameSpace == GetString(-533154417))
            {
                if (aiChatView == null)
                {
                    aiChatView = new AiChatView();
                }
                return aiChatView;
            }

            if (nameSpace == GetString(-533154646))
            {
                if (imageCommonToolsView == null)
                {
                    imageCommonToolsView = new ImageCommonToolsView();
                }
                return imageCommonToolsView;
            }

            if (nameSpace == GetString(-533154437))
            {
                if (imageUpscaleToolsView == null)
                {
                    imageUpscaleToolsView = new ImageUpscaleToolsView();
                }
                return imageUpscaleToolsView;
            }

            if (nameSpace == GetString(-533154486))
            {
                try
                {
                    // The singleton is touched before the view is built, so a failure in its
                    // creation lands in the catch below and produces a report plus a fallback
                    // panel, not a broken view.
                    TaskListViewModel.GetInstance();
                    if (taskCenterView == null)
                    {
                        taskCenterView = new TaskCenterView();
                    }

                    return taskCenterView;
                }
                catch (Exception ex)
                {
                    var report = GetString(-533153954) + ex.GetType().Name + GetString(-533153995) + ex.Message + GetString(-533160308) + ex.StackTrace;
                    try
                    {
                        // The report is written to the temp folder on a best-effort basis; a write
                        // failure must not stop the fallback panel from being returned.
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), GetString(-533153988)), report);
                    }
                    catch
                    {
                    }
                    return CreateFallbackView(nameSpace, ex.GetType().Name);
                }
            }

            if (nameSpace == GetString(-533154182))
            {
                if (toolSettingsView == null)
                {
                    toolSettingsView = new ToolSettingsView();
                }
                return toolSettingsView;
            }

            if (nameSpace == GetString(-533154533))
            {
                if (quotationBookView == null)
                {
                    quotationBookView = new QuotationBookView();
                }
                return quotationBookView;
            }

            if (nameSpace == GetString(-533154193))
            {
                if (userCenterView == null)
                {
                    userCenterView = new UserCenterView();
                }
                return userCenterView;
            }

            // An unmatched namespace yields null content, even though callers still set the view
            // to Visible.
            return null;
        }
        catch (Exception ex)
        {
            // Any view constructor failure is logged and replaced by a fallback panel, so
            // navigation never throws to the caller.
            SilverUtil.Logging.LocalLogger.Error(GetString(-533154911), string.Format(GetString(-533154028), nameSpace, ex));
            return CreateFallbackView(nameSpace, ex.Message);
        }
    }

    private void ToggleMenu()
    {
        if (MenuInfoVisibility != Visibility.Visible)
        {
            MenuInfoVisibility = Visibility.Visible;
            MenuViewContent = savedMenuViewContent;
            MenuViewVisibility = savedMenuViewVisibility;
            return;
        }
        // Collapsing saves the current content and visibility. Expanding restores exactly those,
        // including a Hidden view or null content.
        savedMenuViewContent = MenuViewContent;
        MenuViewContent = null;
        savedMenuViewVisibility = menuViewVisibility;
        MenuViewVisibility = Visibility.Hidden;
        MenuInfoVisibility = Visibility.Hidden;
    }

    public void RestoreDefaultMenu()
    {
        if (MenuInfoVisibility != Visibility.Visible)
        {
            MenuInfoVisibility = Visibility.Visible;
        }
        if (MenuViewVisibility != Visibility.Visible)
        {
            MenuViewVisibility = Visibility.Visible;
        }
        // Builds a section only when none is shown. It prefers the default option and falls back
        // to the first button, so a non-empty list always gives content.
        if (MenuViewContent == null && ToolBtns != null && ToolBtns.Count > 0)
        {
            NamespaceOption option = ToolBtns.FirstOrDefault(IsDefaultMenuOption) ?? ToolBtns[0];
            currentNameSpace = option.NameSpace;
            SelectedMenuNameSpace = option.NameSpace;
            MenuViewContent = CreateMenuView(option.NameSpace);
            currentRequiresLogin = option.IsEnabled;
            UpdateLoginOverlay(option.Title);
            // Unlike Navigate, this is set after the content, because the content is only created
            // here when nothing was shown.
            UseOuterMenuScrollViewer = !HasOwnScrollHost(option.NameSpace);
        }
    }

    public GalaSoft.MvvmLight.Command.RelayCommand ShowMainHoldWindowCommand
    {
        get; private set;
    }

    public GalaSoft.MvvmLight.Command.RelayCommand<object> ToolBtnClickedCommand
    {
        get; private set;
    }

    public GalaSoft.MvvmLight.Command.RelayCommand ShowToolSettingsViewCommand
    {
        get; private set;
    }

    /// <summary>
    /// 底部用户状态按钮命令（切到用户中心并打开登录面板）
    /// </summary>
    public GalaSoft.MvvmLight.Command.RelayCommand UserStatusCommand { get; private set; }

    /// <summary>
    /// 打开公告列表命令
    /// </summary>
    public GalaSoft.MvvmLight.Command.RelayCommand OpenAnnouncementListCommand { get; private set; }

    /// <summary>
    /// 关闭当前置顶条横幅的命令
    /// </summary>
    public GalaSoft.MvvmLight.Command.RelayCommand DismissPinnedBannerCommand { get; private set; }

    /// <summary>
    /// 查看当前置顶条横幅详情的命令
    /// </summary>
    public GalaSoft.MvvmLight.Command.RelayCommand ViewPinnedBannerDetailCommand { get; private set; }

    /// <summary>
    /// 红色常驻横条"未登录"文字的登录命令（复用 UserStatusCommand 逻辑）
    /// </summary>
    public GalaSoft.MvvmLight.Command.RelayCommand LoginOverlayCommand { get; private set; }

    private void OnPinnedBannerChanged(object sender, NotificationItem announcement)
    {
        // Called from the polling source on any thread; re-queued onto the UI thread because the
        // bound properties are set below.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnPinnedBannerChanged(sender, announcement)));
            return;
        }

        // A null announcement hides the banner but leaves the previous title and summary in place.
        HasPinnedBanner = announcement != null;
        if (announcement != null)
        {
            PinnedBannerTitle = announcement.Title;
            PinnedBannerSummary = (announcement.Summary ?? string.Empty);
        }
    }

    private void OnAnnouncementReceived(object sender, NotificationItem announcement)
    {
        if (announcement == null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Invoke rather than BeginInvoke, so the raising thread waits until the modal popup
            // closes and the queue has been told whether to play or complete the announcement.
            dispatcher.Invoke(new Action(() => OnAnnouncementReceived(sender, announcement)));
            return;
        }

        var popup = new AnnouncementPopupWindow();
        popup.Initialize(announcement.Title, (announcement.Summary ?? string.Empty));
        popup.Owner = CoraToolBoxView.Current;
        popup.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

        if (popup.ShowDialog() == PopupResult.ViewDetail)
        {
            ArticleQueue.GetInstance().PlayArticle(announcement.Id);
            return;
        }
        ArticleQueue.GetInstance().CompleteCurrent(announcement.Id, true);
    }

    private void OpenAnnouncementList()
    {
        ArticleQueue.GetInstance().OpenFeedPage();
    }

    private void DismissPinnedBanner()
    {
        var banner = ArticleQueue.GetInstance().GetPinnedBanner();
        if (banner != null)
        {
            // The stamp is stored before hiding; nothing happens if no pinned banner exists any
            // more.
            DailyStampStore.Stamp(banner.Id);
            HasPinnedBanner = false;
        }
    }

    private void ViewPinnedBannerDetail()
    {
        var banner = ArticleQueue.GetInstance().GetPinnedBanner();
        if (banner != null)
        {
            ArticleQueue.GetInstance().MarkAsRead(banner.Id);
            ArticleQueue.GetInstance().OpenArticle(banner.Id);
        }
    }

    /// <summary>
    /// 管理菜单栏展开/折叠状态的属性
    /// </summary>
    public Visibility MenuInfoVisibility
    {
        get => menuInfoVisibility;
        private set
        {
            menuInfoVisibility = value;
            RaisePropertyChanged(GetString(-533153821));
        }
    }

    /// <summary>
    /// 管理视图展开/折叠状态的属性
    /// </summary>
    public Visibility MenuViewVisibility
    {
        get => menuViewVisibility;
        set
        {
            menuViewVisibility = value;
            RaisePropertyChanged(GetString(-533153830));
        }
    }

    public object MenuViewContent
    {
        get => menuViewContent;
        private set
        {
            menuViewContent = value;
            RaisePropertyChanged(GetString(-533153871));
        }
    }

    /// <summary>左侧菜单按钮列表。</summary>
    public ObservableCollection<NamespaceOption> ToolBtns
    {
        get => toolBtns;
        private set
        {
            toolBtns = value;
            RaisePropertyChanged(GetString(-533153877));
        }
    }

    public Visibility MenuBtnNameVisibility
    {
        get => menuBtnNameVisibility;
        set
        {
            menuBtnNameVisibility = value;
            RaisePropertyChanged(GetString(-533153900));
        }
    }

    /// <summary>用户状态文字（昵称）。</summary>
    public string UserStatusText
    {
        get => userStatusText;
        private set
        {
            userStatusText = value;
            RaisePropertyChanged(GetString(-533116816));
        }
    }

    /// <summary>用户头像图（未登录时为默认头像）。</summary>
    public ImageSource UserAvatarSource
    {
        get => userAvatarSource;
        private set
        {
            userAvatarSource = value;
            RaisePropertyChanged(GetString(-533116821));
        }
    }

    public bool IsAiImageLoginRequired
    {
        get
        {
            // True whenever the monitor reports no logged-in user; it is read live, not cached.
            return !sessionMonitor.IsUserLoggedIn();
        }
    }

    /// <summary>当前选中的左侧栏目 NameSpace（绑定用，供按钮选中样式）。</summary>
    public string SelectedMenuNameSpace
    {
        get => selectedMenuNameSpace;
        private set
        {
            if (selectedMenuNameSpace == value) return;
            selectedMenuNameSpace = value;
            RaisePropertyChanged(GetString(-533116836));
        }
    }

    public bool IsUserLoggedIn
    {
        get
        {
            return sessionMonitor.IsUserLoggedIn();
        }
    }

    /// <summary>中间未登录覆盖层可见性。</summary>
    public Visibility IsLoginOverlayVisible
    {
        get => loginOverlayVisibility;
        private set
        {
            if (loginOverlayVisibility == value) return;
            loginOverlayVisibility = value;
            RaisePropertyChanged(GetString(-533116872));
        }
    }

    /// <summary>中间覆盖层标题。</summary>
    public string LoginOverlayTitle
    {
        get => loginOverlayTitle;
        private set
        {
            if (loginOverlayTitle == value) return;
            loginOverlayTitle = value;
            RaisePropertyChanged(GetString(-533116908));
        }
    }

    /// <summary>中间覆盖层副标题。</summary>
    public string LoginOverlaySubtitle => GetString(-533116916);

    public string UserStatusHint
    {
        get
        {
            if (!isSessionAvailable) return GetString(-533116689);
            if (!IsUserLoggedIn) return GetString(-533116728);
            return GetString(-533116739);
        }
    }

    private Task RefreshSessionAsync()
    {
        return sessionMonitor.RefreshSessionAsync();
    }

    /// <summary>应用用户会话快照。</summary>
    private void ApplySession(UserSessionSnapshot snapshot)
    {
        if (snapshot != null && snapshot.IsLoggedIn)
        {
            // Falls back to UserUid when the nickname is blank, so a logged-in user never shows an
            // empty status.
            var nickname = string.IsNullOrWhiteSpace(snapshot.Nickname) ? snapshot.UserUid : snapshot.Nickname;
            UserStatusText = nickname;
            // A failed avatar decode returns null, and the default avatar is shown instead.
            UserAvatarSource = CreateAvatarImage(snapshot) ?? defaultAvatar;
        }
        else
        {
            UserStatusText = GetString(-533175588);
            UserAvatarSource = defaultAvatar;
        }
    }

    private void OnSessionChanged(object sender, System.EventArgs e)
    {
        // 会话事件可能来自任意线程——统一切回 UI 线程刷新属性。
        if (Application.Current == null)
        {
            RefreshSessionState();
            return;
        }
        dispatcher.BeginInvoke(new Action(RefreshSessionState));
    }

    private void OnLoginExpired(object sender, System.EventArgs e)
    {
        dispatcher.BeginInvoke(new Action(ShowLoginExpiredToast));
    }

    /// <summary>
    /// 从会话缓存刷新界面。
    /// </summary>
    private void RefreshSessionState()
    {
        // Stored before the notification, because UserStatusHint reads this field when the binding
        // re-queries it.
        isSessionAvailable = sessionMonitor.IsAvailable();
        RaisePropertyChanged(GetString(-533116770));
        ApplySession(sessionMonitor.GetSnapshot());
        RaisePropertyChanged(GetString(-533116559));
        RaisePropertyChanged(GetString(-533153159));
        // Called with null to keep the current title and only re-evaluate overlay visibility after
        // a login change.
        UpdateLoginOverlay((string)null);
    }

    private void OnUserStatus()
    {
        ShowLogin();
    }

    /// <summary>
    /// 切到用户中心并打开登录面板。
    /// </summary>
    private void ShowLogin()
    {
        // The navigation is skipped when the user center is already current, because Navigate
        // would toggle it closed.
        if (currentNameSpace != GetString(-533154193))
        {
            OnToolBtnClicked(new NamespaceOption { NameSpace = GetString(-533154193) });
        }
        // userCenterView stays null if its creation failed; the pattern match then fails and no
        // login panel is opened.
        if (((System.Windows.FrameworkElement)(userCenterView))?.DataContext is UserCenterViewModel viewModel)
        {
            viewModel.SwitchToLoginCommand?.Execute(null);
        }
    }

    private void OnLoginOverlay()
    {
        ShowLogin();
    }

    /// <summary>
    /// 更新中间红色常驻横条文字，并根据当前状态判断是否显示横条。
    /// </summary>
    private void UpdateLoginOverlay(string title)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            LoginOverlayTitle = GetString(-533116572) + title;
        }
        // The title is kept when the argument is blank (RefreshSessionState passes null), but
        // visibility is always recomputed from the flag and the live login state.
        IsLoginOverlayVisible = (currentRequiresLogin && !IsUserLoggedIn) ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void RunAiImageAction()
    {
        RechargeDialogLauncher.ShowRechargeDialog();
    }

    /// <summary>是否存在置顶公告</summary>
    public bool HasPinnedBanner
    {
        get => hasPinnedBanner;
        set
        {
            if (hasPinnedBanner == value) return;
            hasPinnedBanner = value;
            RaisePropertyChanged(GetString(-533116583));
        }
    }

    /// <summary>当前展示的公告置顶条标题</summary>
    public string PinnedBannerTitle
    {
        get => pinnedBannerTitle;
        set
        {
            if (pinnedBannerTitle == value) return;
            pinnedBannerTitle = value;
            RaisePropertyChanged(GetString(-533116621));
        }
    }

    /// <summary>当前展示的公告置顶条完整内容文案</summary>
    public string PinnedBannerSummary
    {
        get => pinnedBannerSummary;
        set
        {
            if (pinnedBannerSummary == value) return;
            pinnedBannerSummary = value;
            RaisePropertyChanged(GetString(-533116629));
        }
    }

    /// <summary>未读公告数量。</summary>
    public int UnreadAnnouncementCount
    {
        get => unreadAnnouncementCount;
        set
        {
            // The computed unread properties below have no backing field, so bindings to them
            // refresh only through the notifications raised here.
            if (unreadAnnouncementCount == value) return;
            unreadAnnouncementCount = value;
            RaisePropertyChanged(GetString(-533116671));
            RaisePropertyChanged(GetString(-533116445));
            RaisePropertyChanged(GetString(-533116449));
            RaisePropertyChanged(GetString(-533116486));
        }
    }

    /// <summary>是否有未读公告</summary>
    public bool HasUnreadAnnouncement => UnreadAnnouncementCount > 0;

    public string UnreadAnnouncementText
    {
        get
        {
            // Counts above 99 use one fixed text, so 150 and 1000 display the same. 1 to 99 are
            // formatted, e.g. 5 formats with 5. Zero or negative gives an empty string.
            if (UnreadAnnouncementCount > 99) return GetString(-533116317);
            if (UnreadAnnouncementCount > 0) return string.Format(GetString(-533116528), UnreadAnnouncementCount);
            return string.Empty;
        }
    }

    /// <summary>控制是否显示未读公告横条</summary>
    public Visibility UnreadBarVisibility
    {
        get
        {
            if (!HasUnreadAnnouncement) return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }

    private void OnUnreadCountChanged(object sender, int count)
    {
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnUnreadCountChanged(sender, count)));
            return;
        }

        UnreadAnnouncementCount = count;
    }

    public override void Cleanup()
    {
        var articleQueue = ArticleQueue.GetInstance();

        // Removal works with new delegate instances because delegates compare equal by target and
        // method.
        articleQueue.RemoveItemChanged(new EventHandler<int>(OnUnreadCountChanged));
        articleQueue.RemovePinnedBannerChanged(new EventHandler<NotificationItem>(OnPinnedBannerChanged));
        articleQueue.RemoveItemChanged(new EventHandler<NotificationItem>(OnAnnouncementReceived));
        sessionMonitor.RemoveChangedHandler(new EventHandler(OnSessionChanged));
        DrareriaSessionEvents.LoginExpiredDetected -= new EventHandler(OnLoginExpired);

        base.Cleanup();
    }

    /// <summary>
    /// 把登录会话里的头像（优先 base64，其次 URL）复原成可显示的图片源；
    /// 解码失败时返回 null（调用方应回落到默认头像）。
    /// </summary>
    private ImageSource CreateAvatarImage(UserSessionSnapshot snapshot)
    {
        try
        {
            // base64 头像优先：本地可直接解码、无网络请求
            if (!string.IsNullOrWhiteSpace(snapshot?.AvatarBase64))
            {
                // Disposing the stream after EndInit is fine because CacheOption.OnLoad reads the
                // whole stream during EndInit. Bad base64 throws FormatException, which is caught
                // below and yields null, so the caller falls back to the default avatar.
                var ms = new System.IO.MemoryStream(Convert.FromBase64String(snapshot.AvatarBase64));
                try
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    // Freezing makes the image read-only and usable from any thread.
                    img.Freeze();
                    return img;
                }
                finally { ms.Dispose(); }
            }

            if (!string.IsNullOrWhiteSpace(snapshot?.Avatar))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                // A relative or malformed string throws UriFormatException, which is caught below
                // and yields null.
                img.UriSource = new Uri(snapshot.Avatar);
                img.EndInit();
                return img;
            }
        }
        catch (Exception ex)
        {
            SilverUtil.Logging.LocalLogger.Write(GetString(-533154911), GetString(-533116311) + ex.Message, SilverUtil.Logging.LogLevel.Info);
        }

        return null;
    }

    private static ImageSource LoadImage(string url)
    {
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // UriKind.Absolute makes a relative path throw; the failure is logged, and null is
            // returned, so defaultAvatar can be null.
            image.UriSource = new System.Uri(url, System.UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            SilverUtil.Logging.LocalLogger.Write(GetString(-533154911), GetString(-533116311) + ex.Message, SilverUtil.Logging.LogLevel.Info);
        }

        return null;
    }

    private void OnTaskCenterRequested(ValueHolder message)
    {
        if (message == null) return;
        OpenTaskCenter(message.GetValue());
    }

    /// <summary>跨视图导航请求：按 NameSpace 解析为目标栏目并切换，等价于点击该栏目按钮。</summary>
    private void OnNavigateRequested(NamespaceHolder message)
    {
        if (message != null)
        {
            NavigateByNameSpace(message.NameSpace);
        }
    }

    private void ShowToolSettings()
    {
        OnToolBtnClicked(new NamespaceOption { NameSpace = GetString(-533154182) });
    }

    private void ShowLoginExpiredToast()
    {
        var cdrApplication = LordaFen.AttachBridge.CdrApplication;
        // With no host application the toast gets a zero handle. Otherwise the locator's handle is
        // used first, falling back to the application's own window handle.
        var handle = ((cdrApplication == null)
            ? System.IntPtr.Zero
            : (LordaFen.Common.CdrServiceLocator.Current?.GetHostWindowHandle() ?? ((System.IntPtr)cdrApplication.AppWindow.Handle)));

        ToastNotifier.ShowToast(handle, GetString(-533116347), new Action(OnLoginExpiredToastClicked), true, 6000, GetString(-533116374));
    }

    private void OnLoginExpiredToastClicked()
    {
        ShowLogin();
    }

    /// <summary>The home section (tool units), created with the default menu.</summary>
    internal ToolUnitHost HomeTab => toolUnitHost;

    /// <summary>The home section is the default one.</summary>
    private static bool IsDefaultMenuOption(NamespaceOption option)
    {
        // The home button is identified by namespace, not by position in ToolBtns.
        return option != null && option.NameSpace == GetString(-533194597);
    }

    /// <summary>Once the AI section is laid out, shows its intro notice until the user accepts it.</summary>
    private void RestoreToolboxHostAsync(AiFeatureKind launchMode)
    {
        IntroNoticeService.ShowNoticeIfNotAccepted(launchMode);
    }

    /// <summary>A notice sent through the messenger shows as a toast on the toolbox.</summary>
    private void HandleNotice(NoticeItem message)
    {
        CoraToolBoxView.ShowToastStatic(message.Text, message.IsFlagged() ? DrareriaShared.UI.Controls.ToastKind.Error : DrareriaShared.UI.Controls.ToastKind.Info);
    }
}
