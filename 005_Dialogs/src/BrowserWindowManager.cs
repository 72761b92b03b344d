/*
 * Opens browser windows on the WPF UI thread, keeps each open one in a registry under a fresh
 * GUID, and tells subscribers when one closes. OpenWindow checks the request and resolves the URL.
 * It then works out a position in device-independent units, relative to an optional parent window
 * given as a handle string, and runs CreateWindow through the application dispatcher. CreateWindow
 * registers the window and hooks its Closed event, which removes the entry and raises the close
 * notification. CloseWindow removes the entry first and then closes the window, so both paths end
 * in that same handler.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using LordaFen.Bridge;
using Dialogs;
using SilverUtil.Configuration;

/// <summary>
/// WebView2 窗口创建器。
/// 创建 BrowserWindow 并显示，生成窗口 ID 并维护活跃窗口注册表，
/// 窗口关闭时通知订阅者。
/// </summary>
internal sealed class BrowserWindowManager
{
    /// <summary>
    /// Backing delegate for close notifications; only AddBrowserClosed and RemoveBrowserClosed
    /// change it, and _OnBrowserClosed reads it.
    /// </summary>
    private EventHandler<BrowserClosedEventArgs> _browserClosed;

    /// <summary>
    /// Fills the window's bounds in screen pixels, not DIPs, which is why OpenWindow divides them
    /// by the DPI scale.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out WindowRect lpRect);

    /// <summary>
    /// Field order and sequential layout must match the Win32 RECT, since the marshaller copies the
    /// four ints by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returns the window's DPI; 96 means 100% scaling, the base OpenWindow divides by.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
    /// <summary>活跃浏览窗口注册表，键为窗口 ID</summary>
    private readonly ConcurrentDictionary<string, BrowserWindow> _browsers
        = new ConcurrentDictionary<string, BrowserWindow>(StringComparer.OrdinalIgnoreCase);

    public void AddBrowserClosed(EventHandler<BrowserClosedEventArgs> handler)
    {
        // Lock-free add: it combines the handler onto a snapshot and publishes the result with
        // CompareExchange. If another thread replaced the delegate in between, it retries with the
        // value CompareExchange returned, so no concurrent subscription is lost.
        EventHandler<BrowserClosedEventArgs> current = _browserClosed;
        EventHandler<BrowserClosedEventArgs> previous;
        do
        {
            previous = current;
            var combined = (EventHandler<BrowserClosedEventArgs>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref _browserClosed, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Mirrors AddBrowserClosed using Delegate.Remove; removing a handler that was never added
    /// leaves the delegate unchanged.
    /// </summary>
    public void RemoveBrowserClosed(EventHandler<BrowserClosedEventArgs> handler)
    {
        EventHandler<BrowserClosedEventArgs> current = _browserClosed;
        EventHandler<BrowserClosedEventArgs> previous;
        do
        {
            previous = current;
            var remaining = (EventHandler<BrowserClosedEventArgs>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref _browserClosed, remaining, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// 创建 WebView2 浏览窗口。
    /// </summary>
    /// <param name="request">窗口创建请求</param>
    /// <returns>操作结果，data 为窗口 ID</returns>
    public OperationResult OpenWindow(WindowOptions request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.GetFirstText()))
        {
            return OperationResult.CreateFailure("URL 不能为空");
        }

        // "about:blank" reports success with null data and opens nothing, so callers get no window
        // ID for it.
        if (string.Equals(request.GetFirstText(), "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.CreateSuccess(null);
        }

        string resolvedUrl = ResolveUrl(request.GetFirstText());
        // The "D" format gives a hyphenated 36-character ID; the registry compares keys ignoring
        // case, so callers may pass it in any letter case.
        string windowId = Guid.NewGuid().ToString("D");

        IntPtr parentHandle = IntPtr.Zero;
        // The parent is an optional integer handle in invariant format; text that doesn't parse
        // means no parent and absolute positioning.
        if (!string.IsNullOrWhiteSpace(request.GetSecondText()) &&
            long.TryParse(request.GetSecondText().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedHandle))
        {
            parentHandle = (IntPtr)parsedHandle;
        }

        // The default size of 1000 by 700 is in DIPs, the same unit the position is converted to.
        double width = request.Width.GetValueOrDefault(1000);
        double height = request.Height.GetValueOrDefault(700);
        double x;
        double y;

        if (parentHandle != IntPtr.Zero)
        {
            GetWindowRect(parentHandle, out WindowRect rect);
            int parentPixelWidth = rect.Right - rect.Left;
            int parentPixelHeight = rect.Bottom - rect.Top;
            // Scale factor from DPI; for example, 144 DPI gives 1.5.
            double dip = GetDpiForWindow(parentHandle) / 96.0;

            // 转 DIP
            double parentDipX = rect.Left / dip;
            double parentDipY = rect.Top / dip;
            double parentDipWidth = parentPixelWidth / dip;
            double parentDipHeight = parentPixelHeight / dip;

            // Docked centres the window on the parent. At scale 1.5, a parent at Left 300 px that
            // is 1500 px wide becomes 200 and 1000 DIPs, so a 600-wide window gets x = 200 + (1000
            // − 600) / 2 = 400.
            if (request.GetDocked())
            {
                x = parentDipX + (parentDipWidth - width) / 2.0;
                y = parentDipY + (parentDipHeight - height) / 2.0;
            }
            else
            {
                // Otherwise the two numbers are offsets from the parent's top-left corner, each
                // defaulting to 100 DIPs.
                x = parentDipX + request.GetFirstNumber().GetValueOrDefault(100);
                y = parentDipY + request.GetSecondNumber().GetValueOrDefault(100);
            }
        }
        else
        {
            // Without a parent, the same numbers are absolute screen positions in DIPs.
            x = request.GetFirstNumber().GetValueOrDefault(100);
            y = request.GetSecondNumber().GetValueOrDefault(100);
        }

        var title = request.Title;
        var state = request.State ?? ResourceStrings.fqv(-1226150658);
        // These four flags reach BrowserWindow by position, so this order must match its
        // constructor's parameters.
        var allowResize = request.GetPinned();
        var allowMinimize = request.GetCompact();
        var allowMaximize = request.GetResizable();
        var activateOnShow = request.GetModal();

        Func<OperationResult> showAction = () => CreateWindow(windowId, resolvedUrl, parentHandle, x, y,
            width, height, title, allowResize, allowMinimize, allowMaximize, state, activateOnShow);

        // 在 UI 线程上创建窗口
        OperationResult result;
        // Dispatcher.Invoke blocks the caller until CreateWindow finishes on the UI thread, so the
        // result comes back synchronously either way; a call already on that thread runs the
        // action directly.
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            result = showAction();
        }
        else
        {
            result = System.Windows.Application.Current.Dispatcher.Invoke(showAction);
        }

        return result;

    }

    /// <summary>
    /// Absolute URIs, which include rooted Windows paths parsed as file URIs, pass through
    /// unchanged; anything else goes to DrareriaEnvironment.Combine.
    /// </summary>
    private static string ResolveUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        // 绝对 URL → 按原样返回
        if (Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return url;
        }

        // 相对路径 → 拼接 ApplicationPath
        return DrareriaEnvironment.Combine(url);
    }

    private OperationResult CreateWindow(string windowId, string url, IntPtr parentHandle,
        double x, double y, double width, double height, string title,
        bool allowResize, bool allowMinimize, bool allowMaximize, string state, bool activateOnShow)
    {
        try
        {
            BrowserWindow window = new BrowserWindow(windowId, url, parentHandle, x, y,
                width, height, title, allowResize, allowMinimize, allowMaximize, state, activateOnShow);

            // 订阅关闭事件，从注册表中移除
            EventHandler closedHandler = null;
            // Declared before it is assigned so the lambda can unsubscribe itself. It removes the
            // registry entry, which does nothing if CloseWindow already removed it, and raises the
            // notification.
            closedHandler = (s, e) =>
            {
                window.Closed -= closedHandler;
                _browsers.TryRemove(windowId, out _);
                _OnBrowserClosed(windowId, url, title);
            };
            // Hooked before Show, so a close at any point after the window appears still cleans
            // up.
            window.Closed += closedHandler;

            _browsers[windowId] = window;

            window.Show();

            if (activateOnShow)
            {
                window.Activate();
            }

            return OperationResult.CreateSuccess(windowId);
        }
        catch (Exception ex)
        {
            // Any exception from construction, Show or Activate becomes a failure result carrying
            // its message instead of escaping through Dispatcher.Invoke.
            return OperationResult.CreateFailure("窗口创建失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 强制关闭指定窗口。
    /// </summary>
    /// <param name="windowId">窗口 ID</param>
    /// <returns>true 表示已关闭</returns>
    public bool CloseWindow(string windowId)
    {
        // Blank IDs, and IDs not in the registry (compared ignoring case), return false without
        // touching any window.
        if (string.IsNullOrWhiteSpace(windowId))
        {
            return false;
        }

        // Removing before closing means a second call for the same ID returns false; the window's
        // own Closed handler still raises the notification.
        if (_browsers.TryRemove(windowId, out BrowserWindow window))
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                window.Close();
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => window.Close());
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// 触发浏览窗口关闭通知。
    /// </summary>
    private void _OnBrowserClosed(string windowId, string url, string title)
    {
        try
        {
            // The ?. reads the field once, so a concurrent unsubscribe cannot null it mid-call. A
            // null URL or title becomes empty. A throwing subscriber is swallowed here, and later
            // subscribers in the list are then not called for that close.
            _browserClosed?.Invoke(this, new BrowserClosedEventArgs { BrowserWindowId = windowId, Url = url ?? string.Empty, Title = title ?? string.Empty });
        }
        catch { }
    }
}
