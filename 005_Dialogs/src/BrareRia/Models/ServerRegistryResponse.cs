using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrareRia.Models
{
    /// <summary>
    /// The data of GET api/modules/registry: the module catalogue.
    /// </summary>
    internal sealed class ServerRegistryResponse
    {
        [JsonProperty("modules")]
        public List<PluginManifest> Modules { get; set; }
    }
}
