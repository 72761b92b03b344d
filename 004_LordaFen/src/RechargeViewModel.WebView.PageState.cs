/*
 * Reacts to the progress-window events registered in the constructor. Closing asks for
 * confirmation only while an order is being actively polled, and a confirmed close marks the
 * payment cancelled, stops polling and clears the pending order. Closed always stops polling and,
 * after browser-close waiting on a still-pending order, leaves an attention message.
 */
using System;
using System.Windows;
using DrareriaShared.UI.Controls;
using LordaFen.ViewModels;

internal sealed partial class RechargeViewModel
{
    #region Page State

    /// <summary>
    /// Closes without a prompt when the recharge is complete, when it is pending with no polling
    /// loop, while in browser-close waiting, or after a failure. Otherwise it asks Yes/No with No
    /// as the default, and any answer other than Yes cancels the close.
    /// </summary>
    private void OnProgressClosing(object sender, CancelEventArgs2 e)
    {
        if (_isRechargeCompleted)
        {
            return;
        }

        if (PaymentStatus == RechargeStatusPending && _statusPollingCancellationTokenSource == null)
        {
            return;
        }

        if (_isBrowserClosePolling)
        {
            return;
        }

        if (PaymentStatus == RechargeStatusFailure)
        {
            return;
        }

        if (MessageBox.Show(StringTable.Get(-533105193), StringTable.Get(-533105248), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.SetCancelled(true);
            return;
        }

        // The flag is set first so that StartStatusPolling and the polling loop both refuse to
        // continue for this order.
        _isPaymentCancelled = true;
        StopStatusPolling();
        CancelPendingPayment();
    }

    /// <summary>
    /// Browser-close mode is captured before StopStatusPolling resets it.
    /// </summary>
    private void OnProgressClosed(object sender, EventArgs e)
    {
        bool wasBrowserClosePolling = _isBrowserClosePolling;
        StopStatusPolling();
        if (wasBrowserClosePolling && PaymentStatus == RechargeStatusPending)
        {
            PaymentStatusDetail = StringTable.Get(-533105259);
            SetPageMessage(StringTable.Get(-533106330), RechargeMessageTone.Attention);
        }
    }

    /// <summary>
    /// Only a pending order is cleared. Resetting to None re-enables CanCreateOrder, and clearing
    /// the id sets HasCurrentOrder and CanOpenResultPage to false.
    /// </summary>
    private void CancelPendingPayment()
    {
        if (!IsPaymentPending)
        {
            CoraLogger.LogDebug(StringTable.Get(-533132712) + CurrentOrderId + StringTable.Get(-533132551) + PaymentStatus);
            return;
        }

        CoraLogger.LogWarning(StringTable.Get(-533132590) + CurrentOrderId);
        PaymentStatus = RechargeStatusNone;
        PaymentStatusText = StringTable.Get(-533132667);
        PaymentStatusDetail = StringTable.Get(-533132434);
        TradeStatus = string.Empty;
        CurrentOrderId = string.Empty;
        HasCurrentOrder = false;
        SetPageMessage(StringTable.Get(-533132667), RechargeMessageTone.Attention);
    }

    private void OnSupportRequested(object sender, EventArgs e)
    {
        new SupportContactDialog().ShowDialog();
    }

    #endregion
}
