using System;
using BrareRia.Common;
using BrareRia.ViewModels;
using BrareRia.Views;
using Dialogs;
using LordaFen.Services.CanvasBoard;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The host features' part of the composition: the CorelDRAW bridge (ProcessRegistry,
    /// PipeCommandServer), the plug-in, module, preview, conversion and browser services, the fields of
    /// the toolbox services they own (cdr, browser, module, state, convert, licenseGate, cdrTarget),
    /// their pages (ChildPageViewModel.RegisterPage) and openThumbnailRepair.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        /// <summary>The CDR tools page key of the module manager.</summary>
        private const string ModulesPageKey = "modules";

        private ProcessRegistry processRegistry;
        private PipeCommandServer pipeServer;

        partial void ComposeHost()
        {
            processRegistry = new ProcessRegistry();
            processRegistry.GetMonitor().Start();
            pipeServer = new PipeCommandServer(processRegistry);
            pipeServer.Start();

            ModuleManager moduleManager = new ModuleManager(http);
            PackageUpdater packageUpdater = new PackageUpdater(http);
            cdr = new CdrServiceProxy(() => processRegistry.GetMonitor().BuildSnapshot()?.CdrService);
            cdrTarget = new CdrTargetAdapter(() => processRegistry.GetMonitor().BuildSnapshot());
            browser = new BrowserServiceAdapter(new BrowserWindowManager());
            module = new ModuleService(moduleManager, () => regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(
                nameof(Dashboard), new NavigationParameters { { nameof(ChildPageViewModel.PageKey), ModulesPageKey } }));
            state = CreateStateStore();
            convert = new CdrVersionConverter();
            licenseGate = new LicenseGate(new ConvertLicenseLoader());

            CdrPluginViewModel pluginViewModel = new CdrPluginViewModel(processRegistry, new InstalledCdrScanner(), packageUpdater);
            ChildPageViewModel.RegisterPage(nameof(Dashboard), () => new CdrPluginView(module) { DataContext = pluginViewModel });
            ChildPageViewModel.RegisterPage("plugin_install", () => new CdrPluginView(module) { DataContext = pluginViewModel });
            ChildPageViewModel.RegisterPage(ModulesPageKey, () => new ModuleManagerView { DataContext = new ModuleManagerViewModel(moduleManager) });
            ChildPageViewModel.RegisterPage(nameof(Settings), () => new SystemSettingsView());
            openThumbnailRepair = () => PluginInstaller.ShowInstallDialog(out _);
        }

        /// <summary>
        /// The toolbox's state across sessions, kept in the shell's saved state (BrareRiaStateStore).
        /// </summary>
        private static DelegateStateStore CreateStateStore()
        {
            return new DelegateStateStore(
                () => BrareRiaStateStore.Load().Toolbox.IsPinned, value => BrareRiaStateStore.Update(s => s.Toolbox.IsPinned = value),
                () => BrareRiaStateStore.Load().FontManager.FavoriteFonts, value => BrareRiaStateStore.Update(s => s.FontManager.FavoriteFonts = value),
                () => BrareRiaStateStore.Load().BatchExport.RecentDirectories,
                directory => BrareRiaStateStore.Update(s =>
                {
                    // The newest directory comes first, and each directory is listed once.
                    s.BatchExport.RecentDirectories.RemoveAll(d => string.Equals(d, directory, StringComparison.OrdinalIgnoreCase));
                    s.BatchExport.RecentDirectories.Insert(0, directory);
                }),
                () => BrareRiaStateStore.Load().BatchExport.NamingLibrary, value => BrareRiaStateStore.Update(s => s.BatchExport.NamingLibrary = value),
                () => BrareRiaStateStore.Load().BatchExport.NamingIntroVersion, value => BrareRiaStateStore.Update(s => s.BatchExport.NamingIntroVersion = value),
                () => BrareRiaStateStore.Load().OpenHighVersion.NoticeShown, () => BrareRiaStateStore.Update(s => s.OpenHighVersion.NoticeShown = true),
                () => BrareRiaStateStore.Load().Appearance.Theme, value => BrareRiaStateStore.Update(s => s.Appearance.Theme = value),
                () => BrareRiaStateStore.Load().CanvasBoard.LargeImageEditNoticeMutedUntilUtc, value => BrareRiaStateStore.Update(s => s.CanvasBoard.LargeImageEditNoticeMutedUntilUtc = value),
                () => Enum.TryParse(BrareRiaStateStore.Load().CanvasBoard.Backdrop, out CanvasBackdropKind kind) ? kind : CanvasBackdropKind.FollowTheme,
                value => BrareRiaStateStore.Update(s => s.CanvasBoard.Backdrop = value.ToString()),
                () => BrareRiaStateStore.Load().Toolbox.UploadCdrSourceFiles, value => BrareRiaStateStore.Update(s => s.Toolbox.UploadCdrSourceFiles = value));
        }
    }
}
