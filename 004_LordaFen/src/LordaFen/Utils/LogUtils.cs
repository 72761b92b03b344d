namespace LordaFen.Utils
{
    /// <summary>What the conversion code hands the system log as the writing file.</summary>
    internal static class LogUtils
    {
        /// <summary>The module name the conversion's log lines are filed under.</summary>
        public const string currUn = "CdrFileViewModel";
    }
}
