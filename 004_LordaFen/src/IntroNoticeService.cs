/*
 * Decides whether to show the brand introduction notice dialog for an AI feature kind, and reports
 * whether the user accepted it. The three public entry points differ only in when the dialog
 * appears: once ever, every time, or until accepted. All of them end in ShowNoticeDialog, which
 * shows a modal window over the host application and returns its acceptance result. Stored state
 * is read through NoticeStateStorage under a key chosen by GetPrefKey, and no code here writes
 * that state.
 */
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Views;
using System;
using SilverUtil.Logging;

internal static class IntroNoticeService
{
    public static bool ShowNoticeOnce(AiFeatureKind brand)
    {
        NoticeStateModel state = NoticeStateStorage.LoadNoticeState(GetPrefKey(brand));
        LocalLogger.Info("BrandIntroNoticeDialog", string.Format("品牌介绍弹层状态检查：brand={0}, shownOnce={1}, accepted={2}", brand, state.ShownOnce, state.Accepted), string.Empty, 0);

        // Once the dialog has been shown, the earlier decision is returned without reopening it,
        // so a user who declined stays declined on this path.
        if (state.ShownOnce)
        {
            return state.Accepted;
        }

        return ShowNoticeDialog(brand, false);
    }

    public static bool ShowNoticeAlways(AiFeatureKind brand)
    {
        LocalLogger.Info("BrandIntroNoticeDialog", string.Format("品牌介绍弹层每次执行检查：brand={0}", brand), string.Empty, 0);
        return ShowNoticeDialog(brand, false);
    }

    public static bool ShowNoticeIfNotAccepted(AiFeatureKind brand)
    {
        if (IsNoticeAccepted(brand))
        {
            return true;
        }

        LocalLogger.Info("BrandIntroNoticeDialog", string.Format("品牌介绍未接受，显示补授权弹层：brand={0}", brand), string.Empty, 0);
        return ShowNoticeDialog(brand, false);
    }

    public static bool IsNoticeAccepted(AiFeatureKind brand)
    {
        NoticeStateModel state = NoticeStateStorage.LoadNoticeState(GetPrefKey(brand));
        return state.Accepted;
    }

    private static bool ShowNoticeDialog(AiFeatureKind brand, bool autoOpenAfterAccept)
    {
        try
        {
            IntroNoticeDialogWindow dlg = new IntroNoticeDialogWindow();
            dlg.Initialize(brand, autoOpenAfterAccept);

            IntPtr ownerHandle = CdrServiceLocator.GetCurrentHostHandle();

            // The owner handle is set before showing so that CenterOwner centers the dialog over
            // the host window.
            dlg.SetOwnerHandle(ownerHandle);
            dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            LocalLogger.Info("BrandIntroNoticeDialog", string.Format("打开品牌介绍弹层：brand={0}, autoOpenAfterAccept={1}", brand, autoOpenAfterAccept), string.Empty, 0);
            // ShowDialog blocks until the window closes, so acceptance is read only afterward. Any
            // exception while building or showing the dialog is logged and counts as not accepted.
            dlg.ShowDialog();
            LocalLogger.Info("BrandIntroNoticeDialog", string.Format("品牌介绍弹层关闭：brand={0}, accepted={1}", brand, dlg.IsAcceptanceConfirmed()), string.Empty, 0);
            return dlg.IsAcceptanceConfirmed();
        }
        catch (Exception ex)
        {
            LocalLogger.Error("BrandIntroNoticeDialog", string.Format("品牌介绍弹层异常：{0}", ex), string.Empty, 0);
            return false;
        }
    }

    private static string GetPrefKey(AiFeatureKind brand)
    {
        // Every non-default brand value shares one key, and only the default value gets the other,
        // so acceptance is tracked for these two groups.
        if (brand != default(AiFeatureKind))
        {
            return StringTable.bgg(-533144856);
        }

        return StringTable.bgg(-533144912);
    }
}
