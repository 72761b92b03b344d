/*
 * Shows short messages for a given owner window. It first tries the notification window registered
 * for that handle, then the shared AttachBridge.NotifyWindow. If neither exists, it falls back to
 * a modal MessageBox with an error or information caption and icon. The bool overloads convert
 * isError through ToastTone.FromIsError and forward to the ToastKind versions. Every public method
 * catches all exceptions and, where it logs them, also swallows any failure of the logging itself,
 * so callers never see an exception. ShowFileMessageBox formats a file name, code, message and
 * optional detail into a single message box.
 */
using System;
using System.IO;
using System.Windows;
using LordaFen;
using LordaFen.Views;
using DrareriaShared.UI.Controls;

/// <summary>
/// Toast 通知服务：优先交给通知窗显示，找不到通知窗时退回消息框。
/// </summary>
internal static class ToastNotifier
{
    public static void ShowToast(nint ownerHandle, string message, ToastKind kind, int durationMs)
    {
        try
        {
            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Debug, string.Format(StringTable.Get(-533136443), ownerHandle, kind, message), StringTable.Get(-533136498), 17);
            // The owner-specific window is preferred, and the shared window is used only when no
            // match is found for ownerHandle.
            NotificationWindow notifyWindow = AttachBridge.FindNotifyWindow(ownerHandle) ?? AttachBridge.NotifyWindow;
            if (notifyWindow != null)
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Debug, StringTable.Get(-533136358), StringTable.Get(-533136498), 24);
                notifyWindow.ShowMessage(message, kind, durationMs);
                return;
            }

            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.warn, StringTable.Get(-533136155), StringTable.Get(-533136498), 30);
            // In the fallback, durationMs is ignored and the MessageBox blocks until OK is
            // pressed. Only ToastKind.Error gets the error caption and icon; every other kind gets
            // the information ones.
            bool isError = kind == ToastKind.Error;
            string caption = kind == ToastKind.Error ? StringTable.Get(-533136209) : StringTable.Get(-533136222);
            MessageBoxImage icon = isError ? MessageBoxImage.Error : MessageBoxImage.Information;
            // A null message is shown as an empty string instead of being passed to MessageBox as
            // null.
            MessageBox.Show(message ?? string.Empty, caption, MessageBoxButton.OK, icon);
        }
        catch (Exception ex)
        {
            // The inner try keeps a failure while logging inside the catch from escaping to the
            // caller.
            try
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Error, StringTable.Get(-533136228) + ex.Message, StringTable.Get(-533136498), 40);
            }
            catch
            {
            }
        }
    }

    public static void ShowToast(nint ownerHandle, string message, bool isError, int durationMs)
    {
        ShowToast(ownerHandle, message, ToastTone.FromIsError(isError), durationMs);
    }

    public static void ShowFileMessageBox(string detail, string title, string filePath, int code, string message)
    {
        try
        {
            // A blank path is replaced with a StringTable placeholder. Otherwise only the last
            // segment is kept, for example C:\jobs\a.cdr becomes a.cdr.
            string fileName = string.IsNullOrWhiteSpace(filePath) ? StringTable.Get(-533136025) : Path.GetFileName(filePath);
            string text = string.Format(StringTable.Get(-533136041), fileName, code, message);
            // The detail is appended after a StringTable separator only when it has visible
            // characters.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                text = text + StringTable.Get(-533136059) + detail;
            }
            // The surrounding catch swallows every exception, including one from Path.GetFileName
            // on an invalid path or from MessageBox itself, without logging it.
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
        }
    }

    /// <summary>
    /// When the fallback MessageBox is used, action and actionText are dropped. The box has only an
    /// OK button, and the action is never invoked.
    /// </summary>
    public static void ShowToast(nint ownerHandle, string message, Action action, ToastKind kind, int durationMs, string actionText)
    {
        try
        {
            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Debug, string.Format(StringTable.Get(-533136052), ownerHandle, kind, action != null, message), StringTable.Get(-533136498), 80);
            NotificationWindow notifyWindow = AttachBridge.FindNotifyWindow(ownerHandle) ?? AttachBridge.NotifyWindow;
            if (notifyWindow != null)
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Debug, StringTable.Get(-533135896), StringTable.Get(-533136498), 86);
                notifyWindow.ShowMessage(message, kind, durationMs, action, actionText);
                return;
            }

            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.warn, StringTable.Get(-533135961), StringTable.Get(-533136498), 92);
            bool isError = kind == ToastKind.Error;
            string caption = kind == ToastKind.Error ? StringTable.Get(-533136209) : StringTable.Get(-533136222);
            MessageBoxImage icon = isError ? MessageBoxImage.Error : MessageBoxImage.Information;
            MessageBox.Show(message ?? string.Empty, caption, MessageBoxButton.OK, icon);
        }
        catch (Exception ex)
        {
            try
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Error, StringTable.Get(-533135767) + ex.Message, StringTable.Get(-533136498), 102);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The bool form maps isError through ToastTone.FromIsError and forwards to the ToastKind
    /// version, so both share the same fallback and error handling.
    /// </summary>
    public static void ShowToast(nint ownerHandle, string message, Action action, bool isError, int durationMs, string actionText)
    {
        ShowToast(ownerHandle, message, action, ToastTone.FromIsError(isError), durationMs, actionText);
    }
}
