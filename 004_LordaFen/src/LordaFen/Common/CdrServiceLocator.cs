using System;
using DrareriaInterface.Cdr;

namespace LordaFen.Common
{
    public static class CdrServiceLocator
    {
        /// <summary>
        /// Both properties read AttachBridge on every access, and nothing is cached here.
        /// </summary>
        public static DrareriaInterface.Cdr.ICdrService Current { get { return AttachBridge.Services.Cdr; } }
        public static LordaFen.Services.ICdrTarget Target { get { return AttachBridge.Services.CdrTarget; } }

        /// <summary>The attached service while CorelDRAW is connected; null otherwise, also before services are handed in.</summary>
        internal static ICdrService Connected
        {
            get
            {
                try
                {
                    ICdrService cdr = Current;
                    return cdr != null && cdr.IsConnected ? cdr : null;
                }
                catch (NullReferenceException)
                {
                    return null;
                }
            }
        }

        /// <summary>The connected service for a tool command; without one a toast says so and null comes back.</summary>
        internal static ICdrService RequireConnected()
        {
            ICdrService cdr = Connected;
            if (cdr == null)
            {
                ToastNotifier.ShowToast(AttachBridge.HostWindowHandle, "未连接 CorelDRAW", true, 2500);
            }
            return cdr;
        }

        public static nint GetCurrentHostHandle()
        {
            var cdr = Current;
            // With no CDR service attached, the bridge's stored host handle is returned instead.
            return cdr == null ? AttachBridge.HostWindowHandle : cdr.GetHostWindowHandle();
        }
    }
}
