/*
 * Periodically removes old files from a fixed set of the program's temp folders and then removes
 * folders left empty. A single instance owns a timer that first fires 30 seconds after Start and
 * then every 6 hours, and each tick runs RunCleanup, which may also be called directly. An
 * interlocked flag keeps two cleanups from overlapping. Each delete step swallows its own errors,
 * so one locked file does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LordaFen.Common;
using SilverUtil.Logging;

/// <summary>
/// 定期清理临时目录：删除超过保留期的文件，再删除留下的空目录。
/// </summary>
internal sealed partial class TempDirectoryPaths
{
    private static readonly Lazy<TempDirectoryPaths> instance = new Lazy<TempDirectoryPaths>(() => new TempDirectoryPaths());

    private readonly TimeSpan maxFileAge = TimeSpan.FromDays(2d);
    private readonly TimeSpan startDelay = TimeSpan.FromSeconds(30d);
    private readonly TimeSpan cleanupInterval = TimeSpan.FromHours(6d);
    private Timer cleanupTimer;
    /// <summary>
    /// This is 1 while a cleanup runs and 0 otherwise, and it is changed only through Interlocked.
    /// </summary>
    private int isCleanupRunning;

    private TempDirectoryPaths()
    {
    }

    /// <summary>获取唯一实例。</summary>
    public static TempDirectoryPaths GetInstance()
    {
        return instance.Value;
    }

    /// <summary>启动定时清理（重复调用无效）。</summary>
    public void Start()
    {
        if (cleanupTimer != null)
        {
            return;
        }

        cleanupTimer = new Timer(OnTimerTick, null, startDelay, cleanupInterval);
    }

    /// <summary>执行一次清理；已有清理在运行时直接返回。</summary>
    public void RunCleanup()
    {
        if (Interlocked.CompareExchange(ref isCleanupRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Files last written before now minus two days are removed, so a file written three
            // days ago goes and one written yesterday stays.
            var cutoff = DateTime.UtcNow - maxFileAge;
            // Only existing folders are kept, and paths that differ only in case are merged.
            var folders = EnumerateCandidateFolders()
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (folders.Count == 0)
            {
                return;
            }

            foreach (var folder in folders)
            {
                CleanFolderTree(folder, cutoff);
            }
        }
        finally
        {
            Interlocked.Exchange(ref isCleanupRunning, 0);
        }
    }

    /// <summary>The plug-in's own folders under the system temp folder.</summary>
    private static System.Collections.Generic.IEnumerable<string> EnumerateCandidateFolders()
    {
        string temp = Path.GetTempPath();
        yield return Path.Combine(temp, "LordaFen");
        yield return Path.Combine(temp, "LordaFenAIDownloads");
        yield return Path.Combine(temp, "LordaFenSubmit");
        yield return Path.Combine(temp, "LordaFenAiEdit");
        yield return Path.Combine(temp, "CoraDraw");
        yield return Path.Combine(temp, StringTable.bgg(-533182532));
    }

    private static void CleanFolderTree(string folder, DateTime cutoff)
    {
        try
        {
            // An error while enumerating stops this folder and is logged, while errors on single
            // files are swallowed in DeleteIfOlder.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                DeleteIfOlder(file, cutoff);
            }

            DeleteFolderTree(folder);
        }
        catch (Exception ex)
        {
            try
            {
                LocalLogger.Error("TempDirectoryPaths", "清理临时目录失败：" + folder + "，" + ex.Message, string.Empty, 0);
            }
            catch
            {
            }
        }
    }

    private static void DeleteIfOlder(string path, DateTime cutoff)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return;
            }

            if (file.LastWriteTimeUtc >= cutoff)
            {
                return;
            }

            // The read-only flag is cleared first, since deleting a read-only file fails.
            file.IsReadOnly = false;
            file.Delete();
        }
        catch
        {
        }
    }

    private static void DeleteFolderTree(string folder)
    {
        try
        {
            // A parent path is always shorter than its descendants, so sorting by length in
            // descending order tries each child before its parent and removes whole empty chains
            // in one pass.
            var subFolders = Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length)
                .ToList();
            foreach (var subFolder in subFolders)
            {
                DeleteIfEmpty(subFolder);
            }

            // The candidate root itself is removed when nothing is left in it.
            DeleteIfEmpty(folder);
        }
        catch
        {
        }
    }

    private static void DeleteIfEmpty(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            if (Directory.EnumerateFileSystemEntries(folder).Any())
            {
                return;
            }

            Directory.Delete(folder, false);
        }
        catch
        {
        }
    }

    private void OnTimerTick(object state)
    {
        try
        {
            // Exceptions are swallowed here so that none escapes on the timer's thread pool
            // thread.
            RunCleanup();
        }
        catch
        {
        }
    }
}
