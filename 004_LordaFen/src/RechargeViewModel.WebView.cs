/*
 * Manages the payment browser window. A close event is matched to the bound window, and if the
 * order is still pending, polling stops and a modal dialog on the captured dispatcher lets the
 * user reopen the page or keep waiting. Reopening restarts polling against the new window, while
 * waiting switches the loop into 15-second browser-close mode. After a success, CloseBrowserAsync
 * closes the window itself and sets _ignoreNextBrowserClosedEvent so that this close brings up no
 * dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.Views;

internal sealed partial class RechargeViewModel
{
    #region WebView

    private void OpenRechargeResultPage()
    {
        if (string.IsNullOrWhiteSpace(CurrentOrderId))
        {
            return;
        }

        var url = ResolveResultPageUrl(CurrentOrderId);
        OpenWebPage(url);
    }

    /// <summary>
    /// Ignores the event unless an internal browser window is bound and its id matches, ignoring
    /// case. The id is cleared on the first matching event, so later repeats of the same event are
    /// dropped.
    /// </summary>
    private void OnPaymentBrowserClosed(object sender, BrowserClosedEventArgs args)
    {
        if (!_hasBoundPaymentWindow || string.IsNullOrWhiteSpace(_currentBrowserWindowId))
        {
            return;
        }

        if (!string.Equals(args.BrowserWindowId, _currentBrowserWindowId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CoraLogger.LogInfo(StringTable.Get(-533132497) + args.BrowserWindowId + StringTable.Get(-533132551) + PaymentStatus);
        _currentBrowserWindowId = null;

        if (_ignoreNextBrowserClosedEvent)
        {
            return;
        }

        // Only a pending order reacts. After a success or failure, the close is just logged.
        if (PaymentStatus == RechargeStatusPending)
        {
            StopStatusPolling();
            ShowPaymentBrowserClosedPrompt();
        }
    }

    /// <summary>
    /// With no captured dispatcher, or when already on its thread, the window is shown directly.
    /// Otherwise Invoke blocks the caller until the dialog closes.
    /// </summary>
    private void ShowPaymentBrowserClosedPrompt()
    {
        var dispatcher = _paymentBrowserDispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ShowPaymentBrowserClosedWindow();
            return;
        }

        dispatcher.Invoke(new Action(ShowPaymentBrowserClosedWindow));
    }

    /// <summary>
    /// ShowDialog is modal, and ReopenRequested chooses between reopening the page and waiting for
    /// the payment.
    /// </summary>
    private void ShowPaymentBrowserClosedWindow()
    {
        var closedWindow = new PaymentBrowserClosedWindow();
        closedWindow.ShowDialog();
        if (closedWindow.ReopenRequested)
        {
            ReopenPaymentPage();
            return;
        }

        ContinueWaitingAfterBrowserClosed();
    }

    /// <summary>
    /// Reuses the URL stored when the order was created. If opening fails, an error box appears and
    /// polling stays stopped. Exceptions are only logged.
    /// </summary>
    private void ReopenPaymentPage()
    {
        try
        {
            string paymentUrl = _currentPaymentUrl;
            if (string.IsNullOrWhiteSpace(paymentUrl))
            {
                CoraLogger.LogWarning(StringTable.Get(-533132529));
                return;
            }

            CoraLogger.LogInfo(StringTable.Get(-533132342) + CurrentOrderId);
            var paymentBrowserResult = WebPageOpener.Open(new WebPageOpenRequest
            {
                Url = paymentUrl,
                Topmost = true
            });
            if (!paymentBrowserResult.Success)
            {
                MessageBox.Show(StringTable.Get(-533132386), StringTable.Get(-533115160), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (paymentBrowserResult.UsedPath == WebPageOpenPath.InternalBrowser)
            {
                _hasBoundPaymentWindow = true;
                _currentBrowserWindowId = paymentBrowserResult.BrowserWindowId;
                _ignoreNextBrowserClosedEvent = false;
            }
            else
            {
                _hasBoundPaymentWindow = false;
                _currentBrowserWindowId = null;
            }

            // The earlier close event already called StopStatusPolling, so this restarts polling
            // in normal 5-minute mode.
            StartStatusPolling();
            CoraLogger.LogInfo(StringTable.Get(-533132167) + _currentBrowserWindowId);
        }
        catch (Exception ex)
        {
            CoraLogger.LogError(StringTable.Get(-533132238) + ex.Message);
        }
    }

    /// <summary>
    /// The mode and its start time are set before StartStatusPolling, which does not change them.
    /// The loop then times out 15 s later unless a final status arrives first.
    /// </summary>
    private void ContinueWaitingAfterBrowserClosed()
    {
        CoraLogger.LogInfo(StringTable.Get(-533132266) + CurrentOrderId);
        _isBrowserClosePolling = true;
        _browserClosePollingStartedUtc = DateTime.UtcNow;
        PaymentProgressManager.ShowSupport(CurrentOrderId, StringTable.Get(-533132033));
        StartStatusPolling();
    }

    /// <summary>
    /// Takes a snapshot of the window id and binding before the 1.5 s delay. The ignore flag is set
    /// before closing so the close event it triggers returns early. The current id is cleared only
    /// if it still refers to the same window.
    /// </summary>
    private async Task CloseBrowserAsync()
    {
        string browserWindowId = _currentBrowserWindowId;
        bool hasBoundPaymentWindow = _hasBoundPaymentWindow;
        await Task.Delay(1500).ConfigureAwait(true);
        if (!hasBoundPaymentWindow || string.IsNullOrWhiteSpace(browserWindowId))
        {
            return;
        }

        _ignoreNextBrowserClosedEvent = true;
        CoraLogger.LogInfo(StringTable.Get(-533104536) + browserWindowId);
        try
        {
            LordaFen.AttachBridge.Services.Browser?.CloseBrowser(browserWindowId);
        }
        catch (Exception ex)
        {
            CoraLogger.LogWarning(StringTable.Get(-533104585) + ex.Message);
        }

        if (string.Equals(_currentBrowserWindowId, browserWindowId, StringComparison.OrdinalIgnoreCase))
        {
            _currentBrowserWindowId = null;
        }
    }

    /// <summary>
    /// Returns false for a blank URL; otherwise it reports whether WebPageOpener succeeded, with
    /// default options.
    /// </summary>
    private bool OpenWebPage(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return WebPageOpener.Open(new WebPageOpenRequest { Url = url }).Success;
    }

    #endregion
}
