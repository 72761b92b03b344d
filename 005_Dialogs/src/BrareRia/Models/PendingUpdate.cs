namespace BrareRia.Models
{
    /// <summary>
    /// &lt;module&gt;.pending.json: an extracted module version waiting until the module's process
    /// has stopped.
    /// </summary>
    internal sealed class PendingUpdate
    {
        public string ModuleName { get; set; }

        public string Version { get; set; }

        public string TempPath { get; set; }

        public string CreatedAt { get; set; }
    }
}
