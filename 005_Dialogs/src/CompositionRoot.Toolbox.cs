using System.Configuration;
using System.Windows;
using LordaFen;

namespace BrareRia
{
    /// <summary>
    /// The plug-in's part: ToolboxServices over the shell's services, assigned to AttachBridge.Services
    /// so that the toolbox's jobs reach them, the toolbox itself, and the local push listener that hands pushes to it. The
    /// host features' and the store module's parts set the fields they own before this runs; one left
    /// null is a service the program does not have: the local cut-out and erase tools are modules the
    /// shell does not run (the plug-in checks for them); SilverRender renders a CDR file to a picture
    /// with SilverToolRunner.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        /// <summary>appSettings key of the port of the local push listener; 0 or none leaves it off.</summary>
        internal const string PushPortSetting = "BrareRiaPushPort";

        partial void ComposeToolbox()
        {
            NavigationActions navigation = new NavigationActions(
                () => navigateToSelroNex?.Invoke(),
                () => navigateToSelroNexStores?.Invoke(),
                () => navigateToSelroNexOrders?.Invoke(),
                () => openSelroNexInvitations?.Invoke(),
                orderId => navigateToOrderDetail?.Invoke(orderId),
                WakeUpWindow,
                () => openCanvasBoard?.Invoke(),
                () => openCdrConvert?.Invoke(),
                () => openThumbnailRepair?.Invoke());
            AttachBridge.Services = new ToolboxServices(cdr, http, session, browser, qrLogin, module, selroNex, banners, upload, state, navigation, selroNexQueries, SilverToolRunner.ConvertToTempFile, null, null, convert, licenseGate, cdrTarget)
            {
                ShowAboutAction = owner =>
                {
                    WakeUpWindow();
                    showAboutPage?.Invoke();
                }
            };
        }

        /// <summary>
        /// Starts the toolbox in this process as a host does, with no CorelDRAW application object (the
        /// canvas calls go through the shell's CorelDRAW bridge), and releases it when the shell exits.
        /// </summary>
        partial void StartToolbox(Application app)
        {
            AttachBridge toolbox = new AttachBridge();
            toolbox.Init(null, AppVersionProvider.GetLocalVersionString());
            toolbox.ShowMain();
            app.Exit += (sender, e) => toolbox.ReleaseHoldResources();
        }

        partial void StartPushListener()
        {
            new LocalHttpServer(ReadPushPort(), sessionProvider, pid => processRegistry.FindInstance(pid)?.CdrService).Start();
        }

        private static int ReadPushPort()
        {
            int port;
            return int.TryParse(ConfigurationManager.AppSettings[PushPortSetting], out port) ? port : 0;
        }
    }
}
