using System;
using Dialogs;
using LordaFen.Services;

/// <summary>
/// The module services the toolbox and the preview use: whether a module is installed, and the
/// module manager page opened on a module.
/// </summary>
internal sealed class ModuleService : IModuleService
{
    private readonly ModuleManager moduleManager;
    private readonly Action navigateToModulePage;

    public ModuleService(ModuleManager moduleManager, Action navigateToModulePage)
    {
        this.moduleManager = moduleManager;
        this.navigateToModulePage = navigateToModulePage;
    }

    /// <summary>
    /// Installed, or installed with an update waiting, counts as available.
    /// </summary>
    public bool IsModuleAvailable(string moduleName)
    {
        InstallState state = moduleManager.GetInstallState(moduleName);
        return state == InstallState.Installed || state == InstallState.UpdatePending;
    }

    /// <summary>
    /// Opens the module manager with that module brought forward; the feature name is what asked
    /// for it and is only logged.
    /// </summary>
    public void NavigateToModulePage(string moduleName, string featureName)
    {
        SilverUtil.Logging.LocalLogger.Info(nameof(ModuleService), "module page for " + moduleName + " (" + featureName + ")");
        BrareRia.ViewModels.ModuleManagerViewModel.SetRequestedModule(moduleName);
        navigateToModulePage?.Invoke();
    }
}
