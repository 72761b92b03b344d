/*
 * Implements IBrowserService by forwarding calls to the BrowserWindowManager given at
 * construction. OpenBrowser copies a WebPageOpenRequest onto a WindowOptions, calls OpenWindow and
 * turns the OperationResult into a WebPageOpenResult. CloseBrowser passes a window id to
 * CloseWindow. The manager reference is the adapter's only state.
 */
using LordaFen.Bridge;
using LordaFen.Services;
using SilverUtil;
using System;
using System.Windows;

/// <summary>
/// 嵌入頁面內建瀏覽器的交互服務實作。
/// </summary>
sealed class BrowserServiceAdapter : IBrowserService
{
    readonly BrowserWindowManager shell;

    public BrowserServiceAdapter(BrowserWindowManager shell)
    {
        // A null manager is rejected here, so later calls use shell without checking it.
        this.shell = shell ?? throw new ArgumentNullException(nameof(shell));
    }

    /// <summary>嘗試開啟內建瀏覽器。</summary>
    public WebPageOpenResult OpenBrowser(WebPageOpenRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // Each request field is copied through a fixed setter, so any new request field needs its
        // own line here.
        var namedRequest = new WindowOptions();
        namedRequest.SetFirstText(request.Url);
        namedRequest.SetSecondText(request.OwnerHwnd);
        namedRequest.SetFirstNumber(request.OffsetX);
        namedRequest.SetSecondNumber(request.OffsetY);
        namedRequest.Width = request.Width;
        namedRequest.Height = request.Height;
        namedRequest.Title = request.Title;
        namedRequest.State = request.State;
        namedRequest.SetCompact(request.Topmost);
        namedRequest.SetResizable(request.Resizable);
        namedRequest.SetPinned(request.ShowNavigationButtons);
        namedRequest.SetModal(request.Activate);
        namedRequest.SetDocked(request.CenterOnOwner);
        namedRequest.SetCollapsed(request.AppendToken);
        namedRequest.SetLayout(request.TokenQueryKey);
        namedRequest.SetOrder(request.TokenTtlSeconds);

        OperationResult opened = shell.OpenWindow(namedRequest);
        if (opened.IsSuccessful())
        {
            // On success, the manager's detail string becomes the window id that callers later
            // pass to CloseBrowser.
            return new WebPageOpenResult
            {
                Success = true,
                BrowserWindowId = opened.GetDetail(),
                UsedPath = WebPageOpenPath.InternalBrowser,
            };
        }

        // When opening fails, a Url equal to XLang.D's value for the fallback text, ignoring case,
        // still counts as success, but with no window id.
        if (string.Equals(request.Url, XLang.D(WebPagePolicy.FallbackUrlTextBase64), StringComparison.OrdinalIgnoreCase))
        {
            return new WebPageOpenResult { Success = true, UsedPath = WebPageOpenPath.InternalBrowser };
        }

        // A failure message equal to the rejected-URL value gives a failed result that carries
        // that message and no path.
        if (string.Equals(opened.Message, XLang.D(WebPagePolicy.RejectedUrlTextBase64), StringComparison.OrdinalIgnoreCase))
        {
            return new WebPageOpenResult { Success = false, Message = opened.Message, UsedPath = WebPageOpenPath.None };
        }

        // Any other failure returns null instead of a result object, so callers must handle null.
        return null;
    }

    /// <summary>按 windowId 關閉繫結於該識別鍵的內建瀏覽器。</summary>
    public bool CloseBrowser(string windowId)
    {
        // Null, empty or whitespace ids return false without calling the manager.
        if (string.IsNullOrWhiteSpace(windowId)) return false;
        return shell.CloseWindow(windowId);
    }
}
