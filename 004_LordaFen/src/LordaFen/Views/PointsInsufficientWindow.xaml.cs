/*
 * Shows a small prompt dialog whose title, message, info rows and button labels depend on the Kind
 * of a PromptDialogPayload: points insufficient, login required, or any other kind. The button
 * handlers open the recharge dialog, a purchase page through WebPageOpener, a toolbox command, or
 * the client executable. Most of these paths end in CloseWithAction, which closes the window at
 * most once, because Deactivated, Escape and the buttons can all ask to close. On Loaded the
 * window is given the host window from CdrServiceLocator as its owner and is centred over it, or
 * over the work area if that fails. Callers may call ApplyPayload after construction to replace
 * the default content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.ViewModels;
using SilverUtil;

namespace LordaFen.Views
{
    /// <summary>
    /// 积分不足提示窗口。
    /// </summary>
    public partial class PointsInsufficientWindow : Window
    {
        /// <summary>
        /// Current content. It is never null after construction, because ApplyPayload substitutes
        /// the points fallback for null, but the handlers still read it with ?. for safety.
        /// </summary>
        private PromptDialogPayload _payload;
        /// <summary>
        /// Set by the first CloseWithAction call and never reset, so later close requests from
        /// Deactivated, Escape or buttons are ignored.
        /// </summary>
        private bool _actionExecuted;

        /// <summary>
        /// 初始化积分不足提示窗口。
        /// </summary>
        public PointsInsufficientWindow()
        {
            InitializeComponent();

            // 初始加载时确保窗口居中
            Loaded += (s, e) =>
            {
                // Centring runs on Loaded rather than in the constructor because it reads
                // ActualWidth/ActualHeight, which only have values after layout.
                CenterWindowToCdrMainWindow();
                Focus();
                CoraLogger.LogInfo("积分不足提示窗口已加载");
            };

            // 窗口失去焦点时关闭
            Deactivated += OnDeactivated;

            // Gives the controls a default points-insufficient text so the window is never blank;
            // a later ApplyPayload call overwrites it.
            ApplyPayload(PromptDialogPayload.CreatePointsFallback(false));
            CoraLogger.LogInfo("积分不足提示窗口已创建");
        }

        /// <summary>
        /// 应用窗口内容。
        /// </summary>
        public void ApplyPayload(PromptDialogPayload payload)
        {
            // A null payload is treated like the default points fallback rather than rejected.
            _payload = payload ?? PromptDialogPayload.CreatePointsFallback(false);

            Title = _payload.Title;
            titleText.Text = _payload.Title;
            messageText.Text = _payload.Message;

            CoraLogger.LogInfo($"积分提示窗口内容已应用，Title={_payload.Title}, Feature={_payload.FeatureName ?? "<none>"}, Required={_payload.RequiredPoints?.ToString() ?? "<none>"}");

            // Three cases follow from Kind: PointsInsufficient, LoginRequired, or anything else.
            // The feature row appears only for PointsInsufficient with a feature name or a point
            // count; e.g. FeatureName empty and RequiredPoints 20 shows the row with only the
            // points border, reading "本功能需 20 积分".
            var isPointsInsufficient = _payload.Kind == PromptDialogKind.PointsInsufficient;
            var isLoginRequired = _payload.Kind == PromptDialogKind.LoginRequired;
            var hasFeature = !string.IsNullOrWhiteSpace(_payload.FeatureName);
            var hasRequiredPoints = _payload.RequiredPoints.HasValue;
            featureRow.Visibility = isPointsInsufficient && (hasFeature || hasRequiredPoints)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Texts are cleared when a value is absent so text from an earlier ApplyPayload call
            // does not linger.
            featureBorder.Visibility = hasFeature ? Visibility.Visible : Visibility.Collapsed;
            featureNameText.Text = hasFeature ? $"用途：{_payload.FeatureName}" : string.Empty;

            pointsBorder.Visibility = hasRequiredPoints ? Visibility.Visible : Visibility.Collapsed;
            pointsText.Text = hasRequiredPoints ? $"本功能需 {_payload.RequiredPoints} 积分" : string.Empty;

            pointsActionBorder.Visibility = isPointsInsufficient ? Visibility.Visible : Visibility.Collapsed;
            // For kinds other than the two known ones the primary button is hidden, leaving only
            // the secondary "我知道了", which just closes.
            primaryButton.Visibility = isPointsInsufficient || isLoginRequired ? Visibility.Visible : Visibility.Collapsed;
            primaryButton.Content = isLoginRequired ? "打开登录账号" : "暂时离开";
            if (isPointsInsufficient)
            {
                secondaryButton.Content = "购买积分";
            }
            else if (isLoginRequired)
            {
                secondaryButton.Content = "CoraClient 登录/激活";
            }
            else
            {
                secondaryButton.Content = "我知道了";
            }
        }

        /// <summary>
        /// 主按钮点击。
        /// </summary>
        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // Kinds other than points-insufficient never reach the purchase flow: login-required
            // goes to the toolbox login page, and everything else only closes.
            if (_payload?.Kind != PromptDialogKind.PointsInsufficient)
            {
                if (_payload?.Kind == PromptDialogKind.LoginRequired)
                {
                    OpenCoraClientPrimaryLauncher();
                }
                else
                {
                    CloseWithAction();
                }
                return;
            }

            // 积分不足场景：优先弹出充值窗口
            if (TryLaunchPointsPurchaseWithCoreGate())
            {
                CloseWithAction();
                return;
            }

            // 回退：老流程
            if (!OpenPurchaseRedirect())
            {
                // 带 token 打开失败时直接打开购买页
                OpenLink("cora://protect/purchase");
            }
        }

        /// <summary>
        /// 次按钮点击。
        /// </summary>
        private void OnSecondaryClick(object sender, RoutedEventArgs e)
        {
            // For points-insufficient the secondary button opens the plain purchase link without a
            // token and without closing; for every other kind it only closes.
            if (_payload?.Kind == PromptDialogKind.PointsInsufficient)
            {
                OpenLink("cora://protect/purchase");
                return;
            }

            CloseWithAction();
        }

        /// <summary>
        /// 确认按钮点击：关闭窗口并启动客户端。
        /// </summary>
        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // Closes before launching, so the launch happens even though the window is already
            // gone.
            CloseWithAction();
            OpenCoraClientLoginLauncher();
        }

        /// <summary>
        /// 带 token 打开购买页。
        /// </summary>
        private bool OpenPurchaseRedirect()
        {
            // Asks WebPageOpener to append a token under the query key "token", valid for 180
            // seconds, and to open topmost. Any exception is logged and turned into false so that
            // OnPrimaryClick falls back to the plain link.
            try
            {
                var result = WebPageOpener.Open(new WebPageOpenRequest
                {
                    Url = "cora://protect/purchase",
                    AppendToken = true,
                    TokenQueryKey = "token",
                    TokenTtlSeconds = 180,
                    Topmost = true
                });
                CoraLogger.LogInfo($"打开购买页结果: Success={result.Success}, Path={result.UsedPath}");
                return result.Success;
            }
            catch (Exception ex)
            {
                CoraLogger.LogError("打开购买页失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 弹出充值窗口。
        /// </summary>
        private static bool TryLaunchPointsPurchaseWithCoreGate()
        {
            // Every exception from ShowRechargeDialog is swallowed. A result of true only means
            // the call returned without throwing.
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
        /// 通过工具箱打开登录账号页面。
        /// </summary>
        private void OpenCoraClientPrimaryLauncher()
        {
            try
            {
                // The dialog is closed first, so the warning or error boxes below appear with this
                // window already closed. The command argument's NameSpace comes from the string
                // table entry as is.
                CloseWithAction();
                var mainViewModel = (CoraToolBoxView.Current as FrameworkElement)?.DataContext as MainViewModel;
                if (mainViewModel != null)
                {
                    mainViewModel.ToolBtnClickedCommand?.Execute(new Dialogs.NamespaceOption
                    {
                        NameSpace = StringTable.GetString(-533154193)
                    });
                    CoraLogger.LogInfo("已通过工具箱打开登录账号");
                    return;
                }

                CoraLogger.LogWarning("未找到工具箱主视图模型，无法打开登录账号");
                MessageBox.Show("无法打开登录账号，请稍后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CoraLogger.LogError("打开登录账号失败: " + ex.Message);
                MessageBox.Show("打开登录账号失败，请稍后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 启动 CoraClient 程序。
        /// </summary>
        private void OpenCoraClientLoginLauncher()
        {
            try
            {
                // A null, blank or nonexistent path shows a warning instead of trying
                // Process.Start.
                var exePath = ResolveClientExePath();
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    MessageBox.Show("未找到 CoraClient 程序，请确认已正确安装。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                CoraLogger.LogInfo("启动 CoraClient: " + exePath);
                // UseShellExecute lets the shell start the file, and the working directory is set
                // to the executable's own folder.
                Process.Start(new ProcessStartInfo(exePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                });
            }
            catch (Exception ex)
            {
                CoraLogger.LogError("启动 CoraClient 失败: " + ex.Message);
                MessageBox.Show("启动 CoraClient 失败，请稍后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns null when GetRootPath yields null or any step throws; the caller treats null as
        /// "not installed".
        /// </summary>
        private static string ResolveClientExePath()
        {
            try
            {
                var locator = new AssemblyLocator();
                return locator.GetRootPath()?.GetSystemExeFilePath();
            }
            catch (Exception ex)
            {
                CoraLogger.LogDebug("获取 CoraClient 程序路径失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The help link only closes the dialog.
        /// </summary>
        private void OnHelpLinkClick(object sender, RoutedEventArgs e)
        {
            CloseWithAction();
        }

        /// <summary>
        /// Blank URLs are ignored. No token is added, the result is ignored, and exceptions are not
        /// caught here, so they reach the calling click handler.
        /// </summary>
        private static void OpenLink(string url)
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
        /// 键盘事件处理。
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes through the same once-only path as the buttons.
            if (e.Key == Key.Escape)
            {
                CloseWithAction();
            }
        }

        /// <summary>
        /// 标题栏鼠标按下事件。
        /// </summary>
        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws if the left button is no longer down when it runs; such
                    // failures are only logged at debug level.
                    DragMove();
                }
                catch (Exception ex)
                {
                    CoraLogger.LogDebug($"拖动窗口失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 窗口失去焦点时关闭。
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            // Any loss of activation closes the dialog, including activation of a page or window
            // that a button opens.
            CloseWithAction();
        }

        /// <summary>
        /// 关闭窗口（只执行一次）。
        /// </summary>
        private void CloseWithAction()
        {
            // Guards against a second Close call when several close triggers fire together, for
            // example a button click followed by Deactivated.
            if (_actionExecuted)
            {
                return;
            }

            _actionExecuted = true;
            Close();
        }

        /// <summary>
        /// 窗口居中处理。
        /// </summary>
        private void CenterWindowToCdrMainWindow()
        {
            try
            {
                // The owner is set only if none exists yet, so an owner assigned by the caller is
                // kept.
                var hostHandle = CdrServiceLocator.GetCurrentHostHandle();
                if (hostHandle != IntPtr.Zero)
                {
                    var interopHelper = new WindowInteropHelper(this);
                    if (interopHelper.Owner == IntPtr.Zero)
                    {
                        interopHelper.Owner = hostHandle;
                        CoraLogger.LogDebug("已绑定 CDR 主窗口为宿主 owner");
                    }

                    UpdateLayout();
                    if (HostWindowBridge.GetWindowRect(hostHandle, out var hostRect))
                    {
                        var dpiScale = DpiHelper.GetDpiScale(this);
                        // A scale near zero would break the division below, so it is treated as 1.
                        var scaleX = Math.Abs(dpiScale.ScaleX) < 0.001 ? 1d : dpiScale.ScaleX;
                        var scaleY = Math.Abs(dpiScale.ScaleY) < 0.001 ? 1d : dpiScale.ScaleY;
                        var widthDip = GetEffectiveDimension(ActualWidth, Width);
                        var heightDip = GetEffectiveDimension(ActualHeight, Height);
                        // GetWindowRect gives physical pixels; dividing by the DPI scale gives WPF
                        // DIPs. Example: host Left 200, Right 2120 at scale 1.5 gives left 133.3
                        // and width 1280 DIP; a 400 DIP window gets Left = 133.3 + 440 = 573.3.
                        // Max(0) keeps a window larger than the host aligned to the host's left or
                        // top edge.
                        var hostLeftDip = hostRect.Left / scaleX;
                        var hostTopDip = hostRect.Top / scaleY;
                        var hostWidthDip = (hostRect.Right - hostRect.Left) / scaleX;
                        var hostHeightDip = (hostRect.Bottom - hostRect.Top) / scaleY;
                        var targetLeft = hostLeftDip + Math.Max(0d, (hostWidthDip - widthDip) / 2d);
                        var targetTop = hostTopDip + Math.Max(0d, (hostHeightDip - heightDip) / 2d);

                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = targetLeft;
                        Top = targetTop;

                        CoraLogger.LogDebug($"已将提示窗口强制居中到 CDR 主窗口，HostRect=[{hostRect.Left},{hostRect.Top},{hostRect.Right},{hostRect.Bottom}], WindowSize=[{widthDip},{heightDip}], DpiScale={scaleX:F2}x{scaleY:F2}");
                        return;
                    }
                }

                // Reached when there is no host handle or its rectangle cannot be read.
                CoraLogger.LogDebug("未获取到 CDR 主窗口矩形，回退为工作区居中");
                FallbackCenterToWorkArea();
            }
            catch (Exception ex)
            {
                CoraLogger.LogDebug($"计算 CDR 主窗口中心位置失败: {ex.Message}");
                FallbackCenterToWorkArea();
            }
        }

        /// <summary>
        /// Uses the same centring formula over SystemParameters.WorkArea, which is in DIPs and
        /// covers the primary monitor, so no DPI conversion is needed.
        /// </summary>
        private void FallbackCenterToWorkArea()
        {
            UpdateLayout();
            var windowWidth = GetEffectiveDimension(ActualWidth, Width);
            var windowHeight = GetEffectiveDimension(ActualHeight, Height);
            var workArea = SystemParameters.WorkArea;
            var left = workArea.Left + Math.Max(0, (workArea.Width - windowWidth) / 2);
            var top = workArea.Top + Math.Max(0, (workArea.Height - windowHeight) / 2);

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }

        /// <summary>
        /// Prefers the rendered size, then the configured size, then 400. Values at or below 1, and
        /// NaN (as for Auto sizing), count as unset; e.g. ActualWidth 0 with Width NaN gives 400.
        /// </summary>
        private static double GetEffectiveDimension(double actualValue, double configuredValue)
        {
            if (!double.IsNaN(actualValue) && actualValue > 1)
            {
                return actualValue;
            }

            if (!double.IsNaN(configuredValue) && configuredValue > 1)
            {
                return configuredValue;
            }

            return 400d;
        }
    }
}
