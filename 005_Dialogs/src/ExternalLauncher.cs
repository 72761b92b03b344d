/*
 * Starts a helper through the shell only while a process with a given name is running, and throws
 * otherwise. Start failures are written to the console, not rethrown.
 */
using System;
using System.Diagnostics;

public sealed class ExternalLauncher
{
    public static void LaunchHelper(string argument)
    {
        if (Process.GetProcessesByName(ResourceStrings.Get(-1226105125)).Length == 0)
            throw new ApplicationException(ResourceStrings.Get(-1226049421));

        // Double quotes are stripped before the argument goes between two resource strings. Null
        // stays null, which concatenation treats as empty.
        string safeArgument = argument?.Replace("\"", string.Empty);

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ResourceStrings.Get(-1226049132),
                Arguments = ResourceStrings.Get(-1226049151) + safeArgument + ResourceStrings.Get(-1226092319),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine(ResourceStrings.Get(-1226049059) + ex.Message);
        }
    }
}
