using System.Collections.Generic;

namespace DrareriaCdrConvert.Convert
{
    /// <summary>
    /// The file-format versions the converter writes: display name to version code (major version
    /// times 100, e.g. 1400 for CorelDRAW X4).
    /// </summary>
    public static class PatchVersion
    {
        public static readonly IReadOnlyDictionary<string, int> Targets = new Dictionary<string, int>
        {
            { "CorelDRAW X4", 1400 }
        };
    }
}
