namespace SilverUtil.Models
{
    /// <summary>A three-part version number, written "major.minor.patch".</summary>
    public class VersionInfo
    {
        public VersionInfo(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Patch { get; }

        /// <summary>
        /// No padding or checks: (1, 2, 30) gives "1.2.30".
        /// </summary>
        public override string ToString()
        {
            return Major + "." + Minor + "." + Patch;
        }
    }
}
