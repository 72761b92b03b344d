/*
 * Holds the shared constants and small helpers that the other partial files use. The four status
 * constants are compared by value across the class; after ApplyResolvedPaymentStatus or
 * CancelPendingPayment, PaymentStatus holds one of them. NotifyCommandStateChanged must follow any
 * change to a busy flag, because those flags are plain fields with no setter of their own.
 */
using System.Windows.Media;
using LordaFen.ViewModels;

internal sealed partial class RechargeViewModel
{
    private const string OperationLogPrefix = "[Legacy支付前端原因]";
    private const string LoadingGoodsMessage = "正在加载充值套餐...";
    /// <summary>
    /// Seconds between polls, used both for the delay in PollOrderStatusAsync and in its log line.
    /// </summary>
    private const int IntervalSeconds = 3;

    private static readonly string RechargeStatusSuccess = StringTable.Get(-533105610);
    private static readonly string RechargeStatusPending = StringTable.Get(-533175682);
    private static readonly string RechargeStatusFailure = StringTable.Get(-533175788);
    private static readonly string RechargeStatusNone = StringTable.Get(-533105944);
    private static readonly string TradeStatusPrefix = StringTable.Get(-533104950);
    private static readonly string RechargeGetGoodsMethod = StringTable.Get(-533182930);
    private static readonly string RechargeSubmitMethod = StringTable.Get(-533177776);
    private static readonly string RechargeContentType = StringTable.Get(-533177816);
    private static readonly string GoodsListUrl = StringTable.Get(-533103422);
    private static readonly string CreateOrderUrl = StringTable.Get(-533104198);
    private static readonly string QueryStatusUrl = StringTable.Get(-533102968);
    private static readonly string ResultPagePath = StringTable.Get(-533131876);

    #region State

    /// <summary>
    /// Raises the three properties derived from the busy flags, so bound buttons enable or disable.
    /// </summary>
    private void NotifyCommandStateChanged()
    {
        RaisePropertyChanged(() => IsBusy);
        RaisePropertyChanged(() => CanCreateOrder);
        RaisePropertyChanged(() => CanQueryStatus);
    }

    /// <summary>
    /// A null message is stored as an empty string, so PageMessage is never null.
    /// </summary>
    private void SetPageMessage(string message, RechargeMessageTone tone)
    {
        PageMessage = message ?? string.Empty;
        PageMessageTone = tone;
    }

    /// <summary>
    /// Parses a color string such as "#FF12B76A" into a brush. A new brush is created on every
    /// call.
    /// </summary>
    private static SolidColorBrush CreateBrush(string color)
    {
        return (SolidColorBrush)new BrushConverter().ConvertFromString(color);
    }

    #endregion
}
