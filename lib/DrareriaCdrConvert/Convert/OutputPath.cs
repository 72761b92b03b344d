using System.IO;

namespace DrareriaCdrConvert.Convert
{
    /// <summary>
    /// Where a converted file goes unless the caller names a path.
    /// </summary>
    public static class OutputPath
    {
        /// <summary>
        /// Beside the source, named after it with the target version code: C:\a\logo.cdr converted to
        /// 1400 becomes C:\a\logo_1400.cdr.
        /// </summary>
        public static string DefaultFor(string sourcePath, int targetVersion)
        {
            string directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
            return Path.Combine(directory, Path.GetFileNameWithoutExtension(sourcePath) + "_" + targetVersion + Path.GetExtension(sourcePath));
        }
    }
}
