using System;
using System.Runtime.InteropServices;

namespace SilverUtil.SilverEnvUtil
{
    /// <summary>What the operating system offers.</summary>
    public static class OsSupport
    {
        /// <summary>Local inference needs a 64-bit Windows 10 or later.</summary>
        public static LocalInferenceSupport GetLocalInferenceSupport()
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                return LocalInferenceSupport.Not64BitOs;
            }
            // Windows 11 also reports major 10, so it passes here.
            if (GetRealOsVersion().Major < 10)
            {
                return LocalInferenceSupport.OsTooOld;
            }
            return LocalInferenceSupport.Supported;
        }

        /// <summary>
        /// The version the kernel reports (RtlGetVersion), which unlike Environment.OSVersion does
        /// not depend on the program's manifest; Environment.OSVersion where that call is missing.
        /// </summary>
        public static Version GetRealOsVersion()
        {
            try
            {
                OSVERSIONINFOEX info = new OSVERSIONINFOEX();
                // RtlGetVersion reads this size to tell which struct it was given, so it must be
                // the marshalled size and set before the call.
                info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                // Zero is STATUS_SUCCESS. Any other status falls back to Environment.OSVersion.
                if (RtlGetVersion(ref info) == 0)
                {
                    return new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            // Without a matching manifest, this can report an older Windows than the one running.
            return Environment.OSVersion.Version;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Field order and sizes must match the native OSVERSIONINFOEXW. The Unicode charset makes
        /// szCSDVersion 128 WCHARs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }
    }
}
