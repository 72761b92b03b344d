using System;
using System.Diagnostics;
using System.IO;
using SilverUtil.SilverPathUtil.ExecuteExe.ExecuteExeModels;

namespace SilverUtil.SilverPathUtil.ExecuteExe
{
    /// <summary>Starts one of the helper programs that ship beside the application.</summary>
    public class SilverExecuteExe
    {
        private readonly EETypes type;
        private readonly string arguments;
        private readonly string workingDirectory;

        public SilverExecuteExe(EETypes type, string arguments, string workingDirectory)
        {
            this.type = type;
            this.arguments = arguments;
            this.workingDirectory = workingDirectory;
        }

        /// <summary>Full path of the program for this type.</summary>
        public string ExePath
        {
            get
            {
                switch (type)
                {
                    case EETypes.PluginInstaller:
                        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "CDRPluginHost", "PluginInstaller.exe");
                    default:
                        throw new ArgumentOutOfRangeException("type");
                }
            }
        }

        /// <summary>
        /// Starts the program with the constructor's arguments followed by extraArguments,
        /// elevated when asked. Throws FileNotFoundException when it is missing.
        /// </summary>
        public Process Execute(string extraArguments, bool runAsAdmin)
        {
            string exe = ExePath;
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("helper program not found", exe);
            }
            string args = string.Join(" ", new[] { arguments, extraArguments }).Trim();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetDirectoryName(exe) : workingDirectory,
                UseShellExecute = true
            };
            if (runAsAdmin)
            {
                startInfo.Verb = "runas";
            }
            return Process.Start(startInfo);
        }
    }
}
