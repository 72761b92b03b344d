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

        public static nint GetCurrentHostHandle()
        {
            var cdr = Current;
            // With no CDR service attached, the bridge's stored host handle is returned instead.
            return cdr == null ? AttachBridge.HostWindowHandle : cdr.GetHostWindowHandle();
        }
    }
}
