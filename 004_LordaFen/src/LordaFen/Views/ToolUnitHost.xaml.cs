/*
 * Hosts the tool workspace. It builds a registry of tool panels from the feature manager's enabled
 * items and passes it to the toolbar. Each selected tool opens as a collapsible section at the top
 * of SectionPanel and is tracked by key in _sections. Toolbar clicks go through RegisterFeature,
 * which applies the login gate, runs single-process actions directly, reactivates a floating or
 * existing section, or creates a new one. Session and visibility events defer the server feature
 * refresh until the control is visible. FeaturesLoaded rebuilds the registry,
 * UpdateBannerVisibility redraws the overlays after each change, and off-thread events are
 * re-posted through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Utils;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    public partial class ToolUnitHost : UserControl
    {
        /// <summary>
        /// Open sections keyed by tool key. OnSectionRequestClose removes both the dictionary entry
        /// and the panel child, so a key stays here from section creation until that close.
        /// </summary>
        private readonly Dictionary<string, ToolUnitSection> _sections
            = new Dictionary<string, ToolUnitSection>();
        /// <summary>
        /// Every tool panel that can be opened, built from enabled feature items that have a
        /// factory or action; the toolbar menu shows exactly these entries.
        /// </summary>
        private readonly NoticeEntryList _registry;
        private readonly ToolWindowManager _windowManager;
        private readonly FeatureManager _featureManager;
        /// <summary>
        /// Last seen login state; OnSessionStateChanged compares against it so only real login or
        /// logout transitions queue or cancel a refresh.
        /// </summary>
        private bool _wasLoggedIn;
        /// <summary>
        /// Set when a server feature refresh is owed but waits for the control to be visible;
        /// cleared when RefreshFeaturesIfPending starts it, or on logout.
        /// </summary>
        private bool _featureRefreshPending;
        private bool _isVisible;
        /// <summary>
        /// True while a server refresh runs: shows the loading overlay, hides the toolbar and makes
        /// RetryFeatureRefresh a no-op.
        /// </summary>
        private bool _isLoadingFeatures;
        /// <summary>
        /// Makes the banner fetch start at most once per control instance, on first visibility.
        /// </summary>
        private bool _bannerLoadStarted;

        public ToolUnitHost()
        {
            InitializeComponent();

            _registry       = new NoticeEntryList();
            _windowManager  = new ToolWindowManager(this);
            _featureManager = new FeatureManager();

            // Initial registry from locally known enabled items; an item with neither a factory
            // nor an action is logged and left out of the toolbar.
            foreach (var item in _featureManager.GetEnabledItems())
            {
                var unit = CreateUnit(item);
                if (unit == null)
                {
                    LocalLogger.Warn("ToolUnitHost",
                        "Feature enabled but no factory/action registered: " + item.Id, string.Empty, 0);
                    continue;
                }

                _registry.Add(unit);
            }

            Toolbar.SetToolItems(BuildMenuItems());
            // Items that have a registered factory are passed as the server-linked built-in set,
            // computed across all items, not only enabled ones.
            Toolbar.SetFeatureItems(_featureManager.All, GetServerLinkedBuiltinKeys());
            Toolbar.AddEnabledSelectedHandler(OnToolBarAdd);
            Toolbar.AddDisabledSelectedHandler(OnToolBarInstall);
            Toolbar.AddToolRequestedHandler(OnToolBarEnable);
            Toolbar.AddToolCancelledHandler(OnToolBarDisable);
            Toolbar.AddToolResetHandler(OnToolBarUsage);
            _featureManager.FeatureEnabledChanged += OnFeatureEnabledChanged;
            _featureManager.FeaturesLoaded += OnFeaturesLoaded;
            _windowManager.AddStateChanged(OnWindowStateChanged);
            UpdateDockAllButtonState();
            UpdateBannerVisibility();
            // If a user is already logged in at construction, a server refresh is queued for the
            // first time the control becomes visible.
            _wasLoggedIn = SessionStateMonitor.GetInstance().IsUserLoggedIn();
            _featureRefreshPending = _wasLoggedIn;
            SessionStateMonitor.GetInstance().AddChangedHandler(OnSessionStateChanged);
            IsVisibleChanged += OnVisibilityChanged;
        }

        internal ToolWindowManager GetSectionController() => _windowManager;
        internal ToolUnitSection GetSection(string key)
        {
            _sections.TryGetValue(key, out var value);
            return value;
        }
        internal IEnumerable<ToolUnitSection> GetAllSections() => _sections.Values;
        /// <summary>
        /// Only the visual is detached from SectionPanel; the _sections entry remains, so
        /// GetSection and CloseAllSections still see the key.
        /// </summary>
        internal void RemoveSection(string key)
        {
            if (_sections.TryGetValue(key, out var section))
                SectionPanel.Children.Remove(section);
        }

        /// <summary>
        /// Puts the section at index 0, inserting it if absent. An existing child is removed first
        /// because a WPF element can have only one parent. A section already at index 0 is left
        /// untouched.
        /// </summary>
        internal void BringSectionToTop( string key, ToolUnitSection section )
        {
            if ( SectionPanel.Children.Contains( section ) )
            {
                var index = SectionPanel.Children.IndexOf( section );
                if ( index == 0 ) return;
                SectionPanel.Children.Remove( section );
            }
            SectionPanel.Children.Insert( 0, section );
        }
        /// <summary>批量展开所有当前 section。</summary>
        internal void ExpandAll()
        {
            // Every panel child is cast to ToolUnitSection, so SectionPanel must hold nothing
            // else.
            foreach ( ToolUnitSection section in SectionPanel.Children )
                section.SetExpanded( true );
        }

        /// <summary>批量收起所有当前 section。</summary>
        internal void CollapseAll()
        {
            foreach ( ToolUnitSection section in SectionPanel.Children )
                section.SetExpanded( false );
        }

        private void OnOpenMarketClick( object sender, RoutedEventArgs e )
        {
            OpenFeatureMarket();
        }
        private void OnEmptyOpenMarketClick( object sender, RoutedEventArgs e )
        {
            OpenFeatureMarket();
        }
        private void OnExpandAllClick( object sender, RoutedEventArgs e )
        {
            ExpandAll();
        }
        private void OnCollapseAllClick( object sender, RoutedEventArgs e )
        {
            CollapseAll();
        }
        private void OnDockAllClick( object sender, RoutedEventArgs e )
        {
            _windowManager.DockAllSections();
        }
        private void OnCloseAllClick( object sender, RoutedEventArgs e )
        {
            CloseAllSections();
        }

        internal void CloseAllSections()
        {
            // Keys are copied first because OnSectionRequestClose removes entries from _sections
            // during the loop.
            foreach ( var key in new List<string>( _sections.Keys ) )
                OnSectionRequestClose( key );
        }

        private void OnWindowStateChanged( object sender, EventArgs e )
        {
            UpdateDockAllButtonState();
        }
        private void UpdateDockAllButtonState()
        {
            // Example: with 3 floating sections the button is enabled and its tooltip shows 3;
            // with 0 it is disabled and shows the no-items text.
            var count = _windowManager.CountFloatingSections();
            DismissAllButton.IsEnabled = count > 0;
            DismissAllButton.ToolTip = count > 0
                ? string.Format( "刷新锁状态截图（{0} 项）", count )
                : "无锁定项目";
        }

        private bool IsAppWorkspaceEmpty()
        {
            // Emptiness is decided by ToolUnitWorkspacePolicy from the registry size and the
            // number of open sections.
            return ToolUnitWorkspacePolicy.IsEmpty( _registry.GetEntries().Count, _sections.Count );
        }

        private void UpdateBannerVisibility()
        {
            var isEmpty = IsAppWorkspaceEmpty();
            // While loading, only the loading overlay and spinner show; the toolbar and the empty,
            // login and sync-failed panels are all hidden.
            if ( _isLoadingFeatures )
            {
                LoadingBorder.Visibility = Visibility.Visible;
                Spinner.IsActive = true;
                EmptyBorder.Visibility = Visibility.Collapsed;
                Toolbar.Visibility = Visibility.Collapsed;
                LoginPromptBorder.Visibility = Visibility.Collapsed;
                SyncFailedBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                LoadingBorder.Visibility = Visibility.Collapsed;
                Spinner.IsActive = false;
                EmptyBorder.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
                Toolbar.Visibility = Visibility.Visible;
                var loggedIn = SessionStateMonitor.GetInstance().IsUserLoggedIn();
                // A sync failure is shown only to a logged-in user.
                SyncFailedBorder.Visibility = loggedIn && _featureManager.ServerSyncFailed
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                UpdateActionBarVisibility();
            }

            // The bulk expand, collapse and close buttons follow the empty check in both branches,
            // including while loading.
            ExpandAllButton.IsEnabled = !isEmpty;
            CollapseAllButton.IsEnabled = !isEmpty;
            CloseAllButton.IsEnabled = !isEmpty;
        }

        private void UpdateActionBarVisibility()
        {
            var isEmpty = IsAppWorkspaceEmpty();
            var loggedIn = SessionStateMonitor.GetInstance().IsUserLoggedIn();
            // The login prompt shows only when the workspace is empty and no user is logged in.
            LoginPromptBorder.Visibility = isEmpty && !loggedIn
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void OnSessionStateChanged( object sender, EventArgs e )
        {
            // Session changes may arrive on another thread, so the handler re-posts itself to the
            // UI thread before touching controls or flags.
            if ( !Dispatcher.CheckAccess() )
            {
                Dispatcher.BeginInvoke( new Action( () => OnSessionStateChanged( sender, e ) ) );
                return;
            }

            var loggedIn = SessionStateMonitor.GetInstance().IsUserLoggedIn();
            // No login transition: only the login prompt may need updating.
            if ( loggedIn == _wasLoggedIn )
            {
                UpdateActionBarVisibility();
                return;
            }

            _wasLoggedIn = loggedIn;
            if ( loggedIn )
            {
                // On login a refresh is queued. It runs now only if the control is visible;
                // otherwise OnVisibilityChanged starts it later.
                _featureRefreshPending = true;
                if ( _isVisible )
                    RefreshFeaturesIfPending();
                UpdateActionBarVisibility();
                return;
            }

            // On logout any queued refresh is dropped and the feature manager's added order is
            // cleared.
            _featureRefreshPending = false;
            _featureManager.ClearAddedOrder();
            UpdateActionBarVisibility();
        }

        private void OnVisibilityChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            var v = e.NewValue;
            // NewValue arrives boxed; anything other than a bool is ignored.
            if ( v is Boolean isVisible )
            {
                _isVisible = isVisible;
                if ( isVisible )
                {
                    // Each time the control becomes visible, a queued refresh runs; the banner
                    // fetch starts only the first time.
                    RefreshFeaturesIfPending();
                    TryLoadingBannerAndMenuAsync();
                }
            }
        }

        private void TryLoadingBannerAndMenuAsync()
        {
            if ( _bannerLoadStarted )
                return;
            _bannerLoadStarted = true;
            // Started without awaiting; LoadBannerAndMenuAsync catches its own exceptions.
            LoadBannerAndMenuAsync();
        }

        /// <summary>Banner 加载：仅在首次可见时拉取一次。</summary>
        private async Task LoadBannerAndMenuAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, hence the
                // CheckAccess branch before setting BannerHost.Items. A null or empty list leaves
                // the current banners unchanged.
                var list = await AttachBridge.Services.Banner.GetBannersAsync().ConfigureAwait( false );
                if ( ( list == null) || ( list.Count == 0 ) ) return;

                if ( Dispatcher.CheckAccess() )
                {
                    BannerHost.Items = list;
                }
                else
                {
                    Dispatcher.BeginInvoke( new System.Action( () => BannerHost.Items = list ) );
                }
                LocalLogger.Debug( "ToolUnitHost", string.Format( "Banner 已刷新: {0} 块", list.Count ), string.Empty, 0 );
            }
            catch ( Exception ex )
            {
                // Any fetch failure is logged and swallowed; _bannerLoadStarted stays true, so the
                // fetch is not attempted again.
                LocalLogger.Warn( "ToolUnitHost", string.Format( "Banner 加载异常(Launcher/不可用): {0}", ex ), string.Empty, 0 );
            }
        }

        private void RefreshFeaturesIfPending()
        {
            if ( !_featureRefreshPending )
                return;
            // The flag is cleared before starting, so repeated visibility or login events do not
            // launch a second refresh.
            _featureRefreshPending = false;
            _isLoadingFeatures = true;
            UpdateBannerVisibility();
            LoadFeaturesFromServerAsync();
        }

        private async Task LoadFeaturesFromServerAsync()
        {
            var updated = false;
            try
            {
                // The continuation may run on a pool thread, which is why loading ends through
                // EndFeatureLoading's dispatcher hop.
                updated = await _featureManager.RefreshFromServerAsync().ConfigureAwait( false );
            }
            catch ( Exception ex )
            {
                LocalLogger.Warn( "ToolUnitHost", "Server refresh failed: " + ex, string.Empty, 0 );
            }

            // No update, including after an exception, ends the loading state here. When an update
            // is reported, loading stays on until OnFeaturesLoaded clears it and rebuilds.
            if ( !updated )
                EndFeatureLoading();
        }

        private void EndFeatureLoading()
        {
            if ( Dispatcher.CheckAccess() )
            {
                CompleteFeatureLoading();
                return;
            }
            Dispatcher.BeginInvoke( new Action( CompleteFeatureLoading ) );
        }

        /// <summary>
        /// Runs on the UI thread: clears the loading flag and redraws the overlays.
        /// </summary>
        private void CompleteFeatureLoading()
        {
            _isLoadingFeatures = false;
            UpdateBannerVisibility();
        }

        private void OnRemoteSyncRetryClick( object sender, RoutedEventArgs e )
        {
            RetryFeatureRefresh();
        }

        private void RetryFeatureRefresh()
        {
            // Retry clicks are ignored while a refresh is already running.
            if ( _isLoadingFeatures )
                return;
            _isLoadingFeatures = true;
            UpdateBannerVisibility();
            LoadFeaturesFromServerAsync();
        }

        private void OnFeaturesLoaded()
        {
            if ( !Dispatcher.CheckAccess() )
            {
                Dispatcher.BeginInvoke( new Action( OnFeaturesLoaded ) );
                return;
            }

            _isLoadingFeatures = false;
            RebuildFeatureSections();
        }

        private void RebuildFeatureSections()
        {
            // Open sections are closed before the registry is cleared and refilled from the
            // now-enabled items. The toolbar and overlays are then refreshed.
            CloseAllSections();
            _registry.Clear();

            foreach (var item in _featureManager.GetEnabledItems())
            {
                var unit = CreateUnit(item);
                if (unit == null)
                {
                    LocalLogger.Warn("ToolUnitHost",
                        "Feature enabled but no factory/action registered: " + item.Id, string.Empty, 0);
                    continue;
                }

                _registry.Add(unit);
            }

            Toolbar.SetToolItems(BuildMenuItems());
            UpdateBannerVisibility();
        }

        private void OnLoginClick( object sender, RoutedEventArgs e )
        {
            ( DataContext as MainViewModel )?.LoginOverlayCommand?.Execute( null );
        }

        /// <summary>
        /// A factory takes precedence over an action when both exist. Null means the feature has
        /// nothing to open, and callers log and skip it.
        /// </summary>
        private ToolPanel CreateUnit(FeatureItem item)
        {
            var factory = _featureManager.GetFactory(item.Id);
            if (factory != null)
                return new ToolPanel(item.Id, item.Title, item.Icon, factory);

            var action = _featureManager.GetAction(item.Id);
            if (action != null)
                return new ToolPanel(item.Id, item.Title, item.Icon, action);

            return null;
        }

        private HashSet<string> GetServerLinkedBuiltinKeys()
        {
            // Collects the ids of all items, enabled or not, that have a factory.
            var set = new HashSet<string>();
            foreach (var item in _featureManager.All)
            {
                if (_featureManager.GetFactory(item.Id) != null)
                    set.Add(item.Id);
            }

            return set;
        }

        private void OnToolBarAdd(string key)
        {
            RegisterFeature(_registry.Find(key), key);
        }

        private Boolean CanUseFeature(string key)
        {
            // Unknown keys are allowed. Only a known feature whose login requirement blocks the
            // current session is refused, with an info log and a login-required prompt.
            var feature = _featureManager?.Find(key);
            if (feature == null) return true;

            var isLoggedIn = SessionStateMonitor.GetInstance().IsUserLoggedIn();
            if (!FeatureAccessPolicy.IsBlockedByLogin(feature.RequiresLogin, isLoggedIn))
                return true;

            LocalLogger.Info("ToolUnitHost",
                "工具登录保护: " + key, string.Empty, 0);
            PointsDialogController.ShowPromptDialog(
                PromptDialogPayload.CreateLoginRequired(
                    "工具登陆权限已经被服务端禁用，请登录US@8后使用工具！", false));
            return false;
        }

        private void RegisterFeature(ToolPanel unit, string key)
        {
            // Checks run in this order: login gate, direct action, floating window, existing
            // section, then creation of a new section.
            if (!CanUseFeature(key)) return;

            // A unit with a content action runs it at once and never gets a section; exceptions
            // from the action are logged, not rethrown.
            if (unit != null && unit.HasContentAction())
            {
                LocalLogger.Info("ToolUnitHost",
                    "ProcFeature: " + key + " is single-process, directly invoking action", string.Empty, 0);
                try
                {
                    unit.GetContentAction()();
                }
                catch (Exception ex)
                {
                    LocalLogger.Error("ToolUnitHost",
                        string.Format("ProcFeature {0} invoke failed: {1}", key, ex), string.Empty, 0);
                }
                return;
            }

            // If a floating window already exists for this key, it is activated instead of opening
            // a docked section.
            if (_windowManager.ActivateFloatingSection(key)) return;

            // An already open section is moved to the top, expanded and scrolled to.
            if (_sections.TryGetValue(key, out var existing))
            {
                BringSectionToTop(key, existing);
                existing.SetExpanded(true);
                existing.ScheduleScrollIntoView();
                return;
            }

            if (unit == null)
            {
                LocalLogger.Warn("ToolUnitHost",
                    "ToolBar add: unit not registered " + key + " — skipped", string.Empty, 0);
                return;
            }

            // A new section is stored in _sections, placed at the top of the panel and scrolled
            // to, and its key is tagged in the toolbar.
            existing = new ToolUnitSection(unit, _windowManager);
            existing.AddSelectedCallback(OnSectionRequestClose);
            existing.AddCloseCallback(OnToolBarUsage);
            _sections[key] = existing;

            BringSectionToTop(key, existing);
            existing.ScheduleScrollIntoView();
            Toolbar.SetTagged(key, true);
            UpdateBannerVisibility();
        }

        private void OnSectionRequestClose(string key)
        {
            if (!_sections.TryGetValue(key, out var section)) return;

            var unit = section.GetEntry();
            // A unit with a window is docked first, before the section is removed and the unit's
            // content is reset.
            if (unit != null && unit.HasWindow())
                _windowManager.DockSection(key);

            SectionPanel.Children.Remove(section);
            _sections.Remove(key);

            if (unit != null)
                unit.ResetContent();

            Toolbar.SetTagged(key, false);
            UpdateBannerVisibility();
        }

        private void OnFeatureEnabledChanged(string key, bool enabled)
        {
            if (enabled)
            {
                var item = _featureManager.Find(key);
                var unit = item == null ? null : CreateUnit(item);
                // An unknown key, an item with no factory or action, or a key already in the
                // registry is logged and ignored; the toolbar is left untouched.
                if (unit == null || _registry.Find(key) != null)
                {
                    LocalLogger.Warn("ToolUnitHost",
                        "ToolBar enable: " + key + " — registry already has unit or unknown key", string.Empty, 0);
                    return;
                }
                _registry.Add(unit);
            }
            else
            {
                // Disabling removes the registry entry; the toolbar menu and overlays are then
                // rebuilt from the registry.
                _registry.Remove(key);
            }

            Toolbar.SetToolItems(BuildMenuItems());
            UpdateBannerVisibility();
        }

        private void OnToolBarDisable(string key)
        {
            // Only updates the feature manager; the registry changes in OnFeatureEnabledChanged
            // when the manager raises FeatureEnabledChanged.
            _featureManager.SetEnabled(key, false);
        }

        private void OnToolBarInstall(string key)
        {
            // Builds a fresh unit from the feature item instead of looking it up in the registry,
            // so a feature outside the registry can still be opened.
            var item = _featureManager.Find(key);
            var unit = item == null ? null : CreateUnit(item);
            if (unit == null)
            {
                LocalLogger.Warn("ToolUnitHost",
                    "ToolBar install: unit not registered " + key + " — skipped", string.Empty, 0);
                return;
            }
            RegisterFeature(unit, key);
        }

        private void OnToolBarEnable(string key)
        {
            _featureManager.SetEnabled(key, true);
        }

        private void OnToolBarUsage(string key)
        {
            var item = _featureManager.Find(key);
            // An unknown key or an item without a usage URL only produces a debug log.
            if (item == null || string.IsNullOrWhiteSpace(item.UsageUrl))
            {
                LocalLogger.Debug("ToolUnitHost",
                    "ToolBar usage: " + key + " — no usage URL", string.Empty, 0);
                return;
            }

            WebPageOpener.Open(new WebPageOpenRequest { Url = item.UsageUrl });
        }

        private void OpenFeatureMarket()
        {
            // The owner is the window containing this control; ShowDialog blocks until the market
            // closes.
            var market = new FeatureMarketWindow(_featureManager) { Owner = Window.GetWindow(this) };
            // A home tab that sits in no window yet has the market owned by the host window.
            if (market.Owner == null && _hostWindowHandle != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(market).Owner = _hostWindowHandle;
            market.ShowDialog();
        }

        /// <summary>
        /// Native owner handle, used for the market when no WPF window contains this control; zero
        /// means none has been set.
        /// </summary>
        private IntPtr _hostWindowHandle;

        /// <summary>The host (CorelDRAW) window that owns the windows this tab opens.</summary>
        public void SetHostWindowHandle(IntPtr hostHwnd)
        {
            _hostWindowHandle = hostHwnd;
        }

        /// <summary>Shows the footer's status dot while the manual bridge mode runs.</summary>
        public void SetManualMode(bool isManual)
        {
            ManualModeBorder.Visibility = isManual ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The toolbar menu is the registry's current entries, with no filtering or ordering
        /// applied here.
        /// </summary>
        private IReadOnlyList<ToolPanel> BuildMenuItems()
        {
            return _registry.GetEntries();
        }
    }
}
