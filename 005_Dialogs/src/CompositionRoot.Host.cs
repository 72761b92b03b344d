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
        partial void ComposeHost()
        {
        }
    }
}
