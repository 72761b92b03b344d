/*
 * Shows one options dialog at a time and runs installers from a folder chosen by OS bitness under
 * the application directory. A static field tracks the open window, so a second call activates
 * that window and returns false instead of opening another. The dialog's callbacks are bound to a
 * result holder, whose Result becomes the error output once the dialog closes. An accepted dialog
 * or a successful installer run schedules a check through ScheduleRefresh on an STA thread.
 */
using System;
using System.IO;
using System.Windows;
using BrareRia.Common;
using BrareRia.ViewModels;
using Dialogs;
using SilverUtil.Logging;

internal static partial class PluginInstaller
{
    /// <summary>
    /// This is cleared in a finally block, so a dialog that throws does not block later calls.
    /// </summary>
    private static LayoutOptionsWindow _openWindow;

    public static bool ShowInstallDialog(out string error)
    {
        var holder = new DialogResultHolder();
        holder.Result = null;

        // Failures while activating are ignored. This path reports a null error and false.
        if (_openWindow != null)
        {
            try
            {
                _openWindow.Activate();
            }
            catch
            {
            }

            error = null;
            return false;
        }

        var window = new LayoutOptionsWindow(holder.RunPrimary, holder.RunSecondary);
        window.Owner = Application.Current?.MainWindow;
        _openWindow = window;

        try
        {
            // A null dialog result counts as not accepted.
            bool accepted = window.ShowDialog().GetValueOrDefault();
            if (accepted)
            {
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073564), MessageLevel.Success);
                ScheduleRefresh(DelegateCache.Instance.Check, null);
            }

            return accepted;
        }
        finally
        {
            _openWindow = null;
            // This is read only after ShowDialog returns, so it holds whatever the callbacks
            // stored in holder, or null.
            error = holder.Result;
        }
    }

    /// <summary>
    /// Bundles the check and the optional progress callback, which may be null, into a closure
    /// whose Run executes on an STA thread.
    /// </summary>
    private static void ScheduleRefresh(Func<bool> check, Action<int> progress)
    {
        var closure = new ActionClosure { Check = check, Progress = progress };
        ShellThumbnailHelper.RunOnStaThread(closure.Run);
    }

    /// <summary>
    /// InstallerMissing is the only result that sets error. A missing installer file only shows a
    /// notification and leaves error null. ElevationDenied returns silently. Any result not listed
    /// is treated as success.
    /// </summary>
    private static void RunPrimaryInstaller(out string error)
    {
        var context = new InstallerContext();
        error = null;

        // The folder follows the operating system's bitness, not the process's.
        string folder = Environment.Is64BitOperatingSystem ? ResourceStrings.Get(-1226127495) : ResourceStrings.Get(-1226100836);
        context.InstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, ResourceStrings.Get(-1226127505));
        if (!File.Exists(context.InstallerPath))
        {
            CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073515) + folder + ResourceStrings.Get(-1226073476), MessageLevel.Error);
            return;
        }

        InstallerLaunch.LaunchResult result = InstallerLaunch.Run(ResourceStrings.Get(-1226073190) + context.InstallerPath + ResourceStrings.Get(-1226092319));
        LocalLogger.Info(ResourceStrings.Get(-1226073208), string.Format(ResourceStrings.Get(-1226073160), folder, result), string.Empty, 0);

        switch (result)
        {
            case InstallerLaunch.LaunchResult.InstallerMissing:
                error = ResourceStrings.Get(-1226073146);
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073287), MessageLevel.Error);
                return;
            case InstallerLaunch.LaunchResult.ElevationDenied:
                return;
            case InstallerLaunch.LaunchResult.Failed:
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073287), MessageLevel.Error);
                return;
            default:
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073250), MessageLevel.Info);
                // The refresh uses the context's check and passes no progress callback.
                ScheduleRefresh(context.CheckInstalled, null);
                return;
        }
    }

    /// <summary>
    /// This mirrors RunPrimaryInstaller with the same file path. It differs only in the argument
    /// prefix, the messages, and the delegates handed to ScheduleRefresh.
    /// </summary>
    private static void RunSecondaryInstaller(out string error)
    {
        error = null;

        string folder = Environment.Is64BitOperatingSystem ? ResourceStrings.Get(-1226127495) : ResourceStrings.Get(-1226100836);
        string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, ResourceStrings.Get(-1226127505));
        if (!File.Exists(installerPath))
        {
            CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226073515) + folder + ResourceStrings.Get(-1226073476), MessageLevel.Error);
            return;
        }

        InstallerLaunch.LaunchResult result = InstallerLaunch.Run(ResourceStrings.Get(-1226123122) + installerPath + ResourceStrings.Get(-1226092319));
        LocalLogger.Info(ResourceStrings.Get(-1226073208), string.Format(ResourceStrings.Get(-1226073277), folder, result), string.Empty, 0);

        switch (result)
        {
            case InstallerLaunch.LaunchResult.InstallerMissing:
                error = ResourceStrings.Get(-1226073146);
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226072954), MessageLevel.Error);
                return;
            case InstallerLaunch.LaunchResult.ElevationDenied:
                return;
            case InstallerLaunch.LaunchResult.Failed:
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226072954), MessageLevel.Error);
                return;
            default:
                CdrPluginViewModel.ShowMainNotification(ResourceStrings.Get(-1226072917), MessageLevel.Success);
                // Unlike the primary path, this supplies a progress delegate as well as a check.
                ScheduleRefresh(DelegateCache.Instance.Verify, DelegateCache.Instance.Check);
                return;
        }
    }

    private sealed partial class InstallerContext
    {
        /// <summary>
        /// The installer file path under the bitness folder, set before the existence check.
        /// </summary>
        public string InstallerPath;
    }

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// A single shared instance whose members supply the refresh delegates.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();
    }

    private sealed partial class DialogResultHolder
    {
        /// <summary>
        /// Starts as null and is copied into the dialog's error output in the finally block.
        /// </summary>
        public string Result;
    }

    private sealed partial class ActionClosure
    {
        /// <summary>
        /// Check and Progress are stored together so Run can use them later on the STA thread.
        /// </summary>
        public Func<bool> Check;
        public Action<int> Progress;
    }
}
