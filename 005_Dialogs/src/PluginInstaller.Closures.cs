using System;
using SilverUtil.Logging;

internal static partial class PluginInstaller
{
    private const int RegistryWaitMs = 15000;

    private sealed partial class DialogResultHolder
    {
        /// <summary>The dialog's first action: register the thumbnail handler.</summary>
        public void RunPrimary()
        {
            RunPrimaryInstaller(out Result);
        }

        /// <summary>The dialog's second action: unregister it.</summary>
        public void RunSecondary()
        {
            RunSecondaryInstaller(out Result);
        }
    }

    private sealed partial class InstallerContext
    {
        /// <summary>True once the handler's registration names the registered file.</summary>
        public bool CheckInstalled()
        {
            return ShellThumbnailHelper.WaitForRegistryValue(InstallerPath, RegistryWaitMs);
        }
    }

    private sealed partial class DelegateCache
    {
        /// <summary>Nothing to wait for: refresh at once.</summary>
        public bool Check()
        {
            return true;
        }

        /// <summary>Logs how many files the refresh asked thumbnails for.</summary>
        public void Check(int fileCount)
        {
            LocalLogger.Info(nameof(PluginInstaller), "thumbnails refreshed for " + fileCount + " files", string.Empty, 0);
        }

        /// <summary>True once the handler's registration is gone.</summary>
        public bool Verify()
        {
            return ShellThumbnailHelper.WaitForRegistryClear(RegistryWaitMs);
        }
    }

    private sealed partial class ActionClosure
    {
        /// <summary>
        /// When the check passes, tells the shell the association changed and asks thumbnails for
        /// the files of every open folder window, reporting how many files that was.
        /// </summary>
        public void Run()
        {
            if (!Check())
            {
                return;
            }

            ShellThumbnailHelper.NotifyAssociationChanged();
            int fileCount = ShellThumbnailHelper.RefreshThumbnails(ShellThumbnailHelper.GetOpenShellWindowPaths());
            Progress?.Invoke(fileCount);
        }
    }
}
