/*
 * Checks a remote manifest in the background and updates up to five local components from it: two
 * single-package components, two versioned install folders and a payload folder. StartUpdate
 * queues RunUpdateAsync, which fetches the manifest through the injected proxy client and passes
 * it to ApplyManifestAsync. That method compares each component's local version with the
 * manifest's version and, when the local one is older, calls the matching download routine, which
 * fetches an archive with DownloadFileAsync, checks its hash and extracts it. Every routine that
 * installs something records per-file hashes in the shared fileHashes dictionary. The dictionary
 * is written to a JSON file only when at least one component was updated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using SilverUtil.SilverPathUtil;
using BrareRia.Common;

/// <summary>
/// Holds no state across runs except fileHashes, which ApplyManifestAsync recreates on every pass
/// before any download routine writes to it.
/// </summary>
internal sealed class PackageUpdater
{
    /// <summary>
    /// Used only to request the manifest; package archives are downloaded with a separate
    /// HttpClient in DownloadFileAsync.
    /// </summary>
    private readonly IDrareriaHttpClient httpClient;
    /// <summary>
    /// Application base folder, captured once in the constructor; all local version lookups and the
    /// hash manifest file are resolved against it.
    /// </summary>
    private readonly string baseDirectory;
    /// <summary>
    /// Maps a path, relative to the root passed to each install routine, to that file's hash; it is
    /// null until ApplyManifestAsync runs, so the download routines must only be called from there.
    /// </summary>
    private Dictionary<string, string> fileHashes;

    public PackageUpdater(IDrareriaHttpClient httpClient)
    {
        // A null client is rejected here, so every later use of httpClient can skip null checks.
        this.httpClient = httpClient ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226074745));
        baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Returns at once without awaiting the task; RunUpdateAsync catches its own exceptions, so a
    /// failed run shows up only in the log.
    /// </summary>
    public void StartUpdate()
    {
        Task.Run(new Func<Task>(RunUpdateAsync));
    }

    private async Task<JObject> FetchManifestAsync()
    {
        // Returns null on every failure path (unsuccessful response, missing key, network or parse
        // exception), and RunUpdateAsync treats null as "stop".
        try
        {
            WriteLog("正在检测更新组件版本...");
            // ConfigureAwait(false) lets the continuation run on a pool thread, which is fine
            // because nothing here touches UI state.
            HttpProxyResponse response = await httpClient.SendHttpRequestAsync(new HttpProxyRequest { Url = ResourceStrings.fqv(-1226076247) }).ConfigureAwait(false);
            if (!response.Success)
            {
                WriteLog("版本检测接口返回失败状态，请求失败 StatusCode=" + response.StatusCode + " RawBody=" + (response.Body ?? "<empty>"));
                // The exception is never thrown; it is built only so that LocalLogger.Exception
                // gets a message, preferring the proxy's ErrorMessage and otherwise the status
                // code.
                var exception = new Exception(response.ErrorMessage ?? ("版本检测接口返回失败状态! StatusCode=" + (response.StatusCode.ToString() ?? "<empty>")));
                SilverUtil.Logging.LocalLogger.Exception(ResourceStrings.fqv(-1226072395), exception, LogLevel.Error, string.Empty, 0);
                return null;
            }
            // A blank body becomes an empty object, so it fails the key check below instead of
            // throwing. Invalid JSON, or JSON that is not an object, makes JObject.Parse throw,
            // and the catch block handles it.
            JObject body = string.IsNullOrWhiteSpace(response.Body) ? new JObject() : JObject.Parse(response.Body);
            // The manifest counts as valid only when this one top-level key is present; its value
            // is not checked here.
            if (body[ResourceStrings.fqv(-1226076051)] == null)
            {
                string rawBody = response.Body ?? "<empty>";
                WriteLog("版本检测返回内容为空");
                var exception = new Exception("版本检测返回内容为空。StatusCode=" + response.StatusCode + " RawBody=" + (response.Body ?? "<empty>"));
                SilverUtil.Logging.LocalLogger.Exception(ResourceStrings.fqv(-1226072395), exception, LogLevel.Error, rawBody, 0);
                return null;
            }
            return body;
        }
        catch (Exception ex)
        {
            WriteLog("版本检测接口请求异常: " + ex.Message);
            SilverUtil.Logging.LocalLogger.Exception(ResourceStrings.fqv(-1226072395), ex, LogLevel.Error, string.Empty, 0);
            return null;
        }
    }

    /// <summary>
    /// Processes the components in a fixed order: the holder file, the system version, the two
    /// versioned folders, then the payload. A failed download sets no flag but does not stop the
    /// later components. The app-version gate and the missing components object are the only early
    /// exits.
    /// </summary>
    private async Task ApplyManifestAsync(JObject manifest)
    {
        string requiredAppVersion = manifest.Value<string>(ResourceStrings.fqv(-1226076004));
        string currentAppVersion = AppVersionProvider.GetLocalVersionInfo().GetVersionString();
        // If the running app is older than the manifest's minimum, the whole manifest is skipped,
        // so no component is touched. A blank minimum disables the gate.
        if (!string.IsNullOrWhiteSpace(requiredAppVersion) && CompareVersions(currentAppVersion, requiredAppVersion) < 0)
        {
            WriteLog(string.Concat(new string[]
            {
                ResourceStrings.fqv(-1226076029),
                currentAppVersion,
                ResourceStrings.fqv(-1226075987),
                requiredAppVersion,
                ResourceStrings.fqv(-1226075944)
            }));
            return;
        }
        // The as-cast yields null both when the key is absent and when its value is not a JSON
        // object, so both cases take the early return.
        JObject components = manifest[ResourceStrings.fqv(-1226075923)] as JObject;
        if (components == null)
        {
            WriteLog(ResourceStrings.fqv(-1226075932));
            return;
        }
        string tempDir = Path.Combine(baseDirectory, ResourceStrings.fqv(-1226076057));
        // Set by any successful install and checked at the end to decide whether the hash file is
        // written.
        bool updated = false;
        // Recreated per pass with case-insensitive keys, so two paths that differ only in letter
        // case share one entry.
        fileHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The local version comes from the file's version resource, reduced to major.minor.build
        // by GetFileVersion, or null if the file cannot be read.
        string holdLocalVersion = GetFileVersion(Path.Combine(baseDirectory, ResourceStrings.fqv(-1226075752)));
        string holdRemoteVersion = components.Value<string>(ResourceStrings.fqv(-1226075775));
        if (!string.IsNullOrWhiteSpace(holdRemoteVersion))
        {
            // A missing local version is forced to -1, so an unreadable or absent file always
            // triggers a download. For example, null against "2.0.1" gives -1 and takes the
            // download branch.
            int holdComparison = string.IsNullOrWhiteSpace(holdLocalVersion) ? -1 : CompareVersions(holdLocalVersion, holdRemoteVersion);
            if (holdComparison < 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075741), holdLocalVersion ?? ResourceStrings.fqv(-1226147134), ResourceStrings.fqv(-1226129526), holdRemoteVersion));
                if (await DownloadAndExtractPackageAsync(components.Value<string>(ResourceStrings.fqv(-1226075701)), tempDir, ResourceStrings.fqv(-1226075752), components.Value<string>(ResourceStrings.fqv(-1226075665))))
                {
                    updated = true;
                }
            }
            else if (holdComparison == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075876), holdLocalVersion, ResourceStrings.fqv(-1226100832)));
            }
            else
            {
                WriteLog(string.Concat(new string[]
                {
                    ResourceStrings.fqv(-1226075844),
                    holdLocalVersion,
                    ResourceStrings.fqv(-1226075868),
                    holdRemoteVersion,
                    ResourceStrings.fqv(-1226075822)
                }));
            }
        }

        // The same app version as the gate above, read again; this component is compared against
        // its own manifest entry.
        string systemLocalVersion = AppVersionProvider.GetLocalVersionInfo().GetVersionString();
        string systemRemoteVersion = components.Value<string>(ResourceStrings.fqv(-1226075839));
        if (!string.IsNullOrWhiteSpace(systemRemoteVersion))
        {
            // Unlike the holder check, no -1 is forced here: a blank local string makes
            // CompareVersions return 0, which takes the "equal" branch.
            int systemComparison = CompareVersions(systemLocalVersion, systemRemoteVersion);
            if (systemComparison < 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075803), systemLocalVersion, ResourceStrings.fqv(-1226129526), systemRemoteVersion));
                if (await DownloadAndExtractPackageAsync(components.Value<string>(ResourceStrings.fqv(-1226075505)), tempDir, ResourceStrings.fqv(-1226075467), components.Value<string>(ResourceStrings.fqv(-1226075488))))
                {
                    updated = true;
                }
            }
            else if (systemComparison == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075441), systemLocalVersion, ResourceStrings.fqv(-1226100832)));
            }
            else
            {
                WriteLog(string.Concat(new string[]
                {
                    ResourceStrings.fqv(-1226075407),
                    systemLocalVersion,
                    ResourceStrings.fqv(-1226075868),
                    systemRemoteVersion,
                    ResourceStrings.fqv(-1226075822)
                }));
            }
        }

        // The local version is the highest version-named subfolder under this folder, or null if
        // the folder is missing or has no such subfolder.
        string sdkLocalVersion = GetLatestVersionDirectory(Path.Combine(baseDirectory, ResourceStrings.fqv(-1226075621)));
        string sdkRemoteVersion = components.Value<string>(ResourceStrings.fqv(-1226075636));
        if (!string.IsNullOrWhiteSpace(sdkRemoteVersion))
        {
            // A null local version counts as outdated, so a first install happens even though
            // CompareVersions would return 0 for a blank string.
            if (string.IsNullOrWhiteSpace(sdkLocalVersion) || CompareVersions(sdkLocalVersion, sdkRemoteVersion) < 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075598), sdkLocalVersion ?? ResourceStrings.fqv(-1226147134), ResourceStrings.fqv(-1226129526), sdkRemoteVersion));
                // Installs into tempDir, using the same folder name that the local lookup above
                // reads under baseDirectory.
                if (await InstallPackageAsync(components.Value<string>(ResourceStrings.fqv(-1226075554)), tempDir, ResourceStrings.fqv(-1226075621), sdkRemoteVersion, components.Value<string>(ResourceStrings.fqv(-1226075578))))
                {
                    updated = true;
                }
            }
            else if (CompareVersions(sdkLocalVersion, sdkRemoteVersion) == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075529), sdkLocalVersion, ResourceStrings.fqv(-1226100832)));
            }
            else
            {
                WriteLog(string.Concat(new string[]
                {
                    ResourceStrings.fqv(-1226075237),
                    sdkLocalVersion,
                    ResourceStrings.fqv(-1226075868),
                    sdkRemoteVersion,
                    ResourceStrings.fqv(-1226075257)
                }));
            }
        }

        // Same rule as the previous block: the highest version-named subfolder decides the local
        // version.
        string libraryLocalVersion = GetLatestVersionDirectory(Path.Combine(baseDirectory, ResourceStrings.fqv(-1226075230)));
        string libraryRemoteVersion = components.Value<string>(ResourceStrings.fqv(-1226075181));
        if (!string.IsNullOrWhiteSpace(libraryRemoteVersion))
        {
            if (string.IsNullOrWhiteSpace(libraryLocalVersion) || CompareVersions(libraryLocalVersion, libraryRemoteVersion) < 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075147), libraryLocalVersion ?? ResourceStrings.fqv(-1226147134), ResourceStrings.fqv(-1226129526), libraryRemoteVersion));
                if (await InstallPackageAsync(components.Value<string>(ResourceStrings.fqv(-1226075363)), tempDir, ResourceStrings.fqv(-1226075230), libraryRemoteVersion, components.Value<string>(ResourceStrings.fqv(-1226075391))))
                {
                    updated = true;
                }
            }
            else if (CompareVersions(libraryLocalVersion, libraryRemoteVersion) == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226075346), libraryLocalVersion, ResourceStrings.fqv(-1226100832)));
            }
            else
            {
                WriteLog(string.Concat(new string[]
                {
                    ResourceStrings.fqv(-1226075314),
                    libraryLocalVersion,
                    ResourceStrings.fqv(-1226075868),
                    libraryRemoteVersion,
                    ResourceStrings.fqv(-1226075257)
                }));
            }
        }

        string cpgRemoteVersion = components.Value<string>(ResourceStrings.fqv(-1226075274));
        if (!string.IsNullOrWhiteSpace(cpgRemoteVersion))
        {
            // The local payload version comes from CpgLayout; a null result is replaced by a fixed
            // string before comparing, so CompareVersions does not see a blank value and
            // short-circuit to 0.
            string cpgLocalVersion = CpgLayout.GetLatestPayloadVersion(baseDirectory);
            int cpgComparison = CompareVersions(cpgLocalVersion ?? ResourceStrings.fqv(-1226170203), cpgRemoteVersion);
            if (cpgComparison < 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226074979), cpgLocalVersion ?? ResourceStrings.fqv(-1226147134), ResourceStrings.fqv(-1226129526), cpgRemoteVersion));
                // The remote version string is passed as the payload name, so it also selects the
                // payload's subpath inside the extracted folder.
                if (await DownloadCpgPackageAsync(components.Value<string>(ResourceStrings.fqv(-1226074998)), tempDir, cpgRemoteVersion, components.Value<string>(ResourceStrings.fqv(-1226074957))))
                {
                    updated = true;
                }
            }
            else if (cpgComparison == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226074971), cpgLocalVersion, ResourceStrings.fqv(-1226100832)));
            }
            else
            {
                WriteLog(string.Concat(new string[]
                {
                    ResourceStrings.fqv(-1226074934),
                    cpgLocalVersion,
                    ResourceStrings.fqv(-1226075868),
                    cpgRemoteVersion,
                    ResourceStrings.fqv(-1226075257)
                }));
            }
        }

        // Only written when something was installed in this pass, so a run that is fully up to
        // date leaves the existing hash file as it is.
        if (updated)
        {
            JObject jobject = new JObject();
            jobject[ResourceStrings.fqv(-1226074889)] = DateTime.UtcNow.ToString(ResourceStrings.fqv(-1226074905));
            // Stores only the hashes collected in this pass, keyed by relative path. When a key
            // repeats, the later component's value overwrites the earlier one.
            jobject[ResourceStrings.fqv(-1226170277)] = JObject.FromObject(fileHashes);
            File.WriteAllText(Path.Combine(baseDirectory, ResourceStrings.fqv(-1226075105)), jobject.ToString());
            WriteLog(string.Format(ResourceStrings.fqv(-1226075128), fileHashes.Count));
        }
    }

    /// <summary>
    /// Downloads a zip into the system temp folder, optionally checks its hash, and extracts it to
    /// a second temp folder. The extracted tree counts only if it contains a file named
    /// packageName, or failing that one matching a fallback pattern. The whole tree is then copied
    /// over targetDir and hashes are recorded. It returns false instead of throwing on any failure.
    /// </summary>
    private async Task<bool> DownloadAndExtractPackageAsync(string url, string targetDir, string packageName, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        try
        {
            // A new GUID in the name keeps this archive apart from other runs, so
            // DownloadFileAsync normally finds no partial file and starts a fresh download.
            string archivePath = Path.Combine(Path.GetTempPath(), string.Format(ResourceStrings.fqv(-1226072071), packageName, Guid.NewGuid()));
            // The folder and file name are passed separately because DownloadFileAsync combines
            // them again to build the same path.
            if (!await DownloadFileAsync(url, Path.GetTempPath(), Path.GetFileName(archivePath)))
            {
                return false;
            }
            // A blank expected hash skips the check entirely; comparison ignores case, so "ABC"
            // and "abc" match.
            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                string actualHash = ComputeFileHash(archivePath);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    WriteLog(string.Concat(new string[]
                    {
                        ResourceStrings.fqv(-1226073051),
                        packageName,
                        ResourceStrings.fqv(-1226072096),
                        expectedHash,
                        ResourceStrings.fqv(-1226072969),
                        actualHash
                    }));
                    TryDeleteFile(archivePath);
                    return false;
                }
            }
            string extractDir = Path.Combine(Path.GetTempPath(), string.Format(ResourceStrings.fqv(-1226072310), packageName, Guid.NewGuid()));
            Directory.CreateDirectory(extractDir);
            // The extraction folder has a fresh GUID name and is empty, so ExtractToDirectory does
            // not hit an existing file.
            ZipFile.ExtractToDirectory(archivePath, extractDir);
            TryDeleteFile(archivePath);
            // packageName is used as a search pattern across all subfolders, so the package may
            // sit at any depth inside the archive.
            string[] matches = Directory.GetFiles(extractDir, packageName, SearchOption.AllDirectories);
            if (matches.Length == 0)
            {
                matches = Directory.GetFiles(extractDir, ResourceStrings.fqv(-1226072275), SearchOption.AllDirectories);
            }
            if (matches.Length == 0)
            {
                WriteLog(string.Concat(ResourceStrings.fqv(-1226072287), packageName));
                try
                {
                    // Cleanup errors are ignored so that a locked temp file cannot turn a reported
                    // failure into an exception.
                    Directory.Delete(extractDir, true);
                }
                catch
                {
                }
                return false;
            }
            Directory.CreateDirectory(targetDir);
            // Copies the whole extracted tree, not just the matched file, and overwrites files of
            // the same name in targetDir.
            CopyDirectory(extractDir, targetDir);
            try
            {
                Directory.Delete(extractDir, true);
            }
            catch
            {
            }
            // Hashes every matching file now under targetDir, including files that were there
            // before this copy, keyed relative to targetDir.
            foreach (string file in Directory.GetFiles(targetDir, ResourceStrings.fqv(-1226147590), SearchOption.AllDirectories))
            {
                string hash = ComputeFileHash(file);
                if (hash != null)
                {
                    string relativePath = TextUtilities.GetRelativePath(targetDir, file);
                    fileHashes[relativePath] = hash;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            WriteLog(string.Concat(ResourceStrings.fqv(-1226072254), packageName, ResourceStrings.fqv(-1226174468), ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Downloads a zip to a name built from packageName and version, optionally checks its hash,
    /// and replaces installRoot/packageName/version with the archive's contents. It records hashes
    /// relative to installRoot, so keys include the package and version folders.
    /// </summary>
    private async Task<bool> InstallPackageAsync(string url, string installRoot, string packageName, string version, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        try
        {
            // Because the name has no GUID, retrying the same version reuses the same temp path,
            // and DownloadFileAsync then resumes from the partial file's length.
            string archivePath = Path.Combine(Path.GetTempPath(), string.Concat(new string[]
            {
                ResourceStrings.fqv(-1226073039),
                packageName,
                ResourceStrings.fqv(-1226159652),
                version,
                ResourceStrings.fqv(-1226094643)
            }));
            if (!await DownloadFileAsync(url, Path.GetTempPath(), Path.GetFileName(archivePath)))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                string actualHash = ComputeFileHash(archivePath);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    WriteLog(string.Concat(new string[]
                    {
                        ResourceStrings.fqv(-1226073051),
                        packageName,
                        ResourceStrings.fqv(-1226073011),
                        expectedHash,
                        ResourceStrings.fqv(-1226072969),
                        actualHash
                    }));
                    TryDeleteFile(archivePath);
                    return false;
                }
            }
            string installDir = Path.Combine(installRoot, packageName, version);
            // The old version folder is removed first because ExtractToDirectory throws an
            // IOException when a file it would write already exists.
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, true);
            }
            ZipFile.ExtractToDirectory(archivePath, installDir);
            TryDeleteFile(archivePath);
            foreach (string file in Directory.GetFiles(installDir, ResourceStrings.fqv(-1226147590), SearchOption.AllDirectories))
            {
                string hash = ComputeFileHash(file);
                if (hash != null)
                {
                    // Relative to installRoot, not installDir. A file at installRoot/pkg/1.2/x
                    // would get the key "pkg/1.2/x" (written with the platform's path separator).
                    string relativePath = TextUtilities.GetRelativePath(installRoot, file);
                    fileHashes[relativePath] = hash;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            WriteLog(string.Concat(ResourceStrings.fqv(-1226072984), url, ResourceStrings.fqv(-1226129526), ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Downloads the payload archive into a fixed temp subfolder, optionally checks its hash, and
    /// replaces the folder that CpgLayout.GetCpgDir returns with the archive's contents. It then
    /// requires both payload files for payloadName and fails, deleting that folder, if either is
    /// missing.
    /// </summary>
    private async Task<bool> DownloadCpgPackageAsync(string url, string cpgRoot, string payloadName, string expectedHash)
    {
        // Both the URL and the payload name are needed, because the name is used to locate the
        // payload files after extraction.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(payloadName))
        {
            return false;
        }
        try
        {
            string downloadDir = Path.Combine(Path.GetTempPath(), ResourceStrings.fqv(-1226100267), ResourceStrings.fqv(-1226072698));
            string archivePath = Path.Combine(downloadDir, string.Concat(Guid.NewGuid().ToString(ResourceStrings.fqv(-1226176399)), ResourceStrings.fqv(-1226094643)));
            if (!await DownloadFileAsync(url, downloadDir, Path.GetFileName(archivePath)))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                string actualHash = ComputeFileHash(archivePath);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    WriteLog(string.Concat(ResourceStrings.fqv(-1226072644), expectedHash, ResourceStrings.fqv(-1226072969), actualHash));
                    TryDeleteFile(archivePath);
                    return false;
                }
            }
            string cpgDir = CpgLayout.GetCpgDir(cpgRoot);
            // The existing folder is deleted first, so a failed extraction below leaves no payload
            // at all rather than a mix of old and new files.
            if (Directory.Exists(cpgDir))
            {
                Directory.Delete(cpgDir, true);
            }
            ZipFile.ExtractToDirectory(archivePath, cpgDir);
            TryDeleteFile(archivePath);
            string[] payloadFiles = new string[]
            {
                ResourceStrings.fqv(-1226127495),
                ResourceStrings.fqv(-1226100836)
            };
            foreach (string payloadFile in payloadFiles)
            {
                // The third argument is true only for the first file name in payloadFiles, so each
                // name is looked up under its own architecture flag.
                string payloadPath = CpgLayout.GetPayloadPath(cpgRoot, payloadName, payloadFile == ResourceStrings.fqv(-1226127495));
                if (!File.Exists(payloadPath))
                {
                    WriteLog(string.Concat(new string[]
                    {
                        ResourceStrings.fqv(-1226072622),
                        payloadName,
                        ResourceStrings.fqv(-1226098486),
                        payloadFile,
                        ResourceStrings.fqv(-1226072607)
                    }));
                    try
                    {
                        Directory.Delete(cpgDir, true);
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
            // Checks that CpgLayout returns a path for both flag values, logging at Info level if
            // so and at Warn level otherwise; the result does not change the return value.
            bool allArchitecturesPresent = new bool[]
            {
                true,
                false
            }.All((bool use64) => CpgLayout.GetPayloadPath(cpgRoot, payloadName, use64) != null);
            if (allArchitecturesPresent)
            {
                WriteLog(ResourceStrings.fqv(-1226072788));
            }
            else
            {
                SilverUtil.Logging.LocalLogger.Write(ResourceStrings.fqv(-1226072395), ResourceStrings.fqv(-1226072415), LogLevel.Warn, string.Empty, 0);
            }
            // Hashes are keyed relative to cpgRoot, so they include the folder that GetCpgDir
            // adds.
            foreach (string file in Directory.GetFiles(cpgDir, ResourceStrings.fqv(-1226147590), SearchOption.AllDirectories))
            {
                string hash = ComputeFileHash(file);
                if (hash != null)
                {
                    string relativePath = TextUtilities.GetRelativePath(cpgRoot, file);
                    fileHashes[relativePath] = hash;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            WriteLog(string.Concat(ResourceStrings.fqv(-1226072098), url, ResourceStrings.fqv(-1226129526), ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Downloads url into targetDir/fileName with a new HttpClient that has a 30-minute timeout,
    /// resuming when a partial file already exists. It returns true after the body is fully written
    /// and false on a failed status or any exception.
    /// </summary>
    private async Task<bool> DownloadFileAsync(string url, string targetDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(targetDir);
            string filePath = Path.Combine(targetDir, fileName);
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(30.0);
            using (client)
            {
                long existingLength = 0L;
                if (File.Exists(filePath))
                {
                    existingLength = new FileInfo(filePath).Length;
                }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // A non-empty existing file makes this an open-ended Range request starting at
                    // its length. For example, 1,000 bytes on disk asks for bytes 1000 onward.
                    if (existingLength > 0L)
                    {
                        request.Headers.Range = new RangeHeaderValue(new long?(existingLength), null);
                    }
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of being buffered in memory.
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        // A 416 means the server will not serve from that offset. The partial file
                        // is deleted and the method calls itself once more; with no file on disk
                        // it sends no Range header, so it does not loop.
                        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingLength > 0L)
                        {
                            File.Delete(filePath);
                            return await DownloadFileAsync(url, targetDir, fileName).ConfigureAwait(false);
                        }
                        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            return false;
                        }
                        // Only a 206 appends to the partial file. Any other 2xx response is a full
                        // body and recreates the file from the start.
                        FileMode fileMode = (response.StatusCode == HttpStatusCode.PartialContent) ? FileMode.Append : FileMode.Create;
                        using (FileStream fileStream = new FileStream(filePath, fileMode))
                        {
                            await response.Content.CopyToAsync(fileStream).ConfigureAwait(false);
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            WriteLog(ResourceStrings.fqv(-1226075053) + url + ResourceStrings.fqv(-1226129526) + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns "major.minor.build" formatted by a resource format string, or null when reading the
    /// version resource throws, for example because the file does not exist.
    /// </summary>
    private static string GetFileVersion(string path)
    {
        try
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
            return string.Format(ResourceStrings.fqv(-1226074692), versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// All hash comparisons and the recorded hashes go through this one helper, so stored and
    /// expected values come from the same PathUtil routine.
    /// </summary>
    private static string ComputeFileHash(string path)
    {
        return PathUtil.GetFileMd5(path);
    }

    /// <summary>
    /// Returns the name of the subfolder with the highest parsed Version, ignoring names that do
    /// not parse. With "1.9", "1.10" and "tmp", it returns "1.10".
    /// </summary>
    private static string GetLatestVersionDirectory(string root)
    {
        if (!Directory.Exists(root))
        {
            return null;
        }
        try
        {
            return Directory.GetDirectories(root)
                .Select(directory => Path.GetFileName(directory))
                .Where(name => Version.TryParse(name, out _))
                .OrderByDescending(name => new Version(name))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a negative, zero or positive value like CompareTo. Two strings that parse as Version
    /// compare numerically, so "1.2.10" is greater than "1.2.9". If either does not parse, the two
    /// strings are compared ordinally ignoring case. A blank argument always yields 0.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return 0;
        }
        try
        {
            return new Version(left).CompareTo(new Version(right));
        }
        catch
        {
            // The fallback is a plain text comparison, so "1.10a" sorts before "1.9a".
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies files first, then calls itself for each subfolder, overwriting existing files at
    /// every level; files already in the target that have no counterpart in the source are kept.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string destination = Path.Combine(targetDir, Path.GetFileName(file));
            File.Copy(file, destination, true);
        }
        foreach (string directory in Directory.GetDirectories(sourceDir))
        {
            string destination = Path.Combine(targetDir, Path.GetFileName(directory));
            CopyDirectory(directory, destination);
        }
    }

    /// <summary>
    /// Every progress message goes to LocalLogger at Info level under one fixed log name; errors
    /// are logged separately through LocalLogger.Exception.
    /// </summary>
    private static void WriteLog(string message)
    {
        SilverUtil.Logging.LocalLogger.Write(ResourceStrings.fqv(-1226072395), message, LogLevel.Info, string.Empty, 0);
    }

    /// <summary>
    /// Runs on the pool thread that StartUpdate starts. The outer catch keeps an unexpected
    /// exception from ApplyManifestAsync, such as a failed hash-file write, from being lost in an
    /// unobserved task.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        try
        {
            WriteLog(ResourceStrings.fqv(-1226072876));
            JObject manifest = await FetchManifestAsync().ConfigureAwait(false);
            if (manifest == null)
            {
                WriteLog(ResourceStrings.fqv(-1226072842));
                return;
            }
            await ApplyManifestAsync(manifest).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            WriteLog(string.Concat(ResourceStrings.fqv(-1226073075), ex.Message));
        }
    }
}
