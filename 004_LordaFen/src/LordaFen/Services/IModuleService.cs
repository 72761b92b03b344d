/*
 * Checks whether a module is available by name, and navigates to one of its feature pages.
 */
namespace LordaFen.Services;

public interface IModuleService
{
    bool IsModuleAvailable(string moduleName);

    void NavigateToModulePage(string moduleName, string featureName);
}
