using System.IO;
using System.Reflection;
using SilverUtil.SilverPathUtil;

/// <summary>
/// Copies the files this program carries as manifest resources to the suite's Resources folder,
/// where the CorelDRAW side looks for them.
/// </summary>
internal static class ResourceExtractor
{
    /// <summary>
    /// A file already there is left as it is; the compiled views (*.g.resources) are not files
    /// for the other side and stay inside.
    /// </summary>
    public static void ExtractResource()
    {
        Assembly assembly = typeof(ResourceExtractor).Assembly;
        string folder = Path.Combine(new SilverRootPath().RootFolderPath, "Resources");
        foreach (string name in assembly.GetManifestResourceNames())
        {
            if (name.EndsWith(".g.resources"))
            {
                continue;
            }

            string path = Path.Combine(folder, name);
            if (File.Exists(path))
            {
                continue;
            }

            Directory.CreateDirectory(folder);
            using (Stream resource = assembly.GetManifestResourceStream(name))
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }
        }
    }
}
