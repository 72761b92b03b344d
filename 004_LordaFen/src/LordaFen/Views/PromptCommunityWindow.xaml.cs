/*
 * Hosts the prompt community view model in a resizable custom-chrome window and controls its size,
 * placement and scrolling. The constructor derives size caps from 92% of the work area, limited to
 * 1500×1000 DIP. SourceInitialized then makes a one-time placement at 90% of the host window,
 * centred on it, or shrinks the window to 85% of the work area. SizeChanged and StateChanged clamp
 * the window back under the caps. The view model is rebound whenever DataContext changes: its
 * Items, IsDetailVisible and SelectedTemplate changes schedule detailScroller adjustments at
 * ContextIdle priority, and its RequestClose closes the window. Failed preview images are replaced
 * by one shared frozen placeholder.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.ViewModels;
using SilverUtil;

namespace LordaFen.Views
{
    /// <summary>
    /// 提示词社区（专用窗口）。
    /// </summary>
    public partial class PromptCommunityWindow : Window
    {
        /// <summary>
        /// Kept so the PropertyChanged handler can be detached when DataContext changes; it can be
        /// the same object as _vmWithClose.
        /// </summary>
        private INotifyPropertyChanged _vmNotifier;

        /// <summary>
        /// Kept so the RequestClose handler can be detached later.
        /// </summary>
        private PromptCommunityWindowViewModel _vmWithClose;
        /// <summary>
        /// Static and frozen, so one decoded bitmap is shared by every window and image; it is
        /// created on first use of the type.
        /// </summary>
        private static readonly BitmapImage PlaceholderImage = CreatePlaceholderImage();

        /// <summary>
        /// Caps set once in the constructor and never changed, not even by the host placement.
        /// SizeChanged clamps any larger Width or Height back to them, including the size that the
        /// placement chose.
        /// </summary>
        private double _maxWidth;
        private double _maxHeight;
        /// <summary>
        /// Prevents the Width/Height writes in ApplyWindowSizeBasedOnCdrMainWindow from re-entering
        /// through SizeChanged.
        /// </summary>
        private bool _suppressWindowResize;
        /// <summary>
        /// Makes the host-based placement happen at most once per window.
        /// </summary>
        private bool _cdrPlacementApplied;

        /// <summary>
        /// Win32 GetWindowRect fills NativeRect with the window's screen coordinates.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>
        /// 初始化窗口。
        /// </summary>
        /// <param name="viewModel">对外 ViewModel（可注入）。</param>
        public PromptCommunityWindow(PromptCommunityWindowViewModel viewModel = null)
        {
            InitializeComponent();

            // 依赖注入（可选）：便于上层统一配置服务/日志/请求等行为。
            DataContext = viewModel ?? new PromptCommunityWindowViewModel(new PromptCommunityApiService(), null);

            // 默认面积：
            // - WPF 内的布局单位是设备无关像素（DIP）。
            // - SystemParameters.WorkArea 同样以 DIP 表示。
            var workArea = SystemParameters.WorkArea;
            // Example: a work area of 1920×1040 gives 1766.4×956.8, which the caps below turn into
            // 1500×956.8.
            var desiredWidth = workArea.Width * 0.92;
            var desiredHeight = workArea.Height * 0.92;

            // 合理上限：避免在高 DPI 下超大窗口。
            _maxWidth = Math.Min(desiredWidth, 1500);
            _maxHeight = Math.Min(desiredHeight, 1000);

            // 这两个值会在 CDR 窗口计算生效后被覆盖。
            Width = _maxWidth;
            Height = _maxHeight;

            // Lifting the WPF limits lets maximize fill the screen; the size limit is enforced in
            // code, and only in the Normal state.
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;

            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            DataContextChanged += OnDataContextChanged;

            // 状态/尺寸变化时，保持尺寸不超过上限。
            StateChanged += OnWindowStateChanged;
            SizeChanged += OnWindowSizeChanged;
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            // Limits are lifted again on every state change. The clamp below returns early unless
            // the window is back in the Normal state.
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;

            // 还原时：立即把尺寸夹紧到上限以内。
            ApplyWindowSizeBasedOnCdrMainWindow();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // 注意：这里传入的是“可用占屏比例”，实际输出是 CDR 窗口宽高 * ratio 后再夹紧上限/工作区。
            if (TryApplyWindowSizeAndLocationBasedOnCdrMainWindow(ratio: 0.9))
            {
                return;
            }

            // 兜底：拿不到 CDR 主窗口矩形时，尺寸不超过工作区的 85%。
            var workArea = SystemParameters.WorkArea;
            Width = Math.Min(Width, workArea.Width * 0.85);
            Height = Math.Min(Height, workArea.Height * 0.85);
        }

        private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 标题栏双击：切换最大化/还原。
            if (e.ClickCount == 2)
            {
                OnMaximizeRestoreClick(sender, e);
                e.Handled = true;
                return;
            }

            // 对齐 Quickly 的拖拽体验：直接交给 WPF 处理窗口拖动。
            try
            {
                DragMove();
            }
            catch
            {
                // ignore（窗口正在关闭/最小化时可能抛异常）
            }
        }

        /// <summary>
        /// 根据 CDR 主窗口当前矩形，动态计算提示词窗口的尺寸与位置。
        ///
        /// 当前策略：
        /// 1. 优先获取 CDR 主窗口矩形（物理像素）；
        /// 2. 按当前 DPI 换算为 DIP，用其宽高 * ratio 作为候选窗口尺寸；
        /// 3. 再用硬上限 / 下限 / Work-area 兜一层；
        /// 4. 再让窗口中心对齐到 CDR 窗口中心；
        /// 5. 最后把位置夹紧在当前工作区内。
        /// </summary>
        private bool TryApplyWindowSizeAndLocationBasedOnCdrMainWindow(double ratio)
        {
            // Once placed, later calls report success without moving or resizing the window again.
            if (_cdrPlacementApplied)
            {
                return true;
            }

            // Invalid ratios fail and leave placement to the caller's fallback.
            if (ratio <= 0 || double.IsNaN(ratio) || double.IsInfinity(ratio))
            {
                return false;
            }

            var hostHandle = CdrServiceLocator.GetCurrentHostHandle();
            if (hostHandle == IntPtr.Zero)
            {
                // If the service has no host, the window's owner handle is used instead.
                hostHandle = new WindowInteropHelper(this).Owner;
            }

            if (hostHandle == IntPtr.Zero)
            {
                return false;
            }

            if (!GetWindowRect(hostHandle, out var hostRect))
            {
                return false;
            }

            var hostWidthPixels = hostRect.Right - hostRect.Left;
            var hostHeightPixels = hostRect.Bottom - hostRect.Top;
            if (hostWidthPixels <= 0 || hostHeightPixels <= 0)
            {
                return false;
            }

            // 屏幕矩形是物理像素，WPF 的 Width / Height / Left / Top 是 DIP，
            // 这里按当前窗口的设备变换换算。
            var dpiScaleX = 1d;
            var dpiScaleY = 1d;
            try
            {
                // TransformToDevice M11/M22 are the DPI scales; 150% gives 1.5. A missing source
                // or non-positive value leaves 1.
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                {
                    var transform = source.CompositionTarget.TransformToDevice;
                    if (transform.M11 > 0)
                    {
                        dpiScaleX = transform.M11;
                    }

                    if (transform.M22 > 0)
                    {
                        dpiScaleY = transform.M22;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Example: a host of 2560×1400 px at scale 1.25 is 2048×1120 DIP; times 0.9 that is
            // 1843.2×1008, and the caps reduce it to 1500×1000. MinWidth/MinHeight can raise it
            // again, but the work-area limit applied afterwards wins.
            var desiredWidthDip = hostWidthPixels / dpiScaleX * ratio;
            var desiredHeightDip = hostHeightPixels / dpiScaleY * ratio;

            // 硬上限（DIP），防止在大显示器上无限变大。
            desiredWidthDip = Math.Min(desiredWidthDip, 1500);
            desiredHeightDip = Math.Min(desiredHeightDip, 1000);

            // 下限（DIP）
            if (!double.IsNaN(MinWidth) && MinWidth > 0)
            {
                desiredWidthDip = Math.Max(desiredWidthDip, MinWidth);
            }

            if (!double.IsNaN(MinHeight) && MinHeight > 0)
            {
                desiredHeightDip = Math.Max(desiredHeightDip, MinHeight);
            }

            // 再用当前 WorkArea 再兜一层，避免极端情况下超出当前工作区
            // WorkArea 的单位本来就是 DIP，可以和目标 DIP 尺寸直接比较。
            var workArea = SystemParameters.WorkArea;
            desiredWidthDip = Math.Min(desiredWidthDip, workArea.Width);
            desiredHeightDip = Math.Min(desiredHeightDip, workArea.Height);

            Width = desiredWidthDip;
            Height = desiredHeightDip;

            // 窗口中心对齐到 CDR 主窗口中心（DIP 坐标）。
            var hostCenterXDip = (hostRect.Left / dpiScaleX + hostRect.Right / dpiScaleX) / 2;
            var hostCenterYDip = (hostRect.Top / dpiScaleY + hostRect.Bottom / dpiScaleY) / 2;
            var targetLeft = hostCenterXDip - Width / 2;
            var targetTop = hostCenterYDip - Height / 2;

            // 最后再执行一次工作区夹紧，避免窗口边缘掉到屏幕外。
            targetLeft = Math.Max(workArea.Left, Math.Min(targetLeft, workArea.Right - Width));
            targetTop = Math.Max(workArea.Top, Math.Min(targetTop, workArea.Bottom - Height));

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = targetLeft;
            Top = targetTop;

            // The flag is set only here, so failed attempts leave later calls free to retry.
            _cdrPlacementApplied = true;
            return true;
        }

        /// <summary>
        /// 窗口尺寸变化时把尺寸夹紧到上限以内。
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyWindowSizeBasedOnCdrMainWindow();
        }

        /// <summary>
        /// The clamp only shrinks the window to _maxWidth/_maxHeight and never enlarges it. It is
        /// skipped while re-entering, while maximized or minimized, and when the caps are unset.
        /// </summary>
        private void ApplyWindowSizeBasedOnCdrMainWindow()
        {
            if (_suppressWindowResize)
            {
                return;
            }

            // 最大化/最小化：由系统管理大小，避免强行计算导致异常。
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            if (_maxWidth <= 0 || _maxHeight <= 0)
            {
                return;
            }

            var desiredWidth = Width;
            var desiredHeight = Height;
            if (desiredWidth > _maxWidth)
            {
                desiredWidth = _maxWidth;
            }

            if (desiredHeight > _maxHeight)
            {
                desiredHeight = _maxHeight;
            }

            // 避免无意义反复 SetSize（例如统一 DPI 场景）。
            if (Math.Abs(desiredWidth - Width) < 0.5 && Math.Abs(desiredHeight - Height) < 0.5)
            {
                return;
            }

            try
            {
                // Both assignments raise SizeChanged; the flag makes those nested calls return at
                // once, and finally clears it even if a setter throws.
                _suppressWindowResize = true;
                Width = desiredWidth;
                Height = desiredHeight;
            }
            finally
            {
                _suppressWindowResize = false;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Window 初始化时可能直接带入 DataContext；为了保证订阅一定生效，再补一次绑定。
            BindViewModel(DataContext);
        }

        /// <summary>
        /// 处理 DataContext 变更事件。
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BindViewModel(e.NewValue);
        }

        /// <summary>
        /// 绑定/解绑 ViewModel 相关事件。
        /// </summary>
        private void BindViewModel(object viewModel)
        {
            // Detaches the previous view model first so that an old DataContext no longer drives
            // this window after it changes.
            if (_vmNotifier != null)
            {
                _vmNotifier.PropertyChanged -= OnViewModelPropertyChanged;
                _vmNotifier = null;
            }

            if (_vmWithClose != null)
            {
                _vmWithClose.RequestClose -= OnViewModelRequestClose;
                _vmWithClose = null;
            }

            _vmNotifier = viewModel as INotifyPropertyChanged;
            if (_vmNotifier != null)
            {
                _vmNotifier.PropertyChanged += OnViewModelPropertyChanged;
            }

            _vmWithClose = viewModel as PromptCommunityWindowViewModel;
            if (_vmWithClose != null)
            {
                _vmWithClose.RequestClose += OnViewModelRequestClose;
            }
        }

        /// <summary>
        /// RequestClose may be raised off the UI thread; Invoke marshals the Close call
        /// synchronously onto the dispatcher.
        /// </summary>
        private void OnViewModelRequestClose()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(Close));
                return;
            }

            Close();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 关键约束：
            // 1) 列表数据更新后需要回到顶部；
            // 2) 详情关闭回到列表时，需要把当前选中项滚回可视区。
            if (e.PropertyName == nameof(PromptCommunityWindowViewModel.Items))
            {
                // 列表数据更新后立即滚回顶部，确保首次打开时模板列表从第一条开始显示。
                Dispatcher.BeginInvoke(new Action(ResetListScrollAndBringSelectionIntoView), DispatcherPriority.ContextIdle);
            }

            if (e.PropertyName == nameof(PromptCommunityWindowViewModel.IsDetailVisible)
                || e.PropertyName == nameof(PromptCommunityWindowViewModel.SelectedTemplate))
            {
                // Only a change of IsDetailVisible to false counts as closing; a SelectedTemplate
                // change passes false. The value is captured now, before the deferred call runs.
                var isDetailClosing = false;

                try
                {
                    if (DataContext is PromptCommunityWindowViewModel vm && e.PropertyName == nameof(PromptCommunityWindowViewModel.IsDetailVisible))
                    {
                        isDetailClosing = !vm.IsDetailVisible;
                    }
                }
                catch
                {
                    // ignore
                }

                Dispatcher.BeginInvoke(new Action(() => EnsureSelectedTemplateVisibleInListViewport(isDetailClosing)), DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Only resets detailScroller to its top; a null scroller or any layout exception leaves it
        /// unchanged.
        /// </summary>
        private void ResetListScrollAndBringSelectionIntoView()
        {
            if (detailScroller == null)
            {
                return;
            }

            try
            {
                detailScroller.UpdateLayout();
                detailScroller.ScrollToTop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the first Items entry whose TemplateId matches CurrentDetail.TemplateId, ignoring
        /// case. It returns without scrolling if no entry matches or the list has not generated a
        /// container for that entry.
        /// </summary>
        private void EnsureSelectedTemplateVisibleInListViewport(bool isDetailClosing)
        {
            // 说明：
            // - 当“详情关闭”时：把当前项滚到可视区中央（便于看清当前模板卡片）。
            // - 其他情况：仅在当前项不在可视区内时让其进入可见区域。

            var vm = DataContext as PromptCommunityWindowViewModel;
            if (vm == null)
            {
                return;
            }

            if (vm.CurrentDetail == null)
            {
                return;
            }

            var selectedId = vm.CurrentDetail.TemplateId;
            if (string.IsNullOrWhiteSpace(selectedId) || vm.Items == null)
            {
                return;
            }

            PromptCommunityTemplateSummaryVm selected = null;
            foreach (var summary in vm.Items)
            {
                if (summary != null && string.Equals(summary.TemplateId, selectedId, StringComparison.OrdinalIgnoreCase))
                {
                    selected = summary;
                    break;
                }
            }

            if (selected == null)
            {
                return;
            }

            if (templateList == null)
            {
                return;
            }

            if (detailScroller == null)
            {
                return;
            }

            templateList.UpdateLayout();

            var container = templateList.ItemContainerGenerator.ContainerFromItem(selected) as FrameworkElement;
            if (container == null)
            {
                return;
            }

            // 可视区检测与滚动定位基于 ScrollViewer 内部坐标系。
            if (isDetailClosing)
            {
                try
                {
                    // Example: with a viewport of 600, a container 200 high at top 700 has a
                    // desired top of 200, so delta is 500 and the offset grows by 500, clamped to
                    // the range 0 to ScrollableHeight.
                    var containerBoundsInViewer = container
                        .TransformToAncestor(detailScroller)
                        .TransformBounds(new Rect(new Size(container.ActualWidth, container.ActualHeight)));

                    // 详情关闭时：强制把当前项滚到可视区中央。
                    if (detailScroller.ViewportHeight > 0)
                    {
                        var desiredCenteredTop = (detailScroller.ViewportHeight - containerBoundsInViewer.Height) / 2;
                        var delta = containerBoundsInViewer.Top - desiredCenteredTop;
                        var nextOffset = detailScroller.VerticalOffset + delta;
                        if (nextOffset < 0)
                        {
                            nextOffset = 0;
                        }

                        if (nextOffset > detailScroller.ScrollableHeight)
                        {
                            nextOffset = detailScroller.ScrollableHeight;
                        }

                        detailScroller.ScrollToVerticalOffset(nextOffset);
                        return;
                    }
                }
                catch
                {
                }
            }

            // 兜底：直接让当前项进入可见区域（不保证一定居中，但在未知布局/异常时更安全）。
            try
            {
                var bounds = container
                    .TransformToAncestor(detailScroller)
                    .TransformBounds(new Rect(new Size(container.ActualWidth, container.ActualHeight)));

                // An 8 DIP margin on both edges counts as fully visible. Otherwise, or if the
                // transform throws, BringIntoView scrolls the card in without centring it. This
                // path is also used when the detail is closing but the viewport height is 0 or the
                // centring throws.
                var isTopVisible = bounds.Top >= 8;
                var isBottomVisible = bounds.Bottom <= detailScroller.ViewportHeight - 8;
                if (isTopVisible && isBottomVisible)
                {
                    return;
                }
            }
            catch
            {
            }

            container.BringIntoView();
        }

        /// <summary>
        /// A pack URI into the LordaFen assembly. OnLoad decodes the image during EndInit, and
        /// Freeze makes the bitmap shareable across threads.
        /// </summary>
        private static BitmapImage CreatePlaceholderImage()
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri("pack://application:,,,/LordaFen;component/Assets/LocalCache/background_temp.png", UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Attached to a preview image's ImageFailed event; any failed load switches that image to
        /// the placeholder.
        /// </summary>
        private void OnPreviewImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                image.Source = PlaceholderImage;
            }
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout of four ints expected by GetWindowRect.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
