/*
 * Shows an erase-region editor (an `EraseRegionView`) inside a window owned by the host
 * application window. After loading, the window centres itself on the host window, or on the
 * screen work area if there is no host. When the view raises `ImportRequested`, the outcome is
 * recorded in `UserConfirmedImport` and `ImportedResultPath`, and the window closes. Any other
 * close while the view still holds an unsaved result first asks the user to confirm discarding it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using LordaFen.Common;

namespace LordaFen.Views
{
    public partial class EraseRegionWindow : Window
    {
        /// <summary>
        /// Created once in the constructor, and used for loading images and for the pending-result
        /// check on close.
        /// </summary>
        private readonly EraseRegionView _view;
        /// <summary>
        /// Cached host window handle. It is zero when the host lookup returns nothing or setting
        /// the owner throws; `GetCoreDrawHostHandle` then retries the lookup.
        /// </summary>
        private IntPtr _coreDrawHost;
        /// <summary>
        /// Ensures the window is positioned only once, even if `OnWindowLoaded` runs again.
        /// </summary>
        private bool _initialPositionApplied;
        /// <summary>
        /// Set only in `OnImportRequested`; callers read it through `UserConfirmedImport` after the
        /// window closes.
        /// </summary>
        private bool _userConfirmedImport;
        private string _importedResultPath;

        public EraseRegionWindow()
            : this(null)
        {
        }

        public EraseRegionWindow(string imageUrl, bool startInpaintMode = false)
        {
            InitializeComponent();
            // Manual placement lets the `Left` and `Top` values set in `OnWindowLoaded` take
            // effect instead of the default startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            EnsureOwnerWindow();
            Loaded += OnWindowLoaded;

            // The view is created after `InitializeComponent`, because `contentHost` must already
            // exist to receive it.
            _view = new EraseRegionView(imageUrl, startInpaintMode);
            _view.ImportRequested += OnImportRequested;
            contentHost.Content = _view;
        }

        public bool UserConfirmedImport
        {
            get { return _userConfirmedImport; }
        }

        public string ImportedResultPath
        {
            get { return _importedResultPath; }
        }

        /// <summary>
        /// A null argument is ignored and the window stays open. The flag is set before `Close`, so
        /// a confirmed import skips the discard prompt in `OnClosing`. A declined import can still
        /// trigger the prompt if the view reports a pending result.
        /// </summary>
        private void OnImportRequested(object sender, EraseRegionView.ImportRequestedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            _userConfirmedImport = e.ShouldImport;
            _importedResultPath = e.ResultPath;
            DialogResult = e.ShouldImport;
            Close();
        }

        /// <summary>
        /// Forwards to the view unchanged; `preserveViewport` is passed straight through and the
        /// view's return value is returned.
        /// </summary>
        public bool LoadImage(string imageUrl, bool preserveViewport = false)
        {
            return _view.LoadImage(imageUrl, preserveViewport);
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the handler one-shot; `_initialPositionApplied` is a second
            // guard.
            Loaded -= OnWindowLoaded;

            if (_initialPositionApplied)
            {
                return;
            }

            _initialPositionApplied = true;
            EnsureOwnerWindow();
            // Forces a layout pass so `ActualWidth` and `ActualHeight` hold measured sizes before
            // `ResolveWindowSize` reads them.
            UpdateLayout();
            PositionWindowRelativeToCoreDrawHost();
        }

        /// <summary>
        /// Runs in the constructor and again on load. If there is no host handle, or setting
        /// `Owner` throws, the cached handle is reset to zero rather than failing.
        /// </summary>
        private void EnsureOwnerWindow()
        {
            var hostHandle = CdrServiceLocator.GetCurrentHostHandle();
            if (hostHandle == IntPtr.Zero)
            {
                _coreDrawHost = IntPtr.Zero;
                return;
            }

            try
            {
                new WindowInteropHelper(this).Owner = hostHandle;
                _coreDrawHost = hostHandle;
            }
            catch
            {
                _coreDrawHost = IntPtr.Zero;
            }
        }

        /// <summary>
        /// `GetWindowRect` yields physical pixels, so dividing by the DPI scale converts them to
        /// WPF units; a scale near zero counts as 1. Example: a rect from (200,100) to (2120,1180)
        /// at scale 1.5 gives host left 133.33, top 66.67, size 1280×720. A 960×640 window then
        /// gets `Left` 293.33 and `Top` 106.67.
        /// </summary>
        private void PositionWindowRelativeToCoreDrawHost()
        {
            var windowWidth = ResolveWindowSize(ActualWidth, Width, MinWidth, 960.0);
            var windowHeight = ResolveWindowSize(ActualHeight, Height, MinHeight, 640.0);
            var hwnd = GetCoreDrawHostHandle();
            HostWindowBridge.HostBounds rect;
            if (hwnd != IntPtr.Zero && HostWindowBridge.GetWindowRect(hwnd, out rect))
            {
                var scale = DpiHelper.GetDpiScale(this);
                var scaleX = Math.Abs(scale.ScaleX) < 0.001 ? 1.0 : scale.ScaleX;
                var scaleY = Math.Abs(scale.ScaleY) < 0.001 ? 1.0 : scale.ScaleY;
                var hostLeft = rect.Left / scaleX;
                var hostTop = rect.Top / scaleY;
                var hostWidth = (rect.Right - rect.Left) / scaleX;
                var hostHeight = (rect.Bottom - rect.Top) / scaleY;

                Left = hostLeft + (hostWidth - windowWidth) / 2.0;
                Top = hostTop + (hostHeight - windowHeight) / 2.0;
                return;
            }

            // Used when there is no host handle or `GetWindowRect` fails.
            PositionWindowFallback(windowWidth, windowHeight);
        }

        private void PositionWindowFallback(double windowWidth, double windowHeight)
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Left + (workArea.Width - windowWidth) / 2.0;
            Top = workArea.Top + (workArea.Height - windowHeight) / 2.0;
        }

        /// <summary>
        /// Priority order: explicit size (not NaN and &gt;0), then measured size, then minimum
        /// size, then the constant. Example: `Width` NaN, `ActualWidth` 0, `MinWidth` 0 gives 960
        /// for the width.
        /// </summary>
        private static double ResolveWindowSize(double actualSize, double configuredSize, double minSize, double fallbackSize)
        {
            if (!double.IsNaN(configuredSize) && configuredSize > 0)
            {
                return configuredSize;
            }

            if (actualSize > 0)
            {
                return actualSize;
            }

            if (minSize > 0)
            {
                return minSize;
            }

            return fallbackSize;
        }

        /// <summary>
        /// Returns the cached handle if there is one; otherwise it queries the locator again and
        /// caches only a non-zero result.
        /// </summary>
        private IntPtr GetCoreDrawHostHandle()
        {
            if (_coreDrawHost != IntPtr.Zero)
            {
                return _coreDrawHost;
            }

            var hostHandle = CdrServiceLocator.GetCurrentHostHandle();
            if (hostHandle != IntPtr.Zero)
            {
                _coreDrawHost = hostHandle;
                return hostHandle;
            }

            return IntPtr.Zero;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Prompts only when no earlier handler has already cancelled and the view holds an
            // unimported result. The default button is No, and any answer other than Yes keeps the
            // window open.
            if (!e.Cancel && HasPendingSaveResult())
            {
                var result = MessageBox.Show(
                    this,
                    "关闭擦除区域窗口将丢弃本次擦除结果，确定关闭吗？",
                    "丢弃擦除结果",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);

                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Once an import is confirmed nothing counts as pending; a null view also yields false.
        /// </summary>
        private bool HasPendingSaveResult()
        {
            if (UserConfirmedImport)
            {
                return false;
            }

            return _view?.HasPendingResult == true;
        }
    }
}
