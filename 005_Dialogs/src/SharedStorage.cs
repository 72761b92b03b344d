/*
 * Finds a shared folder (an override, or a subfolder of the local application data folder with an
 * environment-variable fallback) and reads and writes a primary content file and a timestamp file
 * in it. Writes go through WriteFileAtomic, which writes a temporary file beside the target and
 * then replaces or moves it into place while holding a named mutex created once at type
 * initialization. Readers return null or DateTime.MinValue on any failure, WritePrimaryFile
 * throws, and WriteTimestamp only stores a value later than the one already stored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

/// <summary>
/// Shared files in the local application data folder, written atomically under a named mutex.
/// </summary>
internal static class SharedStorage
{
    /// <summary>
    /// Folder used instead of the local application data folder when set.
    /// </summary>
    internal static string overrideDataFolder;

    /// <summary>
    /// Null when neither mutex name could be created; writes then go ahead without the mutex.
    /// </summary>
    private static readonly Mutex UserSessionMutex = CreateUserSessionMutex();
    /// <summary>
    /// After ten seconds without the mutex the write still goes ahead.
    /// </summary>
    private static readonly TimeSpan UserSessionMutexAcquireTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns the shared folder, or null when it cannot be determined.
    /// </summary>
    public static string GetSharedFolder()
    {
        // The override wins without any check that the folder exists.
        if (!string.IsNullOrEmpty(overrideDataFolder))
        {
            return overrideDataFolder;
        }

        try
        {
            // GetFolderPath can return an empty string, hence the environment-variable fallback.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(localAppData))
            {
                localAppData = Environment.GetEnvironmentVariable(ResourceStrings.fqv(-1226089321));
            }

            // Null when neither source gives a value; every caller treats null as no storage.
            return string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, ResourceStrings.fqv(-1226100267));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string GetPrimaryFilePath()
    {
        string sharedFolder = GetSharedFolder();
        if (sharedFolder != null)
        {
            return Path.Combine(sharedFolder, ResourceStrings.fqv(-1226089340));
        }

        return null;
    }

    public static string GetTimestampFilePath()
    {
        string sharedFolder = GetSharedFolder();
        if (sharedFolder != null)
        {
            return Path.Combine(sharedFolder, ResourceStrings.fqv(-1226089298));
        }

        return null;
    }

    /// <summary>
    /// Returns the trimmed content of the primary file, or null when it is missing, empty or unreadable.
    /// </summary>
    public static string ReadPrimaryFile()
    {
        try
        {
            string primaryPath = GetPrimaryFilePath();
            if (string.IsNullOrEmpty(primaryPath) || !File.Exists(primaryPath))
            {
                return null;
            }

            // Trimmed first, so a whitespace-only file also counts as empty and yields null.
            string content = File.ReadAllText(primaryPath).Trim();
            return content.Length == 0 ? null : content;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the readers, throws an IOException when no path is available, and errors from
    /// WriteFileAtomic propagate. The folder is not created here.
    /// </summary>
    public static void WritePrimaryFile(string content)
    {
        string primaryPath = GetPrimaryFilePath();
        if (string.IsNullOrEmpty(primaryPath))
        {
            throw new IOException(ResourceStrings.fqv(-1226089258));
        }

        WriteFileAtomic(primaryPath, content);
    }

    private static Mutex CreateUserSessionMutex()
    {
        try
        {
            // Not initially owned; a failure here falls through to a second name.
            return new Mutex(false, ResourceStrings.fqv(-1226089279));
        }
        catch (Exception)
        {
        }

        try
        {
            return new Mutex(false, ResourceStrings.fqv(-1226089245));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the content to a temporary file and replaces the target with it while holding the mutex.
    /// </summary>
    private static void WriteFileAtomic(string path, string content)
    {
        // Target path plus a suffix and the first eight characters of a new GUID, so concurrent
        // writers get different temporary files in the same folder as the target.
        string tempPath = path + ResourceStrings.fqv(-1226098454) + Guid.NewGuid().ToString(ResourceStrings.fqv(-1226176399)).Substring(0, 8) + ResourceStrings.fqv(-1226098682);
        bool mutexAcquired = false;
        try
        {
            try
            {
                // WaitOne returns false on timeout, leaving mutexAcquired false.
                mutexAcquired = UserSessionMutex != null && UserSessionMutex.WaitOne(UserSessionMutexAcquireTimeout);
            }
            catch (AbandonedMutexException)
            {
                // The mutex left by a thread that exited without releasing it is now owned by this
                // thread, so it counts as acquired and must be released below.
                mutexAcquired = true;
            }
            catch (Exception)
            {
                mutexAcquired = false;
            }

            File.WriteAllText(tempPath, content);
            if (File.Exists(path))
            {
                // The target is swapped in one step with no backup file; Move covers the case
                // where the target does not yet exist.
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        catch (Exception)
        {
            try
            {
                // Removes a leftover temporary file, then rethrows the original error.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception)
            {
            }

            throw;
        }
        finally
        {
            // Released only when owned, since ReleaseMutex throws for a thread that does not own
            // it.
            if (mutexAcquired)
            {
                try
                {
                    UserSessionMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Reads the stored timestamp as UTC, or DateTime.MinValue when it is missing or invalid.
    /// </summary>
    public static DateTime ReadTimestamp()
    {
        try
        {
            string timestampPath = GetTimestampFilePath();
            if (string.IsNullOrEmpty(timestampPath) || !File.Exists(timestampPath))
            {
                return DateTime.MinValue;
            }

            DateTime parsed;
            // Text without a zone is taken as UTC and text with an offset is converted to UTC, so
            // the result is always UTC.
            return DateTime.TryParse(File.ReadAllText(timestampPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) ? parsed : DateTime.MinValue;
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Stores the timestamp when it is later than the stored one.
    /// </summary>
    public static void WriteTimestamp(DateTime timestamp)
    {
        try
        {
            // Example: with 12:00 stored, passing 11:59 or 12:00 returns without writing. Every
            // error in this method is swallowed.
            if (timestamp <= ReadTimestamp())
            {
                return;
            }

            string timestampPath = GetTimestampFilePath();
            if (string.IsNullOrEmpty(timestampPath))
            {
                return;
            }

            // Creates the folder, which WritePrimaryFile does not.
            string directoryPath = Path.GetDirectoryName(timestampPath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Converted to UTC before formatting; a value of unspecified kind is treated as local
            // time by ToUniversalTime.
            WriteFileAtomic(timestampPath, timestamp.ToUniversalTime().ToString(ResourceStrings.fqv(-1226100585), CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
        }
    }
}
