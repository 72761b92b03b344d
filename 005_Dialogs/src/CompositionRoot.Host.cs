using BrareRia.ViewModels;
using Dialogs;
using BrareRia.Views;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The host features' part of the composition: the CorelDRAW bridge (ProcessRegistry,
    /// PipeCommandServer), the plug-in, module, preview, conversion and browser services, the fields of
    /// the toolbox services they own (cdr, browser, module, convert, licenseGate, cdrTarget),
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
            convert = new CdrVersionConverter();
            licenseGate = new LicenseGate(new ConvertLicenseLoader());

            CdrPluginViewModel pluginViewModel = new CdrPluginViewModel(processRegistry, new InstalledCdrScanner(), packageUpdater);
            ChildPageViewModel.RegisterPage(nameof(Dashboard), () => new CdrPluginView(module) { DataContext = pluginViewModel });
            ChildPageViewModel.RegisterPage("plugin_install", () => new CdrPluginView(module) { DataContext = pluginViewModel });
            ChildPageViewModel.RegisterPage(ModulesPageKey, () => new ModuleManagerView { DataContext = new ModuleManagerViewModel(moduleManager) });
            ChildPageViewModel.RegisterPage(nameof(Settings), () => new SystemSettingsView());
            openThumbnailRepair = () => PluginInstaller.ShowInstallDialog(out _);
        }
    }
}
