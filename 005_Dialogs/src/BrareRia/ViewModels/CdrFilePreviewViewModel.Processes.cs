namespace BrareRia.ViewModels
{
    using System.Collections.Generic;
    using System.Diagnostics;

    internal sealed partial class CdrFilePreviewViewModel
    {
        /// <summary>
        /// The executable paths of the running processes of that name; a process whose path can't
        /// be read (another user's, or already gone) is left out.
        /// </summary>
        private static List<string> GetRunningProcessPaths(string processName)
        {
            List<string> paths = new List<string>();
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        paths.Add(process.MainModule.FileName);
                    }
                    catch
                    {
                    }
                }
            }

            return paths;
        }
    }
}
