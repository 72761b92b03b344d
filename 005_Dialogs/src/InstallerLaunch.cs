using System.ComponentModel;
using System.Diagnostics;

internal static partial class InstallerLaunch
{
    private const int ErrorFileNotFound = 2;
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Runs regsvr32 elevated with the given arguments and waits for it. A declined elevation
    /// prompt is ElevationDenied; a missing program InstallerMissing; a non-zero exit Failed.
    /// </summary>
    public static LaunchResult Run(string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "regsvr32.exe",
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas"
        };

        try
        {
            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return LaunchResult.Failed;
                }

                process.WaitForExit();
                return process.ExitCode == 0 ? LaunchResult.Started : LaunchResult.Failed;
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return LaunchResult.ElevationDenied;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorFileNotFound)
        {
            return LaunchResult.InstallerMissing;
        }
        catch (Win32Exception)
        {
            return LaunchResult.Failed;
        }
    }
}
