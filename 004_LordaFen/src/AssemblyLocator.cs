/*
 * Records the executing assembly's file location and derives a root path from it: three
 * GetDirectoryName steps give the install directory and a fourth gives the root, so A\B\C\D\x.dll
 * yields A.
 */
using System.IO;
using System.Reflection;
using SilverUtil.SilverPathUtil;

sealed class AssemblyLocator
{
    string _assemblyPath;

    public AssemblyLocator()
    {
        SetAssemblyPath(Assembly.GetExecutingAssembly().Location);
    }

    public string GetAssemblyPath()
    {
        return _assemblyPath;
    }

    void SetAssemblyPath(string path)
    {
        _assemblyPath = path;
    }

    string GetInstallDirectory()
    {
        return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(GetAssemblyPath())));
    }

    public SilverRootPath GetRootPath()
    {
        return new SilverRootPath(Path.GetDirectoryName(GetInstallDirectory()));
    }
}
