namespace SilverUtil.SilverPathUtil.ExecuteExe.ExecuteExeModels
{
    /// <summary>The helper programs SilverExecuteExe can start.</summary>
    public enum EETypes
    {
        /// <summary>The CorelDRAW plug-in installer, tools\CDRPluginHost\PluginInstaller.exe.</summary>
        PluginInstaller
    }
}
