using System.Collections.Generic;

namespace BrareRia.Models
{
    /// <summary>
    /// A module folder's manifest.json, as ModuleManager writes it: name, version, install time
    /// and the files relative to the folder.
    /// </summary>
    internal sealed class ModuleManifest
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string InstalledAt { get; set; }

        public List<string> Files { get; set; }
    }
}
