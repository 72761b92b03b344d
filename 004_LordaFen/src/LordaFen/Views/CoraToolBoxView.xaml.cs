/*
 * Runs the floating toolbox window: it builds the main view model, makes the host application's
 * window its owner, and keeps the window's height across shows and sessions. At construction the
 * height comes from the persisted placement settings, or from a static last-set value. It is
 * re-applied when the window becomes visible or the pinned banner changes, tracked live while the
 * resize thumb drags, and written back to the settings store when the drag completes. A theme
 * popup switches between dark and the light palettes through ThemeManager, and each theme change
 * re-marks the active option and reloads the logo on the UI thread. A static Current reference
 * lets other code raise toast messages on the most recently constructed toolbox.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using LordaFen.Utils;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Controls;
using System.Net.Http;
using LordaFen.Common;
using System.Threading.Tasks;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    /// <summary>
    /// 悬浮工具箱视图类
    /// </summary>
    public partial class CoraToolBoxView : Window
    {
        /// <summary>
        /// Assigned in the constructor, so it points at the most recently constructed toolbox;
        /// ShowToastStatic does nothing while it is null.
        /// </summary>
        public static CoraToolBoxView Current;
        private ICdrService _instanceCdrService;
        private ToolboxAutoCollapseService _autoCollapseService;
        // ✅ 静态字段存储用户最后一次设置的高度
        private static double? _lastSetHeight = null;
        /// <summary>
        /// Copied from _isDragging whenever a height is recorded, and copied back into _isDragging
        /// when a new instance is constructed.
        /// </summary>
        private static bool _hasSavedHeight = false;
        /// <summary>
        /// Starting height, used when the settings store has no valid height;
        /// RestoreLastSavedHeight also falls back to 700.
        /// </summary>
        private double _currentHeight = 700;
        /// <summary>
        /// Set to true only by a resize drag delta, or taken from _hasSavedHeight at construction;
        /// OnWindowSizeChangeCompleted saves only while it is true.
        /// </summary>
        private bool _isDragging = false;  // 标记是否正在拖动
        public CoraToolBoxView()
        {
            InitializeComponent();
            // Preview events fire before child controls can mark the press handled, so every press
            // anywhere in the toolbox collapses the side windows.
            this.PreviewMouseDown += (_, __) => ViewSideWindowManager.Instance.CollapseSideWindows();
            // A second preview handler closes the theme popup when the press lands outside it.
            this.PreviewMouseDown += OnToolboxMouseDown;


            Current = this;
            // Two Loaded handlers are attached, this one and OnToolboxLoaded further down, and
            // they run in the order they were added.
            this.Loaded += CoraToolBoxView_Loaded;

            // 窗口关闭时取消事件绑定
            this.Closed += CoraToolBoxView_Closed;
            // Losing activation closes the theme popup, so it does not stay open over other
            // windows.
            this.Deactivated += CoraToolBoxView_Deactivated;
            // 隐藏时关闭主题弹窗
            this.IsVisibleChanged += CoraToolBoxView_IsVisibleChanged;
            // ✅ 恢复用户最后保存的高度
            try
            {
                LordaFen.Common.Models.ToolboxPlacementSettingsModel persistedPlacement;
                // A persisted height is taken only if it is a finite positive number; any
                // exception from the store is swallowed, and the 700 default stays.
                if (ToolboxSettingsStore.LoadPlacementSettings(out persistedPlacement)
                    && persistedPlacement != null
                    && persistedPlacement.HasHeight
                    && !double.IsNaN(persistedPlacement.Height)
                    && !double.IsInfinity(persistedPlacement.Height)
                    && persistedPlacement.Height > 0)
                {
                    _currentHeight = persistedPlacement.Height;
                }
            }
            catch
            {
            }

            // The persisted height wins; the static last-set height fills in only when
            // _currentHeight is not a finite positive number.
            if (_lastSetHeight.HasValue
                && !double.IsNaN(_lastSetHeight.Value)
                && !double.IsInfinity(_lastSetHeight.Value)
                && _lastSetHeight.Value > 0)
            {
                if (double.IsNaN(_currentHeight) || double.IsInfinity(_currentHeight) || _currentHeight <= 0)
                {
                    _currentHeight = _lastSetHeight.Value;
                }
            }
            // A new instance inherits the drag flag recorded by an earlier instance through the
            // static _hasSavedHeight.
            _isDragging = _hasSavedHeight;

            if (!double.IsNaN(_currentHeight) && !double.IsInfinity(_currentHeight) && _currentHeight > 0)
            {
                this.Height = _currentHeight;
            }

            // Default placement is 600 DIPs in from the primary screen's right edge and 150 from
            // its top; OnToolboxLoaded may move it near the tool menu instead.
            RepositionToPrimaryRight();
       
            // ✅ **强制禁用任何可能的置顶行为**
            this.Topmost = false;

            // ✅ **强制工具箱不会从 CorelDRAW 之上浮出**
            this.ShowInTaskbar = false;
            // With the host window as owner, the toolbox stays in front of that window without
            // Topmost. When there is no host application, the window has no owner.
            if (AttachBridge.CdrApplication != null)
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = (IntPtr)AttachBridge.CdrApplication.AppWindow.Handle;
            }

            var viewModel = new MainViewModel();
            // The home section opens first, so HomeTab exists before the host hands it its window
            // and the bindings read it with the view model.
            viewModel.RestoreDefaultMenu();
            // SubscribeViewModelEvents reads this DataContext on Loaded, so it must be set before
            // the window loads.
            this.DataContext = viewModel;
            this.Loaded += OnToolboxLoaded;
            // 拖动标题栏
            headerBorder.MouseMove += OnWindowMouseMove;
            // The header and the drag area both start a window drag on mouse move while the left
            // button is held.
            dragBorder.MouseMove += new MouseEventHandler(OnDragAreaMouseMove);

            // ✅ 绑定窗口显示事件（每次重新显示时恢复高度）
            this.IsVisibleChanged += OnToolboxVisibilityChanged;
        }

        private const string LOG_TAG = "CoraToolBoxView";
        /// <summary>
        /// Placeholders take the theme, the pack URI and the decoded bitmap's pixel width.
        /// </summary>
        private const string LOGO_LOADED_FORMAT = "logo theme={0} uri={1} width={2}";
        private const string LOGO_LOAD_FAILED = "logo load failed theme=";
        private const string URI_PART = " uri=";
        private const string ERROR_PART = " error=";

        /// <summary>The home section of the toolbox (its tool units).</summary>
        public ToolUnitHost HomeTab => (DataContext as MainViewModel)?.HomeTab;

        /// <summary>
        /// Set when the toolbox is asked to show before it has loaded; it is then placed near the
        /// tool menu once Loaded runs.
        /// </summary>
        public bool PositionReady { get; set; }

        /// <summary>
        /// Places the toolbox beside the mouse pointer, where the host's tool menu was clicked,
        /// kept inside that screen's working area.
        /// </summary>
        public void MoveNearToolMenu()
        {
            // Cleared first so a later Loaded does not move the window a second time.
            PositionReady = false;
            // The WinForms cursor position and the working area are in physical pixels, so each is
            // divided by the DPI scale to get WPF units.
            var cursor = System.Windows.Forms.Cursor.Position;
            var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            var dpi = DpiHelper.GetDpiScale(this);
            // A scale of zero would break the division, so values near zero are treated as 1.
            double scaleX = Math.Abs(dpi.ScaleX) < 0.001 ? 1 : dpi.ScaleX;
            double scaleY = Math.Abs(dpi.ScaleY) < 0.001 ? 1 : dpi.ScaleY;
            // ActualWidth and ActualHeight are 0 before the first layout, so the declared Width
            // and Height are used until then.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            // For example, a cursor at (1920, 300) with a 1.5 scale gives left 1280 + 16 = 1296
            // and top 200.
            double left = cursor.X / scaleX + 16;
            double top = cursor.Y / scaleY;
            // Past the right edge the toolbox goes to the pointer's left instead.
            if (left + width > area.Right / scaleX)
            {
                // For example, a cursor X of 2400 at scale 1.5 with width 360 gives 1616 + 360 =
                // 1976, which is past an area right edge of 2560 / 1.5 ≈ 1706.7, so left becomes
                // 1600 − 16 − 360 = 1224.
                left = cursor.X / scaleX - 16 - width;
            }
            // Left never goes past the area's left edge. Top is kept between the area's top and
            // its bottom minus the height, and the Math.Max outside means the top edge wins when
            // the window is taller than the area.
            this.Left = Math.Max(area.Left / scaleX, left);
            this.Top = Math.Max(area.Top / scaleY, Math.Min(top, area.Bottom / scaleY - height));
        }

        public ICdrService InstanceCdrService
        {
            get { return _instanceCdrService; }
            set { _instanceCdrService = value; }
        }

        public ToolboxAutoCollapseService AutoCollapseService
        {
            get { return _autoCollapseService; }
            set
            {
                _autoCollapseService = value;
                // Before load the pin text is not touched here, because OnToolboxLoaded applies it
                // once the window has loaded.
                if (value != null && IsLoaded)
                {
                    ApplyPinnedState();
                }
            }
        }

        /// <summary>
        /// ✅ **工具箱显示/隐藏事件**
        /// </summary>
        private static void OnToolboxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This static handler receives the toolbox as sender, so it can reach the instance
            // method.
            var toolbox = (CoraToolBoxView)sender;

            // ✅ 只有在工具箱 **重新显示时** 才恢复保存的高度
            bool currentVisibility = (bool)e.NewValue;
            // The restore is queued at Background priority, so it runs only after the dispatcher's
            // pending higher-priority work for the newly shown window.
            if (currentVisibility)
            {
                // ✅ **工具箱刚重新显示，恢复最后保存的高度**
                toolbox.Dispatcher.BeginInvoke(new Action(toolbox.RestoreLastSavedHeight), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// 关闭按钮：有自动折叠服务时请求折叠，否则隐藏窗口
        /// </summary>
        /// <param name="sender">触发事件的控件</param>
        /// <param name="e">路由事件参数</param>
        private void OnMinButtonClick(object sender, RoutedEventArgs e)
        {
            // If no auto-collapse service has been assigned, the window is only hidden, not
            // closed.
            if (AutoCollapseService != null)
            {
                AutoCollapseService.RequestCollapse();
            }
            else
            {
                Hide();
            }
        }

        private void OnPinButtonClick(object sender, RoutedEventArgs e)
        {
            if (AutoCollapseService == null)
            {
                return;
            }

            // The new value is stored on the service before the button text is updated, so the
            // text matches what the service holds.
            var newPinned = !AutoCollapseService.IsPinned;
            AutoCollapseService.IsPinned = newPinned;
            ApplyPinnedState(newPinned);
        }

        private void ApplyPinnedState()
        {
            if (AutoCollapseService == null)
            {
                return;
            }
            ApplyPinnedState(AutoCollapseService.IsPinned);
        }

        private void OnThemeButtonClick(object sender, RoutedEventArgs e)
        {
            // The option marks are refreshed before the popup toggles, so an opened popup shows
            // the current theme.
            RefreshThemeChecks();
            themePopup.IsOpen = !themePopup.IsOpen;
        }

        private void OnToolboxMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!themePopup.IsOpen)
            {
                return;
            }

            // A press on the anchor button is ignored here; otherwise this handler would close the
            // popup and the button's click would reopen it.
            var origin = e.OriginalSource as DependencyObject;
            if (origin != null && (IsDescendantOf(origin, themePopup.Child) || IsDescendantOf(origin, popupAnchorButton)))
            {
                return;
            }

            themePopup.IsOpen = false;
        }

        /// <summary>
        /// Walks visual parents from the node up to the root; a null ancestor returns false.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            if (ancestor == null)
            {
                return false;
            }
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        private void OnThemeOptionClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button's Tag picks the theme. "dark", in any case, applies the dark theme; any
            // other tag is parsed as a CoraPalette name ignoring case, so "teal" becomes
            // CoraPalette.Teal.
            var tag = (btn as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            if (string.Equals(tag, "dark", StringComparison.OrdinalIgnoreCase))
            {
                ThemeManager.Apply(DrareriaTheme.Dark);
            }
            else
            {
                CoraPalette family;
                if (!Enum.TryParse<CoraPalette>(tag, true, out family))
                {
                    // An unknown tag is logged, and the method returns before the theme-name sync
                    // and before the popup closes.
                    LocalLogger.Warn(LOG_TAG, "unknown palette tag: " + tag, string.Empty, 0);
                    return;
                }
                ThemeManager.SetFamily(family);
            }
            SyncThemeNameCache();
        }

        private void SyncThemeNameCache()
        {
            try
            {
                // Copies the current theme name into the shared state and ignores any failure; the
                // popup closes either way.
                var state = AttachBridge.Services?.State;
                if (state != null)
                {
                    state.Theme = ThemeManager.CurrentName;
                }
            }
            catch (Exception)
            {
            }
            themePopup.IsOpen = false;
        }

        private void RefreshThemeChecks()
        {
            // At most one option is marked: dark, or the light palette that matches the current
            // family.
            var isDark = ThemeManager.Current == DrareriaTheme.Dark;
            var family = ThemeManager.Family;
            SetThemeOptionActive(tealButton, tealSwatch, tealLabel, !isDark && family == CoraPalette.Teal);
            SetThemeOptionActive(irisButton, irisSwatch, irisLabel, !isDark && family == CoraPalette.Iris);
            SetThemeOptionActive(sandButton, sandSwatch, sandLabel, !isDark && family == CoraPalette.Sand);
            SetThemeOptionActive(cherryButton, cherrySwatch, cherryLabel, !isDark && family == CoraPalette.Cherry);
            SetThemeOptionActive(peachButton, peachSwatch, peachLabel, !isDark && family == CoraPalette.Peach);
            SetThemeOptionActive(darkButton, darkSwatch, darkLabel, isDark);
        }

        /// <summary>
        /// When active, the button's border and the second block's foreground follow the accent
        /// brush; otherwise the border is cleared and the second block uses the primary text brush.
        /// The third block is shown only when active.
        /// </summary>
        private static void SetThemeOptionActive(Button btn, TextBlock name, TextBlock check, bool active)
        {
            if (active)
            {
                // A resource reference keeps the brush in step with later theme switches, and
                // ClearValue lets the style's border come back.
                btn.SetResourceReference(Button.BorderBrushProperty, ThemeBrushKeys.Accent);
            }
            else
            {
                btn.ClearValue(Button.BorderBrushProperty);
            }
            name.SetResourceReference(TextBlock.ForegroundProperty,
                active ? ThemeBrushKeys.Accent : ThemeBrushKeys.TextPrimary);
            check.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 主题变化时刷新主题选项与 Logo
        /// </summary>
        private void OnToolboxVisibilityChanged(object sender, EventArgs e)
        {
            // ThemeChanged can be raised off the UI thread, so the refresh is queued onto the
            // dispatcher when access is not available.
            if (Dispatcher.CheckAccess())
            {
                RefreshThemeChecks();
                RefreshLogo();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(HandleThemeChanged));
            }
        }

        /// <summary>
        /// 主题变化时重载 Logo 位图。
        /// <para>DynamicResource 无法驱 BitmapImage：Source 里内嵌的 "Logo_light.png" 文件名
        /// 会在 XAML 解析期被捕获为常量，主题切换时不会换图。因此这里由代码按
        /// ThemeManager.CurrentName 决定加载哪张位图。</para>
        /// </summary>
        private void RefreshLogo()
        {
            var isDark = ThemeManager.Current == DrareriaTheme.Dark;
            // Only the Dark theme uses the dark logo; every light palette shares the light image.
            var uri = isDark
                ? "pack://application:,,,/LordaFen;component/Images/Logo_dark.png"
                : "pack://application:,,,/LordaFen;component/Images/Logo_light.png";
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad; // 立即解码，避免切主题时 Uri 持有句柄
                bmp.UriSource = new Uri(uri);
                bmp.EndInit();
                themeImage.Source = bmp;
                LocalLogger.Info(LOG_TAG, string.Format(LOGO_LOADED_FORMAT, ThemeManager.Current, uri, bmp.PixelWidth), string.Empty, 0);
            }
            catch (Exception ex)
            {
                // If loading fails, the failure is logged and the previous logo stays in place.
                LocalLogger.Warn(LOG_TAG, LOGO_LOAD_FAILED + ThemeManager.Current.ToString() + URI_PART + uri + ERROR_PART + ex, string.Empty, 0);
            }
        }

        /// <summary>
        /// 按固定状态更新固定按钮的文字与提示。
        /// </summary>
        private void ApplyPinnedState(bool isPinned)
        {
            if (isPinned)
            {
                // Both the content and the tooltip of the pin button switch with the pinned state.
                this.pinButton.Content = ResourceFallback.GetString("Toolbox.Pin.Pinned", "PinYes");
                this.pinButton.ToolTip = ResourceFallback.GetString("Toolbox.Pin.Pinned.Tip", "PinYes.Tip");
            }
            else
            {
                this.pinButton.Content = ResourceFallback.GetString("Toolbox.Pin.Unpinned", "PinNo");
                this.pinButton.ToolTip = ResourceFallback.GetString("Toolbox.Pin.Unpinned.Tip", "PinNo.Tip");
            }
        }

        private void OnBannerClicked(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            // Each banner and announcement handler runs its command with a null parameter, and
            // only when both the view model and the command exist.
            if (vm != null && vm.ViewPinnedBannerDetailCommand != null)
            {
                // 点击置顶条 = 查看详情
                vm.ViewPinnedBannerDetailCommand.Execute(null);
            }
        }

        private void OnBannerDismiss(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm != null && vm.DismissPinnedBannerCommand != null)
            {
                // 点击 ✕ = 收起
                vm.DismissPinnedBannerCommand.Execute(null);
            }
        }

        private void OnAnnouncementIconClick(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm != null && vm.OpenAnnouncementListCommand != null)
            {
                vm.OpenAnnouncementListCommand.Execute(null);
            }
        }

        private void SubscribeViewModelEvents()
        {
            // INotifyPropertyChanged subscription (PinnedBanner)
            try
            {
                var npc = this.DataContext as System.ComponentModel.INotifyPropertyChanged;
                if (npc != null)
                {
                    // Removing the handler before adding it keeps a repeated Loaded from attaching
                    // it twice; removing a handler that is not attached does nothing.
                    npc.PropertyChanged -= OnVmPropertyChanged;
                    npc.PropertyChanged += OnVmPropertyChanged;
                }
            }
            catch { }
        }

        private void OnVmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            // Only the two pinned-banner properties cause the height to be re-applied; every other
            // property change is ignored.
            if (!string.Equals(e.PropertyName, "HasPinnedBanner", StringComparison.Ordinal) &&
                !string.Equals(e.PropertyName, "PinnedBanner", StringComparison.Ordinal))
            {
                return;
            }

            // Property changes can arrive off the UI thread, so the restore is queued onto the
            // dispatcher in that case.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RestoreLastSavedHeight));
                return;
            }

            RestoreLastSavedHeight();
        }

        // 🔧 恢复最后保存的高度
        private void RestoreLastSavedHeight()
        {
            // For example, a Height of NaN (auto) with _currentHeight 0 becomes 700; with
            // _currentHeight 650 it becomes 650.
            if (Double.IsNaN(this.Height) || Double.IsInfinity(this.Height) || this.Height <= 0)
            {
                this.Height = (!Double.IsNaN(_currentHeight) && !Double.IsInfinity(_currentHeight) && _currentHeight > 0) ? _currentHeight : 700.0;
            }

            // For example, MinHeight 400 with Height 300 raises the height to 400.
            if (!Double.IsNaN(this.MinHeight) && this.MinHeight > 0 && this.Height < this.MinHeight)
            {
                this.Height = this.MinHeight;
            }

            // Stored both per instance and in the static field, so the next instance constructed
            // can fall back on it.
            _currentHeight = this.Height;
            _lastSetHeight = _currentHeight;
            _hasSavedHeight = _isDragging;
        }

        // 📌 拖动时实时更新窗口高度
        private void OnWindowSizeChanged(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Marks the drag so that OnWindowSizeChangeCompleted will save the height.
            _isDragging = true;

            // Height is NaN when it was never set, so the rendered ActualHeight is used as the
            // base.
            var baseHeight = this.Height;
            if (Double.IsNaN(baseHeight) || baseHeight <= 0)
            {
                baseHeight = this.ActualHeight;
            }
            // For example, a base of 700 and a VerticalChange of −50 gives 650, which a MinHeight
            // of 680 raises to 680. The default MaxHeight is infinity, so Math.Min leaves the
            // value unchanged.
            var nextHeight = baseHeight + e.VerticalChange;
            if (!Double.IsNaN(this.MinHeight) && this.MinHeight > 0)
            {
                nextHeight = Math.Max(this.MinHeight, nextHeight);
            }
            if (!Double.IsNaN(this.MaxHeight) && this.MaxHeight > 0)
            {
                nextHeight = Math.Min(this.MaxHeight, nextHeight);
            }
            if (!Double.IsNaN(nextHeight) && !Double.IsInfinity(nextHeight) && nextHeight > 0)
            {
                this.Height = nextHeight;
                _currentHeight = nextHeight;
                _lastSetHeight = _currentHeight;
                // Each valid drag step updates the window, the instance height and the static
                // height together.
                _hasSavedHeight = _isDragging;
            }
        }

        // 🔧 拖动完成时立即保存
        private void OnWindowSizeChangeCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Completion without any drag delta on this instance, and without an inherited flag,
            // saves nothing.
            if (!_isDragging)
            {
                return;
            }
            var committedHeight = _currentHeight;
            if (Double.IsNaN(committedHeight) || Double.IsInfinity(committedHeight) || committedHeight <= 0)
            {
                return;
            }

            try
            {
                // The existing settings are loaded first so their other fields are kept and only
                // the height is replaced. If loading fails, a new model is used; errors from
                // loading or saving are swallowed.
                LordaFen.Common.Models.ToolboxPlacementSettingsModel settings;
                if (!ToolboxSettingsStore.LoadPlacementSettings(out settings) || settings == null)
                {
                    settings = new LordaFen.Common.Models.ToolboxPlacementSettingsModel();
                }
                settings.HasHeight = true;
                settings.Height = committedHeight;
                ToolboxSettingsStore.SavePlacementSettings(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 把工具箱放到主显示器(Primary)右侧的固定位置
        /// </summary>
        private void RepositionToPrimaryRight()
        {
            // PrimaryScreenWidth is in DIPs, so a width of 1920 gives Left 1320; the window's own
            // width is not taken into account.
            this.Left = SystemParameters.PrimaryScreenWidth - 600;
            this.Top = 150;
        }

        /// <summary>
        /// When called off the UI thread, it re-enters itself through Dispatcher.Invoke and
        /// returns. The caller blocks only until the UI-thread call reaches its await.
        /// </summary>
        public async void ShowToast(string message, ToastKind kind, int durationMs = 2000)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ShowToast(message, kind, durationMs);
                    }));
                    return;
                }

                toastText.Text = message;
                ToastTone.Apply(toastBorder, kind);
                ToastTone.ApplyText(toastText, kind);
                // The toast is made visible before it fades in from opacity 0.
                toastBorder.Visibility = Visibility.Visible;
                var showAnim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(150), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                toastBorder.BeginAnimation(OpacityProperty, showAnim);

                // The await on the UI thread resumes on the UI thread, so the fade-out can touch
                // the toast controls; the default wait is 2000 ms.
                await Task.Delay(durationMs);

                var hideAnim = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                // The toast collapses only after the fade-out finishes, so it stays visible while
                // it fades.
                hideAnim.Completed += (_, __) => toastBorder.Visibility = Visibility.Collapsed;
                toastBorder.BeginAnimation(OpacityProperty, hideAnim);
            }
        }

        // 静态快捷方法：获取当前实例并显示Toast
        public static void ShowToastStatic(string message, ToastKind kind, int durationMs = 2000)
        {
            if (Current == null)
            {
                return;
            }

            var view = Current;
            // The static entry marshals to the toolbox's dispatcher itself, then calls ShowToast
            // on that thread.
            if (!view.Dispatcher.CheckAccess())
            {
                view.Dispatcher.Invoke(new Action(() =>
                {
                    view.ShowToast(message, kind, durationMs);
                }));
                return;
            }

            view.ShowToast(message, kind, durationMs);
        }

        private void CoraToolBoxView_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshThemeChecks();
            RefreshLogo();
            // ThemeManager.ThemeChanged is a static event, so it keeps a reference to this window
            // until Closed removes the handler.
            ThemeManager.ThemeChanged += OnToolboxVisibilityChanged;
        }

        private void CoraToolBoxView_Closed(object sender, EventArgs e)
        {
            ThemeManager.ThemeChanged -= OnToolboxVisibilityChanged;
        }

        private void CoraToolBoxView_Deactivated(object sender, EventArgs e)
        {
            themePopup.IsOpen = false;
        }

        private void CoraToolBoxView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The popup closes only when the window becomes hidden.
            if (!(bool)e.NewValue)
            {
                themePopup.IsOpen = false;
            }
        }

        private void OnToolboxLoaded(object sender, RoutedEventArgs e)
        {
            // Steps run in order: subscribe to banner changes, re-apply the height, set the pin
            // text, and then place the window near the tool menu if a show was asked for before
            // load. Placement comes last so it uses the measured size.
            SubscribeViewModelEvents();
            RestoreLastSavedHeight();
            ApplyPinnedState();
            if (PositionReady)
            {
                MoveNearToolMenu();
            }
        }

        private void OnWindowMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, hence the check.
                DragMove();
            }
        }

        private void OnDragAreaMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Queued from the theme-change handler when the event arrives off the UI thread.
        /// </summary>
        private void HandleThemeChanged()
        {
            RefreshThemeChecks();
            RefreshLogo();
        }
    }
}
