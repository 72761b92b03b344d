// The host's part, as CorelDRAW's add-in does it: create the plug-in's AttachBridge with the running
// application (here the in-memory CorelDRAW stand-in from stubs/) and call Init, which brings up the
// toolbox and the notification window; then show the toolbox and release it when the host closes.
using System;
using System.Windows;
using LordaFen;

namespace HostExample
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var dispatcherHost = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var corelDraw = new Corel.Interop.VGCore.Application(24);

            var bridge = new AttachBridge();
            bridge.Init(corelDraw, "host-example");
            bridge.ShowMain();
            dispatcherHost.Exit += (_, __) => bridge.ReleaseHoldResources();
            dispatcherHost.Run();
        }
    }
}
