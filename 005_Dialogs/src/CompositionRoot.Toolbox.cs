using System;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Services;
using LordaFen;
using LordaFen.Services;

namespace BrareRia
{
    /// <summary>
    /// The services handed to the plug-in: ToolboxServices over the shell's services, assigned to
    /// AttachBridge.Services so that the toolbox's jobs reach them. The host features' and the store
    /// module's parts set the fields they own before this runs; one left null is a service the
    /// program does not have: the local cut-out and erase tools are modules the shell does not run
    /// (the plug-in checks for them); SilverRender renders a CDR file to a picture with SilverToolRunner.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        private ICdrService cdr;
        private IBrowserService browser;
        private IModuleService module;
        private ISelroNexService selroNex;
        private ISelroNexFileUploadService upload;
        private IDrareriaStateStore state;
        private IDrareriaSelroNexQueries selroNexQueries;
        private ICdrVersionConverter convert;
        private ICdrLicenseGate licenseGate;
        private ICdrTarget cdrTarget;

        partial void ComposeToolbox()
        {
            NavigationActions navigation = new NavigationActions(
                () => navigateToSelroNex?.Invoke(),
                () => navigateToSelroNexStores?.Invoke(),
                () => navigateToSelroNexOrders?.Invoke(),
                () => openSelroNexInvitations?.Invoke(),
                orderId => navigateToOrderDetail?.Invoke(orderId),
                WakeUpWindow,
                () => indexViewModel.OpenCanvasBoardCommand.Execute(),
                () => indexViewModel.OpenCdrConvertCommand.Execute(),
                () => openThumbnailRepair?.Invoke());
            AttachBridge.Services = new ToolboxServices(cdr, http, session, browser, qrLogin, module, selroNex, banners, upload, state, navigation, selroNexQueries, SilverToolRunner.ConvertToTempFile, null, null, convert, licenseGate, cdrTarget)
            {
                ShowAboutAction = owner =>
                {
                    WakeUpWindow();
                    indexViewModel.NavigateToAboutCommand.Execute();
                }
            };
        }
    }
}
