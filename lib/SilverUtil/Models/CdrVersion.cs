using System.Collections.Generic;
using System.Globalization;

namespace SilverUtil.Models
{
    /// <summary>A CorelDRAW release: its major version number and the name it is sold under.</summary>
    public class CdrVersion
    {
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 10, "10" }, { 11, "11" }, { 12, "12" }, { 13, "X3" }, { 14, "X4" }, { 15, "X5" },
            { 16, "X6" }, { 17, "X7" }, { 18, "X8" }, { 19, "2017" }, { 20, "2018" }, { 21, "2019" },
            { 22, "2020" }, { 23, "2021" }, { 24, "2022" }, { 25, "2023" }, { 26, "2024" }, { 27, "2025" }
        };

        public CdrVersion(int versionMajor, string versionName)
        {
            CdrVersionMajor = versionMajor;
            CdrVersionName = versionName;
        }

        public int CdrVersionMajor { get; }

        public string CdrVersionName { get; }

        /// <summary>The version code as text, the major version times 100 as the converter counts, e.g. "1400".</summary>
        public string CdrVersionStr
        {
            get { return (CdrVersionMajor * 100).ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>Null for a major version that has no known name.</summary>
        public static CdrVersion GetCdrVersionByVersionMajor(int versionMajor)
        {
            string name;
            return Names.TryGetValue(versionMajor, out name) ? new CdrVersion(versionMajor, name) : null;
        }

        /// <summary>Null for an unknown name.</summary>
        public static CdrVersion GetCdrVersionByVersionName(string versionName)
        {
            foreach (KeyValuePair<int, string> pair in Names)
            {
                if (pair.Value == versionName)
                {
                    return new CdrVersion(pair.Key, pair.Value);
                }
            }
            return null;
        }

        public override string ToString()
        {
            return CdrVersionName;
        }
    }
}
