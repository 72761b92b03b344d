using System.IO;
using DrareriaCdrConvert.Convert;
using SilverUtil.SilverPathUtil;

/// <summary>
/// The machine code file the CorelDRAW side reads: this machine's id in the config folder.
/// </summary>
internal static class MachineIdentity
{
    private const string FileName = "machine.code";

    /// <summary>
    /// Writes the file when it is missing; with no machine id nothing is written.
    /// </summary>
    public static void EnsureMachineCodeFile()
    {
        string path = Path.Combine(new SilverRootPath().GetConfigFolderPath(), FileName);
        if (File.Exists(path))
        {
            return;
        }

        string info;
        string machineId = MachineFingerprint.GetMachineId(out info);
        if (string.IsNullOrEmpty(machineId))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, machineId);
    }
}
