/*
 * Drives shell refresh work on Windows. RefreshThumbnails creates one thumbnail cache object and
 * asks it for every file with a supported extension in the given folders, at three sizes each;
 * each COM object obtained is released in a finally block. GetOpenShellWindowPaths walks open
 * shell windows through late-bound COM and turns their locations into distinct local paths. The
 * two wait methods poll the default value of one key under the classes root every 300 ms until it
 * matches or is gone. NotifyAssociationChanged broadcasts a shell change notification, and
 * RunOnStaThread runs work on a background single-threaded-apartment thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrareRia.Common;
using SilverUtil.Logging;

internal static partial class ShellThumbnailHelper {
    [ComImport, Guid("F676C15D-596A-4CE2-8234-33996F445DB1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellThumbnailCache {
        [PreserveSig]
        int GetThumbnail([MarshalAs(UnmanagedType.Interface)] IShellItem item, uint size, uint flags, out IntPtr bitmap, out int outFlags, out Guid thumbnailId);
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    /// <summary>
    /// Entries match case-insensitively against what Path.GetExtension returns, so only the form
    /// with a leading dot can match.
    /// </summary>
    internal static readonly string[] SupportedExtensions = { ResourceStrings.fqv(-1226178558), ResourceStrings.fqv(-1226078403), ResourceStrings.fqv(-1226078414), ResourceStrings.fqv(-1226078425), ResourceStrings.fqv(-1226078372) };
    /// <summary>
    /// Pixel sizes requested per file; each entry costs one cache request per file.
    /// </summary>
    private static readonly uint[] ThumbnailSizes = { 48u, 96u, 256u };
    public static int RefreshThumbnails(System.Collections.Generic.IEnumerable<string> folders) {
        int fileCount = 0, cachedCount = 0, failedCount = 0;
        // A null folder sequence is treated as empty, so the method logs zero counts and returns
        // 0.
        System.Collections.Generic.List<string> folderList = new System.Collections.Generic.List<string>(folders ?? new string[0]);
        IShellThumbnailCache cache = null;
        try {
            // If the cache object cannot be created, the outer catch logs it, and the method still
            // logs and returns the counts so far, here zero.
            cache = (IShellThumbnailCache)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(ResourceStrings.fqv(-1226078383))));
            foreach (string folder in folderList) {
                string[] files;
                // A folder that cannot be listed is logged and skipped rather than ending the run.
                try { files = Directory.GetFiles(folder); }
                catch (Exception ex) {
                    LocalLogger.Warn(ResourceStrings.fqv(-1226078231), ResourceStrings.fqv(-1226078362) + folder + ResourceStrings.fqv(-1226174468) + ex.Message);
                    continue;
                }
                foreach (string file in files) {
                    if (!IsSupportedExtension(file)) { continue; }
                    // Counts are per request, fileCount per file. Two supported files give six
                    // requests split between cachedCount and failedCount, and a return value of 2.
                    foreach (uint size in ThumbnailSizes) { if (RequestThumbnail(cache, file, size)) { cachedCount++; } else { failedCount++; } }
                    fileCount++;
                }
            }
        } catch (Exception ex) { LocalLogger.Warn(ResourceStrings.fqv(-1226078231), ResourceStrings.fqv(-1226073959) + ex.Message); } finally { if (cache != null) { ReleaseComObject(cache); } }
        LocalLogger.Info(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226073940), folderList.Count, fileCount, cachedCount, failedCount));
        return fileCount;
    }
    public static void RunOnStaThread(Action callback) {
        // Exceptions from the callback are swallowed because nothing observes the thread. As a
        // background thread it does not keep the process alive, and the caller does not wait for
        // it.
        System.Threading.Thread thread = new System.Threading.Thread(() => { try { callback(); } catch (Exception) { } });
        thread.IsBackground = true; thread.SetApartmentState(System.Threading.ApartmentState.STA); thread.Start();
    }
    public static bool WaitForRegistryValue(string expectedValue, int timeoutMs) {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        // Elapsed time is checked before each read. With a 1000 ms timeout, reads happen near 0,
        // 300, 600 and 900 ms before the method gives up. The comparison ignores case.
        while (watch.ElapsedMilliseconds < timeoutMs) {
            try { if (string.Equals(ReadRegistryDefaultValue(), expectedValue, StringComparison.OrdinalIgnoreCase)) { LocalLogger.Info(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226074085), watch.ElapsedMilliseconds)); return true; } } catch { }
            System.Threading.Thread.Sleep(300);
        }
        LocalLogger.Warn(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226074058), timeoutMs));
        return false;
    }
    public static bool WaitForRegistryClear(int timeoutMs) {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs) {
            // Null also covers a missing key or a non-string value, since ReadRegistryDefaultValue
            // returns null for both.
            try { if (ReadRegistryDefaultValue() == null) { LocalLogger.Info(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226074029), watch.ElapsedMilliseconds)); return true; } } catch { return true; }
            System.Threading.Thread.Sleep(300);
        }
        LocalLogger.Warn(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226073998), timeoutMs));
        return false;
    }
    public static System.Collections.Generic.List<string> GetOpenShellWindowPaths() {
        System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();
        object shell = null, windows = null;
        try {
            // A ProgID that is not registered yields an empty list rather than an error.
            Type shellType = Type.GetTypeFromProgID(ResourceStrings.fqv(-1226073665));
            if (shellType == null) { return paths; }
            shell = Activator.CreateInstance(shellType);
            windows = shell.GetType().InvokeMember(ResourceStrings.fqv(-1226073689), System.Reflection.BindingFlags.InvokeMethod, null, shell, null);
            int count = (int)windows.GetType().InvokeMember(ResourceStrings.fqv(-1226073639), System.Reflection.BindingFlags.GetProperty, null, windows, null);
            for (int index = 0; index < count; index++) {
                string location;
                try {
                    // A window whose item or location cannot be read is skipped; the remaining
                    // windows are still examined.
                    object window = windows.GetType().InvokeMember(ResourceStrings.fqv(-1226073605), System.Reflection.BindingFlags.InvokeMethod, null, windows, new object[] { (object)index });
                    location = (string)window.GetType().InvokeMember(ResourceStrings.fqv(-1226073651), System.Reflection.BindingFlags.GetProperty, null, window, null);
                }
                catch { continue; }
                string localPath = ToLocalPath(location);
                // Locations that are not local file paths are dropped, and repeated folders are
                // kept once, in first-seen order.
                if (localPath != null && !paths.Contains(localPath)) { paths.Add(localPath); }
            }
        } catch (Exception ex) { LocalLogger.Warn(ResourceStrings.fqv(-1226078231), ResourceStrings.fqv(-1226073616) + ex.Message); } finally {
            if (windows != null) { ReleaseComObject(windows); }
            if (shell != null) { ReleaseComObject(shell); }
        }
        return paths;
    }
    internal static string ToLocalPath(string location) {
        if (string.IsNullOrEmpty(location)) { return null; }
        // Only locations starting with the resource prefix, compared case-insensitively, are
        // parsed. A malformed URI, or one that is not a file URI, gives null.
        if (!location.StartsWith(ResourceStrings.fqv(-1226073841), StringComparison.OrdinalIgnoreCase)) { return null; }
        try { Uri uri = new Uri(location); return (uri.IsFile && !string.IsNullOrEmpty(uri.LocalPath)) ? uri.LocalPath : null; } catch { return null; }
    }
    internal static bool IsSupportedExtension(string path) {
        if (string.IsNullOrEmpty(path)) { return false; }
        string extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension)) { return false; }
        foreach (string supported in SupportedExtensions) { if (string.Equals(extension, supported, StringComparison.OrdinalIgnoreCase)) { return true; } }
        return false;
    }
    /// <summary>
    /// Builds a shell item for the path and asks the cache for one size. PreserveSig makes failure
    /// codes return instead of throwing, and only an HRESULT of 0 counts as success. The bitmap
    /// handle and item are released on every path.
    /// </summary>
    private static bool RequestThumbnail(IShellThumbnailCache cache, string path, uint size) {
        IShellItem item = null; IntPtr bitmap = IntPtr.Zero;
        try {
            Guid itemGuid = typeof(IShellItem).GUID;
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref itemGuid, out item);
            int outFlags; Guid thumbnailId;
            return cache.GetThumbnail(item, size, 0x00000004u, out bitmap, out outFlags, out thumbnailId) == 0;
        } catch (Exception ex) { LocalLogger.Debug(ResourceStrings.fqv(-1226078231), ResourceStrings.fqv(-1226073750) + path + ResourceStrings.fqv(-1226174468) + ex.Message); return false; } finally {
            if (bitmap != IntPtr.Zero) { try { System.Runtime.InteropServices.Marshal.Release(bitmap); } catch { } }
            if (item != null) { ReleaseComObject(item); }
        }
    }
    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the wrapper at once. Release errors
    /// are ignored so cleanup inside finally blocks cannot throw.
    /// </summary>
    private static void ReleaseComObject(object comObject) { try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObject); } catch { } }
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    /// <summary>
    /// Logs how long the notify call took in milliseconds; a failure is logged as a warning, not
    /// thrown.
    /// </summary>
    public static void NotifyAssociationChanged() { try { System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew(); SHChangeNotify(0x08000000, 0x3000, IntPtr.Zero, IntPtr.Zero); LocalLogger.Info(ResourceStrings.fqv(-1226078231), string.Format(ResourceStrings.fqv(-1226073853), watch.Elapsed.TotalMilliseconds)); } catch (Exception ex) { LocalLogger.Warn(ResourceStrings.fqv(-1226078231), ResourceStrings.fqv(-1226073769) + ex.Message); } }
    private static string ReadRegistryDefaultValue() {
        // The 64-bit view is tried first, and the first view where the key opens decides the
        // result. A missing or non-string value there returns null without consulting the other
        // view.
        foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Default }) {
            try { using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, view)) using (var subKey = baseKey.OpenSubKey(ResourceStrings.fqv(-1226073451))) if (subKey != null) { return subKey.GetValue(string.Empty) as string; } } catch { }
        }
        return null;
    }
}
