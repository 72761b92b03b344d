using System.Collections.Generic;

namespace BrareRia.Models
{
    /// <summary>
    /// The local module record file (LocalModuleStore): the installed modules by name, when the
    /// record last changed, and the catalogue fields of a module row.
    /// </summary>
    internal sealed class LocalModuleData
    {
        public string UpdatedAt { get; set; }

        public Dictionary<string, InstallManifest> Modules { get; set; } = new Dictionary<string, InstallManifest>();

        public string AppName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string MinHostVersion { get; set; }

        public string DisplayAreaType { get; set; }

        public string ManifestJson { get; set; }

        public string Version { get; set; }

        public string InstallDate { get; set; }
    }
}
