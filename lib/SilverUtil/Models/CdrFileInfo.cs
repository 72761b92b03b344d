using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SilverUtil.Models
{
    /// <summary>What CdrFileInfoUtil reads from a .cdr file without opening CorelDRAW.</summary>
    public class CdrFileInfo
    {
        public string FileName { get; set; }

        /// <summary>Null when the file's version could not be read or has no known name.</summary>
        public CdrVersion CdrVer { get; set; }

        /// <summary>The preview image stored in the file, frozen; null when it has none.</summary>
        public BitmapSource thumbnail { get; set; }

        /// <summary>Font names the file records; empty when it records none.</summary>
        public List<string> fonts { get; set; } = new List<string>();

        /// <summary>The version name, or null when it is unknown.</summary>
        public string GetCdrFileVersion()
        {
            return CdrVer == null ? null : CdrVer.CdrVersionName;
        }
    }
}
