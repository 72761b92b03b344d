/*
 * Hosts a WinForms WebView2 control inside a WPF popup window, with an optional toolbar for back,
 * forward, reload, topmost and maximize. If no WebView2 environment can be created, it opens the
 * URL in the default system browser instead. On load it tries a runtime folder shipped under the
 * app's own paths, then the system runtime, then a versioned folder in the standard install
 * locations, and all of them share one per-user data folder. Static helpers keep WebView2 install
 * state in BrareRiaStateStore: a confirmed-install stamp, plus a failure count and time that
 * IsInstallRetryBlocked turns into a 1/3/7-day backoff. DownloadRuntimeAsync fetches the
 * bootstrapper and runs it silently, one caller at a time, behind a process-wide semaphore.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BrareRia.Common;
using SilverUtil.Logging;

namespace Dialogs
{
    /// <summary>
    /// BrowserWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// Passed as the first argument of each LocalLogger call in this class.
        /// </summary>
        private static readonly string LogTag = ResourceStrings.fqv(-1226055988);

        private readonly string profileId;
        /// <summary>
        /// Created in Window_Loaded rather than in the constructor, so it is null before load and
        /// again after Window_Closed; handlers reach it through null-conditional access for that
        /// reason.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2? webView;
        /// <summary>
        /// Win32 handle that Window_SourceInitialized sets as this window's owner; IntPtr.Zero
        /// means the window gets no owner.
        /// </summary>
        private readonly IntPtr ownerHandle;
        private readonly string? initialUrl;
        private readonly bool showToolbar;
        /// <summary>
        /// Static, so it is shared by every BrowserWindow; a count of 1 lets only one
        /// DownloadRuntimeAsync run at a time.
        /// </summary>
        private static readonly SemaphoreSlim installLock = new(1, 1);
        /// <summary>
        /// Static cache of the first bundled runtime folder found by FindBundledRuntimeFolder,
        /// reused by later windows in the same process.
        /// </summary>
        private static volatile string? cachedRuntimeFolder;
        /// <summary>
        /// Set at the start of any download attempt, successful or not, and nothing here resets it,
        /// so later calls without forceDownload return false at once.
        /// </summary>
        private static volatile bool installAttempted;

        // WebView2 자동 업데이트 시도 횟수별 간격 (1회→1일, 2회→3일, 3회→7일, 4회 이상 중단)
        private static readonly TimeSpan[] RetryIntervals = { TimeSpan.FromDays(1), TimeSpan.FromDays(3), TimeSpan.FromDays(7) };

        /// <summary>
        /// Used only with index -8 (GWL_HWNDPARENT), which sets the owner of this window to a
        /// foreign handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern nint SetWindowLong(nint hWnd, int nIndex, nint dwNewLong);

        /// <summary>
        /// Loader export that returns an HRESULT, where 0 means success; passing a null folder asks
        /// for the installed runtime's version.
        /// </summary>
        [DllImport("WebView2Loader.dll", EntryPoint = "GetAvailableCoreWebView2BrowserVersionString", CharSet = CharSet.Unicode)]
        private static extern int GetAvailableCoreWebView2BrowserVersionString([MarshalAs(UnmanagedType.LPWStr)] string? browserExecutableFolder, [MarshalAs(UnmanagedType.LPWStr)] out string versionInfo);

        public BrowserWindow(string? profileId, string? url, nint ownerHandle, double left, double top, double width, double height, string? title, bool showToolbar, bool topmost, bool resizable, string? windowState, bool activate)
        {
            // A null profileId becomes a new hyphenated GUID string ("D" format), which
            // GetProfileId returns unchanged for the window's life.
            this.profileId = profileId ?? Guid.NewGuid().ToString("D");
            initialUrl = url;
            this.ownerHandle = ownerHandle;
            this.showToolbar = showToolbar;

            // Must run before titleText, topmostToggle and toolbarPanel are touched below, because
            // those elements come from the XAML.
            InitializeComponent();

            Left = left;
            Top = top;
            Width = width;
            Height = height;
            // A null title falls back to "WebPopupWindow" for both the window caption and the
            // custom title bar text.
            Title = title ?? "WebPopupWindow";
            titleText.Text = title ?? "WebPopupWindow";
            Topmost = topmost;
            // Keeps the toggle in step with the real Topmost value, so the first click flips the
            // actual state.
            topmostToggle.IsChecked = topmost;

            // Matching is case-insensitive, so "Maximize" maximizes; null, "normal" or any unknown
            // value gives Normal.
            switch (windowState?.ToLowerInvariant())
            {
                case "maximize":
                    WindowState = System.Windows.WindowState.Maximized;
                    break;
                case "minimize":
                    WindowState = System.Windows.WindowState.Minimized;
                    break;
                default:
                    WindowState = System.Windows.WindowState.Normal;
                    break;
            }

            if (!resizable)
            {
                // With CanMinimize the user cannot resize the window by its frame.
                ResizeMode = System.Windows.ResizeMode.CanMinimize;
            }

            toolbarPanel.Visibility = showToolbar ? Visibility.Visible : Visibility.Collapsed;

            if (!activate)
            {
                // Lets the popup appear without taking keyboard focus from the current window.
                ShowActivated = false;
            }

            // SourceInitialized fires once the HWND exists, which is before Loaded; Window_Closed
            // releases what Window_Loaded creates.
            SourceInitialized += Window_SourceInitialized;
            Loaded += Window_Loaded;
            Closed += Window_Closed;
        }

        public string GetProfileId()
        {
            return profileId;
        }

        #region Window

        /// <summary>
        /// The native handle is only available from this event on; making ownerHandle the owner
        /// keeps the popup above that window and minimizes it along with it.
        /// </summary>
        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            if (ownerHandle != IntPtr.Zero)
            {
                IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SetWindowLong(handle, -8, ownerHandle);
            }
        }

        /// <summary>
        /// Being an async void event handler, it has no caller to receive errors, so every failure
        /// in the try block is routed to OpenInSystemBrowser.
        /// </summary>
        private async void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The WinForms control fills webViewHost; the chosen environment is bound to it
                // only after the awaits below.
                webView = new Microsoft.Web.WebView2.WinForms.WebView2();
                webView.Dock = System.Windows.Forms.DockStyle.Fill;
                webViewHost.Child = webView;

                // WebView2 런타임 유무와 무관하게 항상 자체 사용자 데이터 폴더를 사용
                string localUserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ObmeRio_Ver2", "WebView2");

                // 번들된 WebView2 Runtime 폴더가 있으면 우선 사용
                string? runtimeFolder = FindBundledRuntimeFolder();
                // Stays null when no bundled folder exists. If CreateAsync throws for a bundled
                // folder, control goes to the catch block, not to the system fallback.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment? sharedEnv = null;
                if (runtimeFolder != null)
                {
                    LocalLogger.Info(LogTag, $"WebView2 Runtime 폴더 지정: {runtimeFolder}", string.Empty);
                    sharedEnv = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: runtimeFolder,
                        userDataFolder: localUserDataFolder);
                    LocalLogger.Info(LogTag, "CoreWebView2Environment 생성 완료 (MSI installed 런타임)", string.Empty);
                }

                // Reached when no bundled folder was found.
                if (sharedEnv == null)
                {
                    // 시스템 기본(evergreen) fallback
                    LocalLogger.Info(LogTag, "CoreWebView2Environment 생성 (시스템 기본 fallback)", string.Empty);
                    sharedEnv = await CreateEnvironmentAsync(localUserDataFolder);
                }

                // CreateEnvironmentAsync returns null only after both the system runtime and the
                // scanned install folders have failed.
                if (sharedEnv == null)
                {
                    LocalLogger.Warn(LogTag, "WebView2 런타임을 찾을 수 없어 시스템 브라우저로 전환합니다.", string.Empty);
                    OpenInSystemBrowser();
                    return;
                }

                // CoreWebView2 stays null until this completes, so the event hookup below must
                // come after it.
                await webView.EnsureCoreWebView2Async(sharedEnv);

                var core = webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;

                core.NavigationStarting += WebView_NavigationStarting;
                core.NavigationCompleted += WebView_NavigationCompleted;
                core.SourceChanged += WebView_SourceChanged;
                core.DownloadStarting += WebView_DownloadStarting;
                // Links that would open a new window load into this same window instead; setting
                // Handled to true stops WebView2 from creating its own window.
                core.NewWindowRequested += (_, args) =>
                {
                    args.Handled = true;
                    core.Navigate(args.Uri);
                };

                // With a null or blank URL the control stays on an empty page until NavigateTo is
                // called.
                if (!string.IsNullOrWhiteSpace(initialUrl))
                {
                    core.Navigate(initialUrl);
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, including EnsureCoreWebView2Async, ends the same way
                // as a missing runtime: the system browser opens and the window closes.
                LocalLogger.Warn(LogTag, $"WebView2 초기화 실패, 시스템 브라우저로 전환합니다: {ex}", string.Empty);
                OpenInSystemBrowser();
            }
        }

        /// <summary>
        /// WebView2 런타임이 설치되지 않은 환경에서 시스템 기본 브라우저로 열린다.
        /// 팝업이므로 즉시 닫힌다.
        /// </summary>
        private void OpenInSystemBrowser()
        {
            // 설치 확인 기록이 있는데도 WebView2를 쓸 수 없으면 설치 실패로 누적
            if (HasConfirmedInstall())
            {
                // Adds one to ConsecutiveFailureCount and stamps LastInstallFailureUtc, which
                // moves IsInstallRetryBlocked into its next backoff step.
                RecordInstallFailure();
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(initialUrl))
                {
                    // UseShellExecute = true lets the shell open the URL with its default handler;
                    // with no URL nothing opens, but the window still closes.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = initialUrl,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Error(LogTag, $"시스템 브라우저 실행 실패: {ex.Message}", string.Empty);
            }
            finally
            {
                // 팝업창은 자체 WebView2가 없으므로 즉시 닫기
                Dispatcher.Invoke(() =>
                {
                    // Runs in finally, so the window closes whether or not the launch succeeded;
                    // any exception from Close is ignored.
                    try { Close(); } catch { }
                });
            }
        }

        #region WebView2 이벤트
        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Dims dragBorder to 0.3 and disables it while a page loads; NavigationCompleted makes
            // it invisible (opacity 0) and enabled again.
            Dispatcher.Invoke(() =>
            {
                if (dragBorder != null)
                {
                    dragBorder.Opacity = 0.3;
                    dragBorder.IsEnabled = false;
                }
            });
        }

        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (dragBorder != null)
                {
                    dragBorder.Opacity = 0;
                    dragBorder.IsEnabled = true;
                }

                // Refreshes back and forward after each completed navigation, because history is
                // settled by then.
                UpdateNavigationButtons();
            });
        }

        private void WebView_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            // Also refreshes the buttons whenever the document URL changes, independently of
            // NavigationCompleted.
            Dispatcher.Invoke(() => UpdateNavigationButtons());
        }
        private void UpdateNavigationButtons()
        {
            // Both buttons are disabled when the control or its core is missing, as before
            // initialization or after Window_Closed.
            backButton.IsEnabled = webView?.CoreWebView2?.CanGoBack ?? false;
            forwardButton.IsEnabled = webView?.CoreWebView2?.CanGoForward ?? false;
        }

        private void WebView_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var download = e.DownloadOperation;
            // Keeps only the file name of the path WebView2 proposed, using "download.bin" when
            // that path is null.
            var fileName = Path.GetFileName(download.ResultFilePath ?? "download.bin");
            // Despite its name, this holds the full target file path: for a proposed path ending
            // in report.pdf it becomes <user profile>\Downloads\report.pdf.
            var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", fileName);
            // .NET WPF에서는 InvokeAsync 대신 Dispatcher.Invoke 사용
            Dispatcher.Invoke(() =>
            {
                LocalLogger.Info(LogTag, $"다운로드 저장: {fileName} → {downloadsFolder}", string.Empty);
            });
            // Set synchronously inside the handler with no deferral taken, so WebView2 saves the
            // file to this path.
            e.ResultFilePath = downloadsFolder;
        }
        #endregion
        #region UI 이벤트
        private void TitleBar_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag; a double-click reaches this handler with
            // ClickCount 2 and does nothing.
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }
        private void BackButton_Click(object? sender, RoutedEventArgs e)
        {
            if (webView?.CoreWebView2?.CanGoBack ?? false)
            {
                webView.CoreWebView2.GoBack();
                // GoBack runs asynchronously, so CanGoBack may not have changed yet. The
                // Background-priority refresh runs after pending dispatcher work, and
                // NavigationCompleted refreshes again later.
                _ = Dispatcher.BeginInvoke(new Action(UpdateNavigationButtons), DispatcherPriority.Background);
            }
        }

        private void ForwardButton_Click(object? sender, RoutedEventArgs e)
        {
            if (webView?.CoreWebView2?.CanGoForward ?? false)
            {
                webView.CoreWebView2.GoForward();
                _ = Dispatcher.BeginInvoke(new Action(UpdateNavigationButtons), DispatcherPriority.Background);
            }
        }

        private void ReloadButton_Click(object? sender, RoutedEventArgs e)
        {
            // Does nothing before initialization or after close.
            webView?.CoreWebView2?.Reload();
        }

        private void TopmostToggle_Click(object? sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only an explicit true makes the window topmost.
            Topmost = topmostToggle.IsChecked == true;
        }
        private void MaximizeButton_Click(object? sender, RoutedEventArgs e)
        {
            // Toggles between Maximized and Normal; a Minimized window becomes Maximized.
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                WindowState = System.Windows.WindowState.Maximized;
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // Raises Closed, which sends control to Window_Closed to stop and dispose the
            // WebView2.
            Close();
        }
        #endregion
        public void NavigateTo(string? url)
        {
            // Ignored while the environment is not ready or when the URL is blank; nothing is
            // queued, so a call made before loading has finished is lost.
            if (webView?.CoreWebView2 != null && !string.IsNullOrWhiteSpace(url))
            {
                webView.CoreWebView2.Navigate(url);
            }
        }
        public void SetShowInTaskbar(bool show)
        {
            ShowInTaskbar = show;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Stops loading and disposes the control, then clears the field so later handler calls
            // through null-conditional access do nothing.
            webView?.CoreWebView2?.Stop();
            webView?.Dispose();
            webView = null;
        }
        #endregion

        #region WebView2 Runtime

        /// <summary>
        /// 현재 프로세스 비트에 맞는 WebView2 Runtime 파일명.
        /// </summary>
        private static string GetRuntimeFileName()
        {
            // Chosen by process bitness. FindBundledRuntimeFolder appends this name to its folder
            // paths and checks the cache against it.
            return Environment.Is64BitProcess ? "MicrosoftEdgeWebView2RuntimeInstallerX64.exe" : "MicrosoftEdgeWebView2RuntimeInstallerX86.exe";
        }

        /// <summary>
        /// 다른 코드나 재시작 후에도 판단할 수 있도록 WebView2 설치 확인 상태를 앱 상태 저장소에 기록한다.
        /// </summary>
        public static void RegisterStateListener()
        {
            try
            {
                // Stamps InstallConfirmedUtc, which HasConfirmedInstall reads, and resets the
                // failure fields. A count of 0 alone makes IsInstallRetryBlocked return false,
                // even though LastInstallFailureUtc is left as it was.
                BrareRiaStateStore.Update(state =>
                {
                    state.WebView2.InstallConfirmedUtc = DateTime.UtcNow;
                    state.WebView2.LastFailureReason = string.Empty;
                    state.WebView2.ConsecutiveFailureCount = 0;
                    state.WebView2.LastWingetExitCode = 0;
                    state.WebView2.LastWingetOutput = string.Empty;
                });
                LocalLogger.Info(LogTag, "WebView2 MSI installed 상태를 DRARERIA_STATE에 기록했습니다.", string.Empty);
            }
            catch (Exception ex)
            {
                // A store error is logged, not thrown, so the caller carries on without the stamp.
                LocalLogger.Warn(LogTag, $"WebView2 MSI installed 상태 기록 실패: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// 설치 실패 1회를 DRARERIA_STATE에 누적해 재시작 후에도 attempt 횟수를 유지하게 한다.
        /// </summary>
        private static void RecordInstallFailure()
        {
            try
            {
                // Each call moves the count from n to n+1 and sets the time to now; after a third
                // failure, for example, IsInstallRetryBlocked waits 7 days.
                BrareRiaStateStore.Update(state =>
                {
                    state.WebView2.LastInstallFailureUtc = DateTime.UtcNow;
                    state.WebView2.ConsecutiveFailureCount++;
                });
                LocalLogger.Warn(LogTag, "WebView2 설치 실패를 DRARERIA_STATE에 기록했습니다.", string.Empty);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"WebView2 설치 실패 상태 기록 오류: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// 설치 성공 시 연속 실패 상태를 초기화한다.
        /// </summary>
        public static void ReportConsecutiveFailures()
        {
            try
            {
                // Clearing LastInstallFailureUtc makes IsInstallRetryBlocked return false at its
                // first check.
                BrareRiaStateStore.Update(state =>
                {
                    state.WebView2.LastInstallFailureUtc = null;
                    state.WebView2.ConsecutiveFailureCount = 0;
                    state.WebView2.LastWingetExitCode = null;
                    state.WebView2.LastWingetOutput = string.Empty;
                });
                int attempts = BrareRiaStateStore.Load().WebView2.ConsecutiveFailureCount;
                LocalLogger.Info(LogTag, $"WebView2 설치 실패 상태 초기화 완료. (누적 시도 리셋: 기존 {attempts}회)", string.Empty);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"WebView2 설치 실패 상태 초기화 오류: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// 누적 실패 횟수에 따른 재시도 간격이 아직 지나지 않았으면 자동 설치를 막는다.
        /// </summary>
        public static bool IsInstallRetryBlocked()
        {
            try
            {
                BrareRiaStateStore.Refresh();
                var webView2State = BrareRiaStateStore.Load().WebView2;
                // With no recorded failure time, installation is never blocked.
                if (webView2State == null || !webView2State.LastInstallFailureUtc.HasValue)
                {
                    return false;
                }

                int attempts = webView2State.ConsecutiveFailureCount;
                if (attempts <= 0)
                {
                    return false;
                }

                // A count above 3, the length of RetryIntervals, blocks retries with no time limit
                // until a reset sets the count back to 0.
                if (attempts > RetryIntervals.Length)
                {
                    LocalLogger.Info(LogTag, $"WebView2 자동 설치 누적 실패 {attempts}회로 재시도를 중단합니다.", string.Empty);
                    return true;
                }

                // Example: 2 failures gives index 1, which is 3 days. A failure 50 hours ago has
                // elapsed 50h < 72h, so it is blocked; at 80 hours it is allowed.
                TimeSpan interval = RetryIntervals[attempts - 1];
                TimeSpan elapsed = DateTime.UtcNow - webView2State.LastInstallFailureUtc.Value;
                bool blocked = elapsed < interval;
                LocalLogger.Info(LogTag, $"WebView2 자동 설치 재시도 간격 확인: 실패 {attempts}회, 간격 {interval.TotalDays}일" + $", 경과 {elapsed.TotalHours}시간, 차단={blocked}", string.Empty);
                return blocked;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"WebView2 재시도 간격 확인 오류: {ex.Message}", string.Empty);
                // Errors give false, so a store error allows the install rather than blocking it.
                return false;
            }
        }

        /// <summary>
        /// 앱 상태 저장소에 WebView2 설치 확인 기록이 있는지 확인한다.
        /// </summary>
        public static bool HasConfirmedInstall()
        {
            try
            {
                BrareRiaStateStore.Refresh();
                var webView2State = BrareRiaStateStore.Load().WebView2;
                // False when the WebView2 section is null, when it has no stamp, or when reading
                // the store throws.
                return webView2State != null && webView2State.InstallConfirmedUtc.HasValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 설치된 WebView2 Runtime 폴더 중 현재 프로세스 비트와 맞는 최신 버전 폴더를 찾는다.
        /// 찾지 못하면 null을 반환한다.
        /// </summary>
        private static string? FindInstalledRuntimeFolder()
        {
            var expectedDll = GetRuntimeFileName();
            // Searches the roots in this order: per-user LocalAppData, Program Files (x86), then
            // Program Files. The first root with a match wins, even if a later root holds a newer
            // version.
            foreach (string folder in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application"),
            })
            {
                if (!Directory.Exists(folder)) continue;
                string? best = null;
                Version? bestVer = null;
                try
                {
                    foreach (string sub in Directory.GetDirectories(folder))
                    {
                        if (!Version.TryParse(Path.GetFileName(sub), out var ver)) continue;
                        string dllPath = Path.Combine(sub, "WebView2Loader.dll");
                        if (!File.Exists(dllPath)) continue;
                        // A folder is kept only if its WebView2Loader.dll matches the bitness of
                        // this process.
                        if (!IsMatchingArchitecture(dllPath)) continue;
                        if (bestVer == null || ver > bestVer) { bestVer = ver; best = sub; }
                    }
                }
                catch {}
                // A listing error inside a root is swallowed, leaving best null, and the search
                // moves on to the next root.
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// PE 헤더의 Machine 값으로 DLL이 현재 프로세스 비트와 맞는지 확인한다.
        /// </summary>
        private static bool IsMatchingArchitecture(string dllPath)
        {
            try
            {
                using var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var br = new BinaryReader(fs);
                // Offset 60 (0x3C) holds e_lfanew, the file offset of the "PE\0\0" signature; the
                // 2-byte Machine field follows that 4-byte signature.
                fs.Seek(60, SeekOrigin.Begin);
                int peOffset = br.ReadInt32();
                fs.Seek(peOffset + 4, SeekOrigin.Begin);
                ushort machine = br.ReadUInt16();
                return Environment.Is64BitProcess
                    ? machine == 0x8664  // AMD64
                    : machine == 0x014C; // I386
            }
            catch
            {
                // Any read error, such as a file that is too short or locked, counts as a
                // mismatch.
                return false;
            }
        }

        private static string? FindBundledRuntimeFolder()
        {
            string expectedDll = GetRuntimeFileName();
            // The cached path is reused only when it is non-empty and contains the file name for
            // the current bitness.
            if (!string.IsNullOrEmpty(cachedRuntimeFolder) && cachedRuntimeFolder!.Contains(expectedDll)) return cachedRuntimeFolder;
            // Checks the copy under LocalAppData before the one next to the executable. The file
            // name is appended to "webview2-runtime" with no separator, giving, for example,
            // webview2-runtimeMicrosoftEdgeWebView2RuntimeInstallerX64.exe.
            foreach (string folder in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeRio_Ver2", @"runtime\webview2-runtime" + expectedDll),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"runtime\webview2-runtime" + expectedDll),
            })
            {
                // A folder qualifies only if it exists and contains WebView2Loader.dll.
                if (Directory.Exists(folder) && File.Exists(Path.Combine(folder, "WebView2Loader.dll")))
                {
                    cachedRuntimeFolder = folder;
                    return folder;
                }
            }
            // Null sends Window_Loaded on to CreateEnvironmentAsync.
            return null;
        }

        private static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment?> CreateEnvironmentAsync(string userDataFolder)
        {
            try
            {
                LocalLogger.Info(LogTag, "CoreWebView2Environment 생성 시도 (시스템 기본 런타임)", string.Empty);
                // A null browser folder makes CreateAsync use the installed WebView2 Runtime found
                // by the loader.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                LocalLogger.Info(LogTag, "CoreWebView2Environment 생성 완료 (시스템 기본 런타임)", string.Empty);
                return env;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"시스템 기본 런타임으로 CoreWebView2Environment 생성 실패: {ex.Message}", string.Empty);
            }

            // Reached only when the default attempt threw; a versioned folder found in the
            // standard locations is then passed explicitly.
            string? runtimeFolder = FindInstalledRuntimeFolder();
            if (runtimeFolder == null)
            {
                LocalLogger.Warn(LogTag, "설치된 WebView2 Runtime 폴더를 찾지 못했습니다.", string.Empty);
                return null;
            }

            LocalLogger.Info(LogTag, $"설치된 WebView2 Runtime 폴더 지정: {runtimeFolder}", string.Empty);
            try
            {
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(runtimeFolder, userDataFolder, null);
                LocalLogger.Info(LogTag, "CoreWebView2Environment 생성 완료 (설치된 런타임 폴더)", string.Empty);
                return env;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"설치된 런타임 폴더로 CoreWebView2Environment 생성 실패: {ex.Message}", string.Empty);
            }

            // Exceptions never leave this method; both failures come back as null.
            return null;
        }

        /// <summary>
        /// 실질적인 WebView2 Runtime(EdgeWebView2) 설치 여부.
        /// 레지스트리 값(pv)에 문자 값이 있으면 참으로 판정하고,
        /// 없으면 WebView2Loader.dll의 버전 조회로 다시 확인한다.
        /// HKCU, HKLM 순서로 확인.
        /// </summary>
        public static bool IsRuntimeInstalled()
        {
            string[] keys = new[]
            {
                @"Microsoft\EdgeUpdate\Clients\{57B3283F}",
                @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };

            // Checks HKCU before HKLM and each key in order; the first non-blank "pv" value
            // returns true.
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                foreach (string keyPath in keys)
                {
                    try
                    {
                        // WOW6432Node 경로를 직접 조회
                        string fullPath = @"SOFTWARE\WOW6432Node\" + keyPath;
                        using var key = hive.OpenSubKey(fullPath);
                        // A missing key moves on to the next path.
                        if (key == null) continue;

                        // A "pv" value of a non-string type gives null from the as cast and is
                        // skipped.
                        var val = key.GetValue("pv") as string;
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            LocalLogger.Info(LogTag, $"WebView2 Runtime 감지 (PV={val}): {keyPath} [{hive.Name}]", string.Empty);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Warn(LogTag, $"WebView2 Runtime 레지스트리 검사 오류 {hive.Name}\\{keyPath}: {ex.Message}", string.Empty);
                    }
                }
            }

            try
            {
                // A missing or unloadable WebView2Loader.dll throws and is caught below; a
                // non-zero HRESULT or a blank version falls through to false.
                if (GetAvailableCoreWebView2BrowserVersionString(null, out string pv) == 0 && !string.IsNullOrWhiteSpace(pv))
                {
                    LocalLogger.Info(LogTag, $"GetAvailableCoreWebView2BrowserVersionString으로 설치 확인: {pv}", string.Empty);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"WebView2Loader APIStudio fallback 실패: {ex.Message}", string.Empty);
            }

            LocalLogger.Info(LogTag, "WebView2 Runtime 미설치로 판단.", string.Empty);
            return false;
        }

        /// <summary>
        /// WebView2 Runtime 설치 파일을 새로 내려받아 /silent /install 로 자동 설치한다.
        /// </summary>
        public static async Task<bool> DownloadRuntimeAsync(bool forceDownload)
        {
            LocalLogger.Info(LogTag, $"WebView2 자동 설치 시작: method=PowerShell web bootstrap, forceDownload={forceDownload}", string.Empty);
            // 중복 실행 방지
            await installLock.WaitAsync();
            string? installerFolder = null;
            try
            {
                if (installAttempted && !forceDownload)
                {
                    LocalLogger.Info(LogTag, "WebView2 자동 설치가 이미 진행 중이거나 이전에 성공하여 건너뜁니다.", string.Empty);
                    return false;
                }

                // Set before downloading, so a failed attempt also blocks later non-forced calls
                // in this process.
                installAttempted = true;

                // 설치 파일은 TEMP 경로 아래 이번 설치 전용 폴더에 저장한다.
                installerFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // A random folder name under the temp path; finally deletes it together with the
                // installer.
                Directory.CreateDirectory(installerFolder);
                string installerPath = Path.Combine(installerFolder, "MicrosoftEdgeWebView2Setup.exe");

                // Evergreen bootstrapper(go.microsoft.com)를 우선 사용하고, 두 번째 링크는 fallback으로만 사용한다.
                string[] downloadLinks =
                {
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "https://msedge.sf.dl.delivery.mp.microsoft.com/filestreamingservice/files/860b0f94-2e06-4e83-b994-55a2fd5071fd/MicrosoftEdgeWebView2Setup.exe"
                };

                bool downloadSucceeded = false;
                // Tries the links in order and stops at the first success. A failed attempt (bad
                // status, timeout, I/O error) is logged and the next link is tried, and
                // FileMode.Create overwrites any partial file.
                for (int i = 0; i < downloadLinks.Length; i++)
                {
                    try
                    {
                        LocalLogger.Info(LogTag, $"WebView2 설치파일 다운로드 시도 {i + 1}/{downloadLinks.Length}: {downloadLinks[i]}", string.Empty);
                        // A new client for each attempt, with a 5-minute timeout covering the
                        // whole response.
                        using var http = new HttpClient();
                        http.Timeout = TimeSpan.FromMinutes(5);
                        using var resp = await http.GetAsync(downloadLinks[i]);
                        resp.EnsureSuccessStatusCode();
                        using var fs = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None);
                        await resp.Content.CopyToAsync(fs);
                        // Closes the file before its length is read and before the installer runs;
                        // the using declaration disposes it again afterwards.
                        fs.Dispose();
                        LocalLogger.Info(LogTag, $"WebView2 설치파일 다운로드 완료: {new FileInfo(installerPath).Length:N0} bytes", string.Empty);
                        downloadSucceeded = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Warn(LogTag, $"WebView2 설치파일 다운로드 실패 {i + 1}회차: {ex.Message}", string.Empty);
                    }
                }

                if (!downloadSucceeded)
                {
                    LocalLogger.Error(LogTag, "모든 WebView2 설치파일 다운로드 시도 실패", string.Empty);
                    return false;
                }

                LocalLogger.Info(LogTag, "PowerShell WebView2 설치 시작: arguments=/silent /install", string.Empty);
                var sw = Stopwatch.StartNew();
                // Runs on a pool thread because WaitForExit blocks, and it waits with no timeout
                // for as long as the installer runs.
                int exitCode = await Task.Run(() =>
                {
                    using var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = "/silent /install",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    if (process == null)
                    {
                        // Process.Start returning null is reported as exit code -1.
                        return -1;
                    }

                    process.WaitForExit();
                    return process.ExitCode;
                });
                sw.Stop();

                LocalLogger.Info(LogTag, $"WebView2 PowerShell installer 완료: ExitCode={exitCode}, exitcode={exitCode}, seconds={sw.Elapsed.TotalSeconds:F1}", string.Empty);
                // Exit code 0 is taken as success without checking the registry.
                if (exitCode == 0)
                {
                    return true;
                }
                // ExitCode가 0이 아니어도 런타임이 설치되어 있으면 성공으로 본다.
                if (IsRuntimeInstalled())
                {
                    LocalLogger.Info(LogTag, "WebView2 PowerShell installer ExitCode와 설치 상태 폴링 결과가 일치하지 않아 폴링 체인에 위임합니다.", string.Empty);
                    return true;
                }
                // The installer failed and no runtime was detected; this method records nothing in
                // the state store.
                return false;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(LogTag, $"WebView2 자동 설치 예외: {ex}", string.Empty);
                return false;
            }
            finally
            {
                // installerFolder is still null when the method returned at the early check;
                // errors while deleting are ignored.
                if (installerFolder != null)
                {
                    try { Directory.Delete(installerFolder, true); } catch { }
                }
                // In finally, so every WaitAsync is matched by a release on every path, including
                // the early return.
                installLock.Release();
            }
        }
        #endregion
    }
}
