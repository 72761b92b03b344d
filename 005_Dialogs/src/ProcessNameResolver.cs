using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Facts about a running process looked up by its id.
/// </summary>
internal static class ProcessNameResolver
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsWow64Process(IntPtr process, out bool wow64Process);

    /// <summary>
    /// "x86" for a 32-bit process, "x64" for a 64-bit one; empty when the process can't be read.
    /// </summary>
    public static string GetProcessBitness(int pid)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                if (!Environment.Is64BitOperatingSystem)
                {
                    return "x86";
                }

                bool wow64;
                return IsWow64Process(process.Handle, out wow64) && wow64 ? "x86" : "x64";
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The process name without extension; null when there is no such process.
    /// </summary>
    public static string GetProcessName(int pid)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                return process.ProcessName;
            }
        }
        catch
        {
            return null;
        }
    }
}
