using System.Runtime.InteropServices;

internal static partial class ShellThumbnailHelper {
    /// <summary>
    /// The shell's item interface; it is only handed from SHCreateItemFromParsingName to the
    /// thumbnail cache, so none of its methods is called here.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
    }
}
