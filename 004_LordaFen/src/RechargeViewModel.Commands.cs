/*
 * Drives one recharge from order creation to a final status. LegacyWebCreateOrderAsync posts the
 * chosen package to the order endpoint, opens the returned payment page and starts polling.
 * LegacyWebQueryStatusAsync asks the status endpoint once, and ApplyResolvedPaymentStatus maps the
 * reply onto the bound status properties. StartStatusPolling fires one immediate query, then runs
 * a PollOrderStatusAsync loop that queries every IntervalSeconds until it is cancelled, the
 * payment is cancelled, or a timeout passes. The flags _isCreatingOrder and _isQueryingStatus
 * block re-entry and feed the command state, and StopStatusPolling ends any running loop before a
 * new order or a final state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.ViewModels;

internal sealed partial class RechargeViewModel
{
    #region Commands

    /// <summary>
    /// The guards run in this order: an order already in progress, then login, then a selected
    /// package. Each guard logs and returns without touching the busy flag, so the finally block
    /// below is not reached from them.
    /// </summary>
    private async Task LegacyWebCreateOrderAsync()
    {
        if (_isCreatingOrder)
        {
            CoraLogger.LogDebug("[Legacy支付前端原因] 下单被忽略：前单正在下单中");
            return;
        }
        if (!_currentUser.IsUserLoggedIn())
        {
            CoraLogger.LogWarning("[Legacy支付前端原因] 下单被忽略：当前未登录");
            PointsDialogController.ShowPromptDialog(PromptDialogPayload.CreateLoginRequired("请先登录后再进行充值", false));
            return;
        }

        if (SelectedGoods == null)
        {
            CoraLogger.LogWarning("[Legacy支付前端原因] 下单被忽略：未选择充值套餐");
            SetPageMessage("请先选择充值套餐", RechargeMessageTone.Attention);
            return;
        }

        // The flag is set and command state raised before the first await, so CanCreateOrder turns
        // false while the request runs. StopStatusPolling ends a loop left over from an earlier
        // order before CurrentOrderId is replaced.
        _isCreatingOrder = true;
        NotifyCommandStateChanged();
        StopStatusPolling();
        _isRechargeCompleted = false;
        SetPageMessage("正在创建充值订单...", RechargeMessageTone.Normal);

        try
        {
            CoraLogger.LogInfo($"[Legacy支付前端原因] Creating recharge order | GoodsId={SelectedGoods.Id} | Subject={SelectedGoods.Subject} | Price={SelectedGoods.PriceCents}");

            // Produces a body such as {"goods_id":"<id>"}.
            string requestBody = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["goods_id"] = SelectedGoods.Id
            });
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // raise PropertyChanged there. A proxy failure, a non-2xx reply or an empty body
            // throws and lands in the catch block.
            var createOrderResponse = await SendRechargeProxyRequestAsync(
                RechargeSubmitMethod,
                CreateOrderUrl,
                requestBody).ConfigureAwait(true);

            // Throws when order_id or payment_url is blank, so past this line both values are
            // non-empty and HasCurrentOrder becomes true.
            var createOrderPayload = ParseCreateOrderPayload(createOrderResponse);
            CoraLogger.LogInfo($"[Legacy支付前端原因] Recharge order created | OrderId={createOrderPayload.GetOrderId()} | PaymentLength={createOrderPayload.GetPaymentUrl()?.Length ?? 0} | Price={createOrderPayload.GetPriceCents()}");

            CurrentOrderId = createOrderPayload.GetOrderId();
            HasCurrentOrder = !string.IsNullOrWhiteSpace(CurrentOrderId);
            // Pending makes IsPaymentPending true and CanCreateOrder false, which blocks a second
            // order until the status leaves Pending.
            PaymentStatus = RechargeStatusPending;
            PaymentStatusText = "支付验证与到账过程中请勿关闭程序。如支付后未返回结果页面，可使用浏览器关闭结果页面询问是否继续查询。";
            // The price is formatted by FormatAmount, so for example 1990 cents appears as ¥19.90.
            PaymentStatusDetail = string.Format(CultureInfo.InvariantCulture, StringTable.Get(-533104105), FormatAmount(createOrderPayload.GetPriceCents()));
            TradeStatus = "-";
            // Cleared for each new order, so a cancellation of the previous order does not stop
            // this one from polling.
            _isPaymentCancelled = false;

            SetPageMessage("订单创建成功，正在打开支付页面...", RechargeMessageTone.Accent);
            var paymentBrowserResult = WebPageOpener.Open(new WebPageOpenRequest
            {
                Url = createOrderPayload.GetPaymentUrl(),
                Topmost = true
            });

            // If the page cannot be opened, the status becomes Failure and no polling starts. The
            // finally block still clears the busy flag after this return.
            if (!paymentBrowserResult.Success)
            {
                CoraLogger.LogError($"{OperationLogPrefix} Payment page could not be shown | OrderId={createOrderPayload.GetOrderId()}");
                PaymentStatus = RechargeStatusFailure;
                PaymentStatusText = StringTable.Get(-533103746);
                PaymentStatusDetail = StringTable.Get(-533103791);
                PaymentProgressManager.ShowNotice(createOrderPayload.GetOrderId(), PaymentStatusDetail);
                SetPageMessage(PaymentStatusDetail, RechargeMessageTone.Danger);
                return;
            }

            _currentPaymentUrl = createOrderPayload.GetPaymentUrl();
            _ignoreNextBrowserClosedEvent = false;
            // Only the internal browser returns a window id that OnPaymentBrowserClosed can match.
            // The current dispatcher is kept so that ShowPaymentBrowserClosedPrompt can show its
            // dialog on this thread later.
            if (paymentBrowserResult.UsedPath == WebPageOpenPath.InternalBrowser)
            {
                _hasBoundPaymentWindow = true;
                _currentBrowserWindowId = paymentBrowserResult.BrowserWindowId;
                CoraLogger.LogInfo(StringTable.Get(-533103844) + _currentBrowserWindowId + StringTable.Get(-533103654) + createOrderPayload.GetOrderId());
                _paymentBrowserDispatcher = Dispatcher.CurrentDispatcher;
                StartStatusPolling();
            }
            else
            {
                // An external browser sends no close event this code can match, so only polling
                // tracks the payment.
                _hasBoundPaymentWindow = false;
                _currentBrowserWindowId = null;
                CoraLogger.LogInfo($"[Legacy支付前端原因] Payment page opened through external browser | OrderId={createOrderPayload.GetOrderId()}");
                PaymentProgressManager.ShowCaption(createOrderPayload.GetOrderId(), StringTable.Get(-533103742));
                StartStatusPolling();
            }
        }
        catch (Exception ex)
        {
            // CurrentOrderId here can still hold the previous order's id, or be empty, when the
            // failure happened before it was assigned.
            CoraLogger.LogError($"{OperationLogPrefix} Create order failed | OrderId={CurrentOrderId ?? string.Empty} | Message={ex.Message}");
            PaymentStatus = RechargeStatusFailure;
            PaymentStatusText = StringTable.Get(-533103602);
            PaymentStatusDetail = ex.Message;
            PaymentProgressManager.ShowNotice(CurrentOrderId, ex.Message);
            SetPageMessage(ex.Message, RechargeMessageTone.Danger);
        }
        finally
        {
            _isCreatingOrder = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// fromUser is false when QueryStatusCommand calls this method, and true when the polling paths
    /// call it. With false, progress and error messages are shown; with true, errors are only
    /// logged.
    /// </summary>
    private async Task LegacyWebQueryStatusAsync(bool fromUser)
    {
        // Returns early when a query is already running or there is no order, logging which of the
        // two cases applied.
        if (_isQueryingStatus || string.IsNullOrWhiteSpace(CurrentOrderId))
        {
            if (_isQueryingStatus)
            {
                CoraLogger.LogDebug(StringTable.Get(-533103306) + CurrentOrderId);
            }
            else
            {
                CoraLogger.LogDebug(StringTable.Get(-533103121));
            }
            return;
        }

        // Once the payment is cancelled, polling calls stop querying. Command calls still go
        // through.
        if (fromUser && _isPaymentCancelled)
        {
            CoraLogger.LogWarning(StringTable.Get(-533103216) + CurrentOrderId);
            return;
        }

        _isQueryingStatus = true;
        NotifyCommandStateChanged();
        CoraLogger.LogInfo(string.Format(StringTable.Get(-533103028), fromUser, CurrentOrderId, PaymentStatus, TradeStatus));
        // Only command-driven queries update the page message and the progress window before the
        // request is sent.
        if (!fromUser)
        {
            SetPageMessage(StringTable.Get(-533102887), RechargeMessageTone.Normal);
            PaymentProgressManager.ShowSupport(CurrentOrderId, StringTable.Get(-533102924));
        }

        try
        {
            string requestBody = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["order_id"] = CurrentOrderId
            });
            var response = await SendRechargeProxyRequestAsync(
                RechargeSubmitMethod,
                QueryStatusUrl,
                requestBody).ConfigureAwait(true);

            var statusPayload = ParseOrderStatusPayload(response);
            CoraLogger.LogInfo(string.Format(StringTable.Get(-533102744), CurrentOrderId, statusPayload.GetPaymentStatus() ?? "<null>", statusPayload.GetTradeStatus() ?? "<null>", fromUser));
            // fromUser is passed on so that a non-success result does not show a notice again
            // after the user has cancelled.
            ApplyResolvedPaymentStatus(statusPayload, fromUser);
        }
        catch (Exception ex)
        {
            CoraLogger.LogError(string.Format(StringTable.Get(-533102604), CurrentOrderId, fromUser, ex.Message));
            // Polling failures are only logged, so a passing network error does not replace the
            // page message every tick. The next tick simply tries again.
            if (!fromUser)
            {
                PaymentStatusDetail = ex.Message;
                PaymentProgressManager.ShowNotice(CurrentOrderId, ex.Message);
                SetPageMessage(ex.Message, RechargeMessageTone.Danger);
            }
        }
        finally
        {
            // Cleared on every path, which lets PollOrderStatusAsync stop skipping ticks.
            _isQueryingStatus = false;
            NotifyCommandStateChanged();
        }
    }

    #endregion

    #region Resquest and Response

    /// <summary>
    /// Sorts the reply into three branches: Success, Pending, and anything else, which is treated
    /// as Failure. A blank status first becomes Failure. Status values are compared with ==, which
    /// for strings is an ordinal value comparison.
    /// </summary>
    private void ApplyResolvedPaymentStatus(PaymentResult statusPayload, bool fromUser)
    {
        PaymentStatus = string.IsNullOrWhiteSpace(statusPayload.GetPaymentStatus())
            ? RechargeStatusFailure
            : statusPayload.GetPaymentStatus();
        TradeStatus = statusPayload.GetTradeStatus() ?? string.Empty;
        CoraLogger.LogInfo($"[Legacy支付前端原因] Status query result | OrderId={CurrentOrderId} | PaymentStatus={PaymentStatus} | TradeStatus={TradeStatus} | FromPaymentWindowClosed={fromUser}");

        // The snapshot fixes which branch runs, even though PaymentStatus is overwritten later in
        // the failure branch.
        string paymentStatusSnapshot = PaymentStatus;
        if (paymentStatusSnapshot == RechargeStatusSuccess)
        {
            // On success, polling stops and the recharge is marked complete, which lets
            // OnProgressClosing close the progress window without a prompt. The session refresh
            // and CloseBrowserAsync are started here but not awaited.
            StopStatusPolling();
            _isRechargeCompleted = true;
            PaymentStatusText = "充值到账成功。";
            PaymentStatusDetail = string.IsNullOrWhiteSpace(TradeStatus)
                ? StringTable.Get(-533104961)
                : TradeStatusPrefix + TradeStatus;
            PaymentProgressManager.ShowStatus(CurrentOrderId, string.IsNullOrWhiteSpace(TradeStatus)
                ? "充值到账成功。"
                : StringTable.Get(-533105008) + TradeStatus);
            SetPageMessage("充值已到账", RechargeMessageTone.Success);
            _currentUser.RefreshSessionAsync();
            _notificationHub.RaiseMessage(RechargeResultKind.RechargeSucceeded);
            CloseBrowserAsync();
            CoraLogger.LogInfo($"{OperationLogPrefix} Recharge succeeded | OrderId={CurrentOrderId} | TradeStatus={TradeStatus}");
            return;
        }

        // Pending leaves the polling loop running, so the next tick queries again.
        if (paymentStatusSnapshot == RechargeStatusPending)
        {
            PaymentStatusText = "支付有效期为30分钟，支付后请勿关闭程序。";
            PaymentStatusDetail = string.IsNullOrWhiteSpace(TradeStatus)
                ? StringTable.Get(-533104661)
                : TradeStatusPrefix + TradeStatus;
            SetPageMessage("支付结果正在等待中", RechargeMessageTone.Attention);
            CoraLogger.LogInfo($"{OperationLogPrefix} Recharge still pending | OrderId={CurrentOrderId} | TradeStatus={TradeStatus}");
            return;
        }

        // Any other value, including a status string this code does not recognise, is stored as
        // Failure, and polling stops.
        StopStatusPolling();
        PaymentStatus = RechargeStatusFailure;
        PaymentStatusText = "充值未完成，请检查订单状态或继续支付。";
        PaymentStatusDetail = string.IsNullOrWhiteSpace(TradeStatus)
            ? StringTable.Get(-533133237)
            : TradeStatusPrefix + TradeStatus;
        // The notice is skipped only when both conditions hold: the call came from polling and the
        // user had cancelled the payment.
        if (!fromUser || !_isPaymentCancelled)
        {
            PaymentProgressManager.ShowNotice(CurrentOrderId, string.IsNullOrWhiteSpace(TradeStatus)
                ? StringTable.Get(-533133309)
                : StringTable.Get(-533133278) + TradeStatus);
        }
        SetPageMessage(StringTable.Get(-533133102), RechargeMessageTone.Danger);
        CoraLogger.LogWarning($"{OperationLogPrefix} Recharge ended with non-success status | OrderId={CurrentOrderId} | PaymentStatus={statusPayload.GetPaymentStatus() ?? "<null>"} | TradeStatus={TradeStatus}");
    }

    /// <summary>
    /// Does nothing once the payment is cancelled. Otherwise it cancels and replaces any previous
    /// token source, which ends the old loop, and restarts the 5-minute clock. Both started tasks
    /// run without being awaited.
    /// </summary>
    private void StartStatusPolling()
    {
        if (_isPaymentCancelled)
        {
            CoraLogger.LogWarning(StringTable.Get(-533132973) + CurrentOrderId);
            return;
        }

        _statusPollingCancellationTokenSource?.Cancel();
        _statusPollingCancellationTokenSource?.Dispose();
        _statusPollingStartedUtc = DateTime.UtcNow;
        _statusPollingCancellationTokenSource = new CancellationTokenSource();
        CoraLogger.LogInfo($"{OperationLogPrefix} Poll scheduled | OrderId={CurrentOrderId} | Interval={IntervalSeconds}s | Timeout={StatusPollingTimeout.TotalMinutes} minutes");
        // This immediate query means the first result does not have to wait for the loop's first
        // 3-second delay.
        _ = LegacyWebQueryStatusAsync(true);
        _ = PollOrderStatusAsync(_statusPollingCancellationTokenSource.Token);
    }

    /// <summary>
    /// Resets both timeout clocks and leaves browser-close mode, then cancels and disposes the
    /// token source. With no active source, it only resets these fields.
    /// </summary>
    private void StopStatusPolling()
    {
        bool hadCancellationTokenSource = _statusPollingCancellationTokenSource != null;
        CoraLogger.LogInfo(string.Format(StringTable.Get(-533132860), CurrentOrderId, PaymentStatus, TradeStatus, hadCancellationTokenSource, _isBrowserClosePolling));
        _statusPollingStartedUtc = default(DateTime);
        _isBrowserClosePolling = false;
        _browserClosePollingStartedUtc = default(DateTime);
        if (_statusPollingCancellationTokenSource != null)
        {
            _statusPollingCancellationTokenSource.Cancel();
            _statusPollingCancellationTokenSource.Dispose();
            _statusPollingCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Each tick waits IntervalSeconds, then skips if a query is still running, stops if the
    /// payment is cancelled, checks the active timeout, and finally awaits one query, so at most
    /// one query runs per tick.
    /// </summary>
    private async Task PollOrderStatusAsync(CancellationToken cancellationToken)
    {
        CoraLogger.LogInfo(string.Format(StringTable.Get(-533102679), CurrentOrderId, IntervalSeconds));
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancelling during the delay throws TaskCanceledException, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), cancellationToken).ConfigureAwait(true);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A query already in flight, for example one started from the command, skips this tick
            // before the timeout is checked.
            if (_isQueryingStatus)
            {
                continue;
            }

            if (_isPaymentCancelled)
            {
                CoraLogger.LogWarning(StringTable.Get(-533106579) + CurrentOrderId);
                StopStatusPolling();
                break;
            }

            // Browser-close mode allows 15 s from _browserClosePollingStartedUtc; normal mode
            // allows 5 minutes from _statusPollingStartedUtc. At 3-second intervals that gives
            // about 5 queries in browser-close mode and about 100 in normal mode.
            TimeSpan activeTimeout = _isBrowserClosePolling ? BrowserCloseStatusPollingTimeout : StatusPollingTimeout;
            DateTime pollingStartedUtc = _isBrowserClosePolling ? _browserClosePollingStartedUtc : _statusPollingStartedUtc;
            // A default start time, as left behind by StopStatusPolling, turns the timeout check
            // off.
            if (pollingStartedUtc != default(DateTime) && DateTime.UtcNow - pollingStartedUtc >= activeTimeout)
            {
                bool wasBrowserClosePolling = _isBrowserClosePolling;
                CoraLogger.LogWarning(string.Format(StringTable.Get(-533106657), CurrentOrderId, _isBrowserClosePolling, (DateTime.UtcNow - pollingStartedUtc).TotalSeconds));
                // If the order is still Pending at the timeout, the user sees the browser-close
                // prompt or the normal-timeout notice, depending on the mode. Any other status
                // simply stops polling.
                if (PaymentStatus == RechargeStatusPending)
                {
                    if (wasBrowserClosePolling)
                    {
                        StopStatusPolling();
                        PaymentProgressManager.ShowPrompt(CurrentOrderId, StringTable.Get(-533106527));
                        PaymentStatusDetail = StringTable.Get(-533106330);
                        SetPageMessage(StringTable.Get(-533106330), RechargeMessageTone.Attention);
                    }
                    else
                    {
                        StopStatusPolling();
                        PaymentStatusDetail = StringTable.Get(-533106383);
                        PaymentProgressManager.ShowNotice(CurrentOrderId, StringTable.Get(-533106418));
                        SetPageMessage(StringTable.Get(-533106249), RechargeMessageTone.Attention);
                    }
                }
                else
                {
                    StopStatusPolling();
                }
                break;
            }

            await LegacyWebQueryStatusAsync(true).ConfigureAwait(true);
        }

        CoraLogger.LogInfo(string.Format(StringTable.Get(-533106274), CurrentOrderId, PaymentStatus, TradeStatus, cancellationToken.IsCancellationRequested));
    }

    #endregion
}
