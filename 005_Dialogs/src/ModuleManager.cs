/*
 * Installs, tracks, launches and removes add-on modules kept as subfolders of a modules directory
 * under the program root. Module status is kept in three places that GetInstallState checks
 * against each other: the folder with its manifest.json, the record in LocalModuleStore, and an
 * optional "<name>.pending.json" file. InstallModuleAsync fetches the server registry, downloads
 * the platform zip into ".downloads", checks its SHA-256 and extracts it. If a process that
 * StartModuleProcess launched for the module is still running, the extracted folder is staged
 * through the pending file; otherwise it is moved into place at once. GetModuleEntryPath applies a
 * staged update before the next launch, and _downloadLock plus _installingModules keep two
 * installs of one module from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using BrareRia.Common;
using BrareRia.Models;
using BrareRia.Services;
using Dialogs;
using Newtonsoft.Json;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using SilverUtil.SilverPathUtil;

/// <summary>
/// 模块生命周期管理服务实现
/// </summary>
internal sealed class ModuleManager : IDisposable
{
    #region 字段

    private readonly IDrareriaHttpClient _httpClient;
    private readonly string _rootPath;
    private readonly string _modulesDir;
    /// <summary>
    /// Maps a module name to the PIDs of processes StartModuleProcess launched for it; entries are
    /// removed only by StopModuleProcesses or StopAllProcesses, so exited PIDs stay until then.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<int>> _runningProcesses = new();
    /// <summary>
    /// Guards _installingModules and the placeholder record writes in InstallModuleAsync; the lock
    /// is re-entrant, so GetInstallState can take it again while its caller already holds it.
    /// </summary>
    private readonly object _downloadLock = new();
    /// <summary>
    /// Names of modules with an InstallModuleAsync call in progress; GetInstallState reports
    /// Installing for these ahead of every other check.
    /// </summary>
    private readonly HashSet<string> _installingModules = new();
    private Timer? _cleanupTimer;
    /// <summary>
    /// Invoked with the module name after an install completes or an update is staged; changed only
    /// through the compare-and-swap loops below.
    /// </summary>
    private Action<string>? _onPendingUpdateApplied;

    #endregion

    #region 构造函数

    /// <summary>
    /// 初始化生命周期服务
    /// </summary>
    public ModuleManager(IDrareriaHttpClient httpClient)
    {
        // The root path comes from the registry helper; construction fails with
        // InvalidOperationException when it returns null, so no instance exists without a modules
        // directory.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        var rootPath = SilverRootPath.GetRootPathFromRegister()
            ?? throw new InvalidOperationException("无法获取程序根目录路径");

        _rootPath = rootPath;
        _modulesDir = Path.Combine(_rootPath, DrareriaEnvironment.MODULES_DIR);

        Log($"ModuleManager 初始化，根目录: {_rootPath}, 模块目录: {_modulesDir}");

        // Runs during construction, so folders placed by hand get a manifest and a store record
        // before any state query; its own failures are logged and do not stop construction.
        RegisterLocalModules();

        Log("ModuleManager 初始化完成");
    }

    /// <summary>
    /// 注册内部回调：模块安装或更新完成后触发，通知上层刷新 UI 数据。
    /// </summary>
    public void AddLogListener(Action<string> callback)
    {
        // Lock-free add: the combined delegate is stored only if the field still holds the value
        // it was built from; if another thread changed it meanwhile, CompareExchange returns the
        // newer value and the loop rebuilds from that.
        var current = _onPendingUpdateApplied;
        Action<string>? latest;
        do
        {
            latest = current;
            var next = (Action<string>?)Delegate.Combine(latest, callback);
            current = Interlocked.CompareExchange(ref _onPendingUpdateApplied, next, latest);
        } while (current != latest);
    }

    /// <summary>
    /// 移除模块安装或更新完成后的内部回调。
    /// </summary>
    public void RemoveLogListener(Action<string> callback)
    {
        // Same compare-and-swap loop as AddLogListener; Delegate.Remove drops the last matching
        // occurrence, and removing a callback that was never added leaves the field unchanged.
        var current = _onPendingUpdateApplied;
        Action<string>? latest;
        do
        {
            latest = current;
            var next = (Action<string>?)Delegate.Remove(latest, callback);
            current = Interlocked.CompareExchange(ref _onPendingUpdateApplied, next, latest);
        } while (current != latest);
    }

    #endregion

    #region 公共方法

    /// <summary>
    /// 检查模块安装状态（同时校验目录存在性和三方数据库一致性）
    /// </summary>
    /// <param name="moduleName">模块名</param>
    /// <returns>模块安装状态</returns>
    public InstallState GetInstallState(string moduleName)
    {
        lock (_downloadLock)
        {
            // Checked first, so a module being downloaded reports Installing even though its
            // placeholder record and missing folder would otherwise look like an Error.
            if (_installingModules.Contains(moduleName))
            {
                return InstallState.Installing;
            }
        }
        var moduleDir = GetModuleDir(moduleName);
        var regData = LocalModuleStore.GetModule(moduleName);
        var dirExists = Directory.Exists(moduleDir);
        var dbExists = regData != null;
        // The pending file sits beside the module folders, not inside them, so it survives the
        // folder being replaced.
        var updatePending = File.Exists(Path.Combine(_modulesDir, moduleName + ".pending.json"));

        // The folder and the store record must agree; either one alone means a half-done install
        // or removal and is reported as Error rather than guessed at.
        if (dirExists && !dbExists)
        {
            Log($"IsModuleInstalled: {moduleName} - 目录存在但三方无记录", LogLevel.Debug);
            return InstallState.Error;
        }
        if (!dirExists && dbExists)
        {
            Log($"IsModuleInstalled: {moduleName} - 三方有记录但目录不存在", LogLevel.Debug);
            return InstallState.Error;
        }
        if (!dirExists)
        {
            Log($"IsModuleInstalled: {moduleName} - 既无目录也无记录 → NotInstalled", LogLevel.Debug);
            return InstallState.NotInstalled;
        }
        // Reached only when folder and record both exist, so a pending file without an installed
        // module never yields UpdatePending.
        if (updatePending)
        {
            Log($"IsModuleInstalled: {moduleName} - pending 更新等待重启", LogLevel.Debug);
            return InstallState.UpdatePending;
        }

        Log($"IsModuleInstalled: {moduleName} - 目录+三方均一致 → 已安装，版本: {regData?.Version}", LogLevel.Debug);
        return InstallState.Installed;
    }

    /// <summary>
    /// 读取模块清单并返回版本号（兼容调用方如 DownloadWindow）
    /// </summary>
    /// <param name="moduleName">模块名称</param>
    /// <returns>版本号，未安装返回 null</returns>
    public string? GetInstalledVersion(string moduleName) => ReadModuleManifest(moduleName)?.Version;

    /// <summary>
    /// 读取模块清单并返回本地安装时间（兼容调用方如 DownloadWindow）
    /// </summary>
    /// <param name="moduleName">模块名称</param>
    /// <returns>本地安装时间；未安装或读取失败返回 null</returns>
    public DateTime? GetInstalledAt(string moduleName)
    {
        var manifest = ReadModuleManifest(moduleName);
        if (manifest == null || string.IsNullOrEmpty(manifest.InstalledAt))
        {
            return null;
        }

        // Parsed with the current culture; a value the parser rejects gives null instead of an
        // exception.
        return DateTime.TryParse(manifest.InstalledAt, out var installedAt) ? installedAt : null;
    }

    /// <summary>
    /// 从服务器获取模块注册表
    /// </summary>
    /// <returns>模块列表，失败返回空列表</returns>
    public async Task<List<PluginManifest>> FetchRegistryModulesAsync()
    {
        try
        {
            var url = DrareriaEnvironment.Combine("api/modules/registry");
            Log($"请求模块注册表: {url}", LogLevel.Debug);

            var request = new HttpProxyRequest
            {
                Url = url,
                Method = "GET"
            };

            // Times out after 30000 ms (30 s); any failure, non-200 status, empty body or
            // exception below ends in an empty list, so callers cannot tell an empty registry from
            // a failed request.
            var response = await _httpClient.SendHttpRequestAsync(request, 30000).ConfigureAwait(false);

            if (response.Success && response.StatusCode == 200 && !string.IsNullOrEmpty(response.Body))
            {
                // The body is an envelope whose Data holds the registry; a null envelope, Data or
                // Modules also falls back to an empty list.
                var registry = JsonConvert.DeserializeObject<ServerEnvelope<ServerRegistryResponse>>(response.Body)?.Data;
                Log($"服务器返回模块数: {registry?.Modules?.Count ?? 0}");
                return registry?.Modules ?? new List<PluginManifest>();
            }

            Log($"拉取模块注册表失败，状态码: {response.StatusCode}", LogLevel.Warn);
            return new List<PluginManifest>();
        }
        catch (Exception ex)
        {
            Log($"请求模块注册表异常: {ex.Message}", LogLevel.Warn);
            return new List<PluginManifest>();
        }
    }

    /// <summary>
    /// 从服务器拉取最新模块注册表并同步本地记录
    /// </summary>
    /// <returns>本地已安装的模块名列表</returns>
    public async Task<List<string>> RefreshModulesAsync()
    {
        var installedApps = new List<string>();
        Log("开始从服务器拉取注册表...");
        try
        {
            var result = await FetchRegistryModulesAsync().ConfigureAwait(false);
            Log($"拉取到注册表数据: {result.Count} 个模块", LogLevel.Debug);

            // ToDictionary throws on a null or repeated module name; the catch below then logs it
            // and the method returns an empty list without touching the store.
            var serverDict = result.ToDictionary(m => m.Name!);

            // For each row handed to the callback, server fields are copied over; a module missing
            // from the registry gets its display fields set to null, while ManifestJson keeps its
            // old value.
            LocalModuleStore.Update(row =>
            {
                var serverAppInfo = serverDict.TryGetValue(row.AppName, out var serverData) ? serverData : (PluginManifest?)null;
                var manifest = ReadModuleManifest(row.AppName);

                row.DisplayName   = serverAppInfo?.DisplayName;
                row.Description    = serverAppInfo?.Description;
                row.MinHostVersion = serverAppInfo?.MinAppVersion;
                row.DisplayAreaType = serverAppInfo?.DisplayNaviType;
                row.ManifestJson  = serverAppInfo != null ? JsonConvert.SerializeObject(serverAppInfo) : row.ManifestJson;
                // Version and install date come from the module's own manifest.json, not the
                // server, and are only overwritten when that file has a non-blank value.
                if (!string.IsNullOrWhiteSpace(manifest?.Version))
                {
                    row.Version = manifest!.Version;
                }
                if (!string.IsNullOrWhiteSpace(manifest?.InstalledAt))
                {
                    row.InstallDate = manifest!.InstalledAt;
                }

                installedApps.Add(row.AppName);
            });

            Log($"本地已安装应用: {installedApps.Count} 个");
        }
        catch (Exception ex)
        {
            Log($"拉取注册表失败: {ex.Message}", LogLevel.Warn);
        }

        return installedApps;
    }

    /// <summary>
    /// 下载指定模块
    /// </summary>
    /// <param name="moduleName">模块名称</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>下载结果</returns>
    public async Task<ErrorInfo> InstallModuleAsync(string moduleName, IProgress<FailureInfo>? progress, CancellationToken cancellationToken)
    {
        Log($"开始下载模块: {moduleName}");
        // Checking and marking happen under one lock, so a second concurrent call for the same
        // module sees Installing and returns a failure instead of downloading twice.
        lock (_downloadLock)
        {
            if (GetInstallState(moduleName) == InstallState.Installing)
            {
                Log($"模块 [{moduleName}] 已在下载中，忽略此次请求", LogLevel.Warn);
                return CreateFailed(moduleName, "模块正在下载中，请等待当前下载完成");
            }
            _installingModules.Add(moduleName);
        }

        // These three values drive the finally block, which puts the store back as it was unless
        // RegisterInstalledModule completed.
        var placeholderWritten = false;
        var registered = false;
        InstallManifest? previousRecord = null;
        try
        {
            var moduleList = await FetchRegistryModulesAsync().ConfigureAwait(false);
            var targetModule = moduleList.FirstOrDefault(m => m.Name == moduleName);

            if (targetModule == null)
            {
                return CreateFailed(moduleName, $"模块 [{moduleName}] 不在注册表中");
            }

            Log($"模块 {moduleName} 版本: {targetModule.Version}", LogLevel.Debug);

            // Selects the download entry by OS bitness; a registry entry lacking that key fails
            // without touching the store.
            var platformKey = Environment.Is64BitOperatingSystem ? "win-x64" : "win-x86";
            if (!targetModule.Downloads.TryGetValue(platformKey, out var platformInfo))
            {
                return CreateFailed(moduleName, $"模块不支持平台 {platformKey}");
            }

            Log($"模块 {moduleName} 平台信息: Platform={platformKey}, Size={platformInfo.Size}", LogLevel.Debug);

            // Without a declared installed size, three times the download size is assumed, and 20%
            // is added on top. Example: a 10,485,760-byte zip with InstalledSize 0 gives
            // 31,457,280 bytes estimated, 37,748,736 required, and FormatSize shows "30 MB". If
            // the drive cannot be queried, the check passes.
            var estimatedSize = targetModule.InstalledSize > 0
                ? targetModule.InstalledSize
                : platformInfo.Size * 3;
            if (!HasSufficientDiskSpace(_modulesDir, (long)(estimatedSize * 1.2)))
            {
                return CreateFailed(moduleName, $"磁盘空间不足，需要约 {FormatSize(estimatedSize)}");
            }

            Log($"模块 {moduleName} 预计大小: {FormatSize(estimatedSize)}", LogLevel.Debug);

            lock (_downloadLock)
            {
                // A placeholder record with an in-progress version is written before the download.
                // RegisterInstalledModule replaces it on a direct install; otherwise the record
                // held before is put back when the attempt ends.
                previousRecord = LocalModuleStore.GetModule(moduleName);
                // The placeholder version text marks the record as in progress, so from here on
                // the store and the folder disagree until the finally block or
                // RegisterInstalledModule resolves it.
                LocalModuleStore.SetModule(moduleName, new InstallManifest
                {
                    Version = "下载中...",
                    InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    Files = new List<string>()
                });
                placeholderWritten = true;
            }
            ReportProgress(progress, ProgressStage.Downloading, 0, $"开始下载 {targetModule.DisplayName}...");
            cancellationToken.ThrowIfCancellationRequested();

            var downloadDir = Path.Combine(_modulesDir, ".downloads");
            Directory.CreateDirectory(downloadDir);
            // Example name: module "abc", version "1.2.0" on 64-bit gives
            // ".downloads\abc.1.2.0.win-x64.zip"; OverwriteExisting replaces a leftover zip from
            // an earlier attempt.
            var tempZipPath = Path.Combine(downloadDir, $"{moduleName}.{targetModule.Version}.{platformKey}.zip");

            var httpRequest = new HttpDownloadBridgeRequest
            {
                Url = platformInfo.Url,
                TargetFilePath = tempZipPath,
                OverwriteExisting = true
            };

            // Download timeout is 600000 ms (10 minutes); on failure the partial zip is removed
            // before returning.
            var downloadResponse = await _httpClient.DownloadHttpFileAsync(httpRequest, 600000).ConfigureAwait(false);

            if (!downloadResponse.Success)
            {
                TryDeleteFile(tempZipPath);
                return CreateFailed(moduleName, $"下载失败: {downloadResponse.ErrorMessage ?? "未知错误"}");
            }

            ReportProgress(progress, ProgressStage.Downloading, 100, "下载完成");
            ReportProgress(progress, ProgressStage.Verifying, 0, "校验文件...");
            cancellationToken.ThrowIfCancellationRequested();

            var actualSha256 = ComputeFileSha256(tempZipPath);
            // ComputeFileSha256 yields lowercase hex, so the case-insensitive compare accepts an
            // uppercase hash from the registry.
            if (!string.Equals(actualSha256, platformInfo.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(tempZipPath);
                return CreateFailed(moduleName, $"校验失败: SHA256 不匹配");
            }

            ReportProgress(progress, ProgressStage.Installing, 0, "解压文件...");
            cancellationToken.ThrowIfCancellationRequested();

            var tempInstallDir = Path.Combine(downloadDir, $"{moduleName}.{targetModule.Version}");
            // ZipFile.ExtractToDirectory throws if a file it extracts already exists, so a
            // leftover folder from an earlier attempt is removed first.
            if (Directory.Exists(tempInstallDir))
            {
                Directory.Delete(tempInstallDir, recursive: true);
            }

            ZipFile.ExtractToDirectory(tempZipPath, tempInstallDir);

            // While a process started through this class for the module still runs, its files
            // stay in place. The extracted folder is kept and its path is recorded in the pending
            // file, and GetModuleEntryPath moves it into place on a later start.
            if (IsModuleInUseByThisProcess(moduleName))
            {
                var pendingJsonPath = Path.Combine(_modulesDir, $"{moduleName}.pending.json");
                var pending = new PendingUpdate
                {
                    ModuleName = moduleName,
                    Version = targetModule.Version!,
                    TempPath = tempInstallDir,
                    CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // The extracted folder is left in ".downloads" and only its path is recorded;
                // registered stays false, so the finally block restores the store record held
                // before this call while the installed files stay unchanged.
                File.WriteAllText(pendingJsonPath, JsonConvert.SerializeObject(pending), Encoding.UTF8);

                ReportProgress(progress, ProgressStage.Completed, 100, $"{targetModule.DisplayName} v{targetModule.Version} 已就绪，下次启动生效");
                TryDeleteFile(tempZipPath);

                // Reported as a success even though the new version is not yet active;
                // GetInstallState now returns UpdatePending for the module.
                _onPendingUpdateApplied?.Invoke(moduleName);

                return CreateSuccess(moduleName, targetModule.Version!);
            }

            // Moves the extracted folder into the module directory and writes the final record;
            // only after this succeeds does the finally block leave the store alone.
            RegisterInstalledModule(moduleName, targetModule.Version!, tempInstallDir, platformInfo.Url, platformInfo.Sha256);
            registered = true;

            TryDeleteFile(tempZipPath);
            // The folder has usually been moved or deleted by RegisterInstalledModule already, so
            // this removes only what may be left.
            TryDeleteDirectory(tempInstallDir);

            ReportProgress(progress, ProgressStage.Completed, 100, $"{targetModule.DisplayName} v{targetModule.Version} 安装完成");
            _onPendingUpdateApplied?.Invoke(moduleName);

            return CreateSuccess(moduleName, targetModule.Version!);
        }
        catch (OperationCanceledException)
        {
            Log($"模块 {moduleName} 下载已取消");
            // Removes files named after the module from the system temp folder; the zip and
            // extraction folder under ".downloads" are not touched here.
            CleanupTempFiles(moduleName);
            return CreateFailed(moduleName, "下载已取消");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"模块 {moduleName} 下载异常: {ex.Message}", LogLevel.Warn);
            CleanupTempFiles(moduleName);
            return CreateFailed(moduleName, $"下载异常: {ex.Message}");
        }
        finally
        {
            lock (_downloadLock)
            {
                // On any failure, cancellation or pending path, the placeholder is replaced by the
                // earlier record, or removed if there was none; the module is then unmarked so
                // later calls can retry.
                if (placeholderWritten && !registered)
                {
                    if (previousRecord != null)
                    {
                        LocalModuleStore.SetModule(moduleName, previousRecord);
                    }
                    else
                    {
                        LocalModuleStore.RemoveModule(moduleName);
                    }
                }
                _installingModules.Remove(moduleName);
            }
        }
    }

    /// <summary>
    /// 卸载模块：停止其进程，删除模块目录、pending 文件及三方记录
    /// </summary>
    /// <param name="moduleName">模块名</param>
    /// <returns>true=清理完成, false=跳过或失败</returns>
    public async Task<bool> CleanupModuleAsync(string moduleName)
    {
        try
        {
            GetModuleInternalName(moduleName);
            var moduleDir = GetModuleDir(moduleName);

            // A module still downloading is left alone, since its placeholder record and temp
            // files belong to the running install.
            lock (_downloadLock)
            {
                if (GetInstallState(moduleName) == InstallState.Installing)
                {
                    Log($"清理模块 {moduleName}: 正在下载中，跳过");
                    return false;
                }
            }

            // Processes are killed, then given 300 ms to exit; if any registered PID is still
            // alive the folder is kept, since open files would block deletion.
            if (IsModuleInUseByThisProcess(moduleName))
            {
                StopModuleProcesses(moduleName);
                await Task.Delay(300).ConfigureAwait(false);

                if (IsModuleInUseByThisProcess(moduleName))
                {
                    Log($"清理模块 {moduleName}: 进程仍在运行，跳过");
                    return false;
                }
            }

            if (Directory.Exists(moduleDir))
            {
                // The folder goes first, then the pending file, then the store record; an
                // exception partway leaves the later steps undone and returns false.
                Directory.Delete(moduleDir, recursive: true);
                Log($"清理模块 {moduleName}: 已删除目录 {moduleDir}");
            }

            TryDeleteFile(Path.Combine(_modulesDir, $"{moduleName}.pending.json"));
            LocalModuleStore.RemoveModule(moduleName);
            return true;
        }
        catch (Exception ex)
        {
            Log($"清理模块 {moduleName} 失败: {ex.Message}", LogLevel.Warn);
            return false;
        }
    }

    /// <summary>
    /// 清理过期的临时下载目录和文件
    /// </summary>
    public void CleanupTempFiles()
    {
        try
        {
            // Works on the system temp folder, not the modules directory's ".downloads".
            var downloadDir = Path.Combine(Path.GetTempPath(), DrareriaEnvironment.CLIENT_TEMP_DIR);
            if (!Directory.Exists(downloadDir))
            {
                return;
            }

            // Anything last written more than one day ago by local clock is removed; each failed
            // deletion is ignored on its own so one locked entry does not stop the rest.
            var cutoffTime = DateTime.Now.AddDays(-1);

            foreach (var dir in Directory.GetDirectories(downloadDir))
            {
                try
                {
                    if (Directory.GetLastWriteTime(dir) < cutoffTime)
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                }
                catch
                {
                }
            }

            foreach (var file in Directory.GetFiles(downloadDir, "*.*"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoffTime)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }

            Log("清理过期下载目录完成");
        }
        catch (Exception ex)
        {
            Log($"清理下载目录失败: {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// 启动模块进程并登记
    /// </summary>
    /// <param name="moduleName">模块名</param>
    /// <param name="args">启动参数</param>
    public Process? StartModuleProcess(string moduleName, string args)
    {
        // Resolving the path may first apply a staged update, so a launch is also the point where
        // pending updates take effect.
        var exePath = GetModuleEntryPath(moduleName);
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException($"模块启动文件不存在：{exePath}");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exePath)
        };

        // Process.Start can return null; only a real process gets its PID recorded, and the
        // Process object is handed to the caller, who owns disposing it.
        var process = Process.Start(startInfo);
        if (process != null)
        {
            _runningProcesses.GetOrAdd(moduleName, _ => new ConcurrentBag<int>()).Add(process.Id);
            Log($"登记模块进程: {moduleName} PID={process.Id}");
        }
        return process;
    }

    /// <summary>
    /// 移除模块进程登记
    /// </summary>
    /// <param name="moduleName">模块名</param>
    public void StopModuleProcesses(string moduleName)
    {
        // The registry entry is removed before killing, so the module counts as not in use as soon
        // as this returns, even if a kill failed; errors such as an already exited PID are
        // ignored.
        if (_runningProcesses.TryRemove(moduleName, out var processIds))
        {
            foreach (var pid in processIds)
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    p.Kill();
                }
                catch { }
            }
            Log($"移除模块进程登记及进程: {moduleName}");
        }
    }

    /// <summary>
    /// 清理所有模块进程登记
    /// </summary>
    public void StopAllProcesses()
    {
        // Kills every recorded PID, ignoring failures, then empties the whole map.
        foreach (var kvp in _runningProcesses)
        {
            foreach (var pid in kvp.Value)
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    p.Kill();
                }
                catch { }
            }
        }
        _runningProcesses.Clear();
        Log("清理所有模块进程登记及进程");
    }

    /// <summary>
    /// 记录模块清理日志
    /// </summary>
    public void LogStopped()
    {
        Log("处理模块清理...");
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Only the timer is released; running module processes are not stopped here.
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 获取模块目录路径
    /// </summary>
    private string GetModuleDir(string moduleName)
    {
        return Path.Combine(_modulesDir, moduleName);
    }

    /// <summary>
    /// 获取模块入口程序完整路径（优先读取清单中的可执行文件）
    /// </summary>
    private string GetModuleEntryPath(string moduleName)
    {
        var pendingJsonPath = Path.Combine(_modulesDir, $"{moduleName}.pending.json");
        // A staged update is applied only when its folder still exists; if the folder is gone the
        // pending file stays and nothing is applied.
        if (File.Exists(pendingJsonPath))
        {
            var pending = JsonConvert.DeserializeObject<PendingUpdate>(File.ReadAllText(pendingJsonPath, Encoding.UTF8));
            if (pending != null && Directory.Exists(pending.TempPath))
            {
                ApplyPendingUpdateCore(moduleName, pending);
            }
        }

        var manifest = ReadModuleManifest(moduleName);
        // Default entry is "<module>.exe"; otherwise the first ".exe" in manifest file order wins,
        // which can be a path under a subfolder such as "bin\tool.exe".
        var firstFileName = $"{moduleName}.exe";

        if (manifest?.Files != null)
        {
            var firstFile = manifest.Files.FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            if (firstFile != null)
            {
                firstFileName = firstFile;
            }
        }

        return Path.Combine(GetModuleDir(moduleName), firstFileName);
    }

    /// <summary>
    /// 应用 pending 更新到模块目录
    /// </summary>
    private void ApplyPendingUpdateCore(string moduleName, PendingUpdate pending)
    {
        // Returns without changes while a launched process still runs, so the pending file remains
        // and a later launch tries again.
        if (IsModuleInUseByThisProcess(moduleName))
        {
            return;
        }

        var moduleDir = GetModuleDir(moduleName);
        if (Directory.Exists(moduleDir))
        {
            Directory.Delete(moduleDir, recursive: true);
        }

        // If the archive held a single top-level folder named after the module, that folder
        // becomes the module directory and the rest of the extraction folder is deleted; otherwise
        // the whole extraction folder is moved in. Both paths are under the modules directory, so
        // Directory.Move stays on one volume.
        var tempModuleDir = Path.Combine(pending.TempPath, moduleName);
        Directory.CreateDirectory(Path.GetDirectoryName(moduleDir)!);

        if (Directory.Exists(tempModuleDir))
        {
            Directory.Move(tempModuleDir, moduleDir);
            Directory.Delete(pending.TempPath, recursive: true);
        }
        else
        {
            Directory.Move(pending.TempPath, moduleDir);
        }

        // Rewrites manifest.json with the staged version and a fresh file list; the store record
        // is left as it was.
        SaveModuleManifest(moduleName, pending.Version, null, pending.TempPath, null);

        var pendingJsonPath = Path.Combine(_modulesDir, $"{moduleName}.pending.json");
        TryDeleteFile(pendingJsonPath);

        Log($"已应用 pending 更新: {moduleName} -> {pending.Version}");
    }

    /// <summary>
    /// 检查模块是否正在被本进程使用（有运行中的进程引用）
    /// </summary>
    private bool IsModuleInUseByThisProcess(string moduleName)
    {
        // A module counts as in use whenever any PID registered for it still belongs to a running
        // process.
        if (_runningProcesses.TryGetValue(moduleName, out var processIds))
        {
            // Any recorded PID that still maps to a live process makes the module count as in use;
            // a PID that can no longer be opened counts as not running.
            return processIds.Any(pid =>
            {
                try
                {
                    using var p = Process.GetProcessById(pid);
                    return !p.HasExited;
                }
                catch
                {
                    return false;
                }
            });
        }
        return false;
    }

    /// <summary>
    /// 注册已安装模块到三方数据
    /// </summary>
    private void RegisterInstalledModule(string moduleName, string version, string zipPath, string? downloadUrl, string? sha256)
    {
        // zipPath here receives the extraction folder, not the zip; the old module directory is
        // deleted before the new one is moved in, using the same nested-folder rule as
        // ApplyPendingUpdateCore.
        var moduleDir = GetModuleDir(moduleName);
        if (Directory.Exists(moduleDir))
        {
            Directory.Delete(moduleDir, recursive: true);
        }

        var tempModuleDir = Path.Combine(zipPath, moduleName);
        Directory.CreateDirectory(Path.GetDirectoryName(moduleDir)!);

        if (Directory.Exists(tempModuleDir))
        {
            Directory.Move(tempModuleDir, moduleDir);
            Directory.Delete(zipPath, recursive: true);
        }
        else
        {
            Directory.Move(zipPath, moduleDir);
        }

        SaveModuleManifest(moduleName, version, null, downloadUrl, sha256);

        // Paths are made relative to the module directory. Example: "...\modules\abc\bin\x.dll"
        // becomes "bin\x.dll". This list is taken after the manifest was written, so it includes
        // manifest.json.
        var files = Directory.GetFiles(moduleDir, "*.*", SearchOption.AllDirectories)
            .Select(f => f.Substring(moduleDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .ToList();

        // Overwrites the placeholder written by InstallModuleAsync, and resets the silent update
        // failure count to zero.
        LocalModuleStore.SetModule(moduleName, new InstallManifest
        {
            Version = version,
            InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            SourceUrl = downloadUrl,
            Files = files,
            LastCheckAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            SilentUpdateFailures = 0
        });
    }

    /// <summary>
    /// 保存模块清单（manifest.json）
    /// </summary>
    private void SaveModuleManifest(string moduleName, string version, string? moduleDir, string? downloadUrl, string? sha256)
    {
        // A null directory means the module's folder under the modules directory;
        // RegisterLocalModules passes its own folder path instead.
        moduleDir ??= GetModuleDir(moduleName);

        // The file list is gathered before manifest.json is written, so a first write leaves
        // manifest.json out, while a rewrite lists the old one.
        var files = Directory.GetFiles(moduleDir, "*.*", SearchOption.AllDirectories)
            .Select(f => f.Substring(moduleDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .ToList();

        var manifest = new
        {
            name = moduleName,
            version,
            installedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            downloadUrl = downloadUrl ?? string.Empty,
            sha256 = sha256 ?? string.Empty,
            files
        };

        var manifestJson = JsonConvert.SerializeObject(manifest, Formatting.Indented);
        File.WriteAllText(Path.Combine(moduleDir, "manifest.json"), manifestJson, Encoding.UTF8);
    }

    /// <summary>
    /// 读取模块清单内容
    /// </summary>
    private ModuleManifest? ReadModuleManifest(string moduleName)
    {
        var manifestPath = Path.Combine(GetModuleDir(moduleName), "manifest.json");
        // A missing or unparsable manifest both give null, which callers treat as not installed or
        // unknown.
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            var content = File.ReadAllText(manifestPath, Encoding.UTF8);
            return JsonConvert.DeserializeObject<ModuleManifest>(content);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 获取模块的 InternalName（优先从 manifest，不存在则降级到模块名）
    /// </summary>
    private string GetModuleInternalName(string moduleName)
    {
        // Falls back to the module name when no manifest exists or it has no name.
        return ReadModuleManifest(moduleName)?.Name ?? moduleName;
    }

    /// <summary>
    /// 是否扫描 modules 目录下的子目录
    /// </summary>
    internal static bool IsModuleDirectoryName(string dirName)
    {
        // Names starting with "." are skipped, which keeps the ".downloads" staging folder from
        // being treated as a module.
        return !string.IsNullOrEmpty(dirName) && !dirName.StartsWith(".", StringComparison.Ordinal);
    }

    /// <summary>
    /// 注册本地已存在的模块到三方数据
    /// </summary>
    private void RegisterLocalModules()
    {
        try
        {
            if (!Directory.Exists(_modulesDir))
            {
                Directory.CreateDirectory(_modulesDir);
            }
            else
            {
                var subDirs = Directory.GetDirectories(_modulesDir);
                foreach (var subDir in subDirs)
                {
                    var dirName = Path.GetFileName(subDir);
                    if (!IsModuleDirectoryName(dirName))
                    {
                        continue;
                    }

                    var manifestPath = Path.Combine(subDir, "manifest.json");
                    // Only folders lacking manifest.json are registered; folders that already have
                    // one are left untouched, even if the store has no record for them.
                    if (!File.Exists(manifestPath))
                    {
                        var files = Directory.GetFiles(subDir, "*.*", SearchOption.AllDirectories)
                            .Select(f => f.Substring(subDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                            .ToList();

                        SaveModuleManifest(dirName, "本地未知", subDir, null, null);

                        // Uses the folder's local creation time as install date, and the file list
                        // gathered before the manifest was written.
                        LocalModuleStore.SetModule(dirName, new InstallManifest
                        {
                            Version = "本地未知",
                            InstalledAt = Directory.GetCreationTime(subDir).ToString("yyyy-MM-dd HH:mm:ss"),
                            Files = files
                        });

                        Log($"注册本地模块: {dirName}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log($"注册本地模块失败: {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// 计算文件 SHA256
    /// </summary>
    private static string ComputeFileSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hashBytes = sha256.ComputeHash(stream);
        // Produces 64 lowercase hex characters: BitConverter gives "AB-CD-..." pairs, the dashes
        // are removed and the text is lowercased.
        return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// 检查磁盘空间
    /// </summary>
    private static bool HasSufficientDiskSpace(string path, long requiredBytes)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            // A root that cannot be resolved or queried makes the catch return true, so the
            // install proceeds rather than being blocked.
            return drive.AvailableFreeSpace >= requiredBytes;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// 格式化文件大小
    /// </summary>
    private static string FormatSize(long bytes)
    {
        // Uses integer division and rounds down. Example: 1536 bytes shows "1 KB", 1,572,864 bytes
        // shows "1 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024} KB";
        return $"{bytes / (1024 * 1024)} MB";
    }

    /// <summary>
    /// 报告进度
    /// </summary>
    private static void ReportProgress(IProgress<FailureInfo>? progress, ProgressStage stage, int percentage, string? message)
    {
        // A null progress makes this a no-op; the stage goes through SetCause and the percentage
        // through SetCode.
        if (progress != null)
        {
            var info = new FailureInfo();
            info.SetCause(stage);
            info.SetCode(percentage);
            info.Message = message;
            progress.Report(info);
        }
    }

    /// <summary>
    /// 创建成功结果
    /// </summary>
    private static ErrorInfo CreateSuccess(string moduleName, string version)
    {
        // Success carries the module name via SetErrorDetail and the version via SetErrorSource.
        var result = new ErrorInfo();
        result.SetValid(true);
        result.SetErrorDetail(moduleName);
        result.SetErrorSource(version);
        return result;
    }

    /// <summary>
    /// 创建失败结果
    /// </summary>
    private static ErrorInfo CreateFailed(string moduleName, string errorMessage)
    {
        // Failure carries the module name via SetErrorDetail and the reason in ErrorMessage.
        var result = new ErrorInfo();
        result.SetValid(false);
        result.SetErrorDetail(moduleName);
        result.ErrorMessage = errorMessage;
        return result;
    }

    /// <summary>
    /// 删除文件（不抛异常）
    /// </summary>
    private static void TryDeleteFile(string filePath)
    {
        // All exceptions are swallowed, so cleanup calls never hide the result the caller is
        // returning.
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 删除目录（不抛异常）
    /// </summary>
    private static void TryDeleteDirectory(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 清理下载临时文件
    /// </summary>
    private void CleanupTempFiles(string moduleName)
    {
        // A missing temp folder makes the directory queries throw, which the empty catch absorbs.
        var downloadDir = Path.Combine(Path.GetTempPath(), DrareriaEnvironment.CLIENT_TEMP_DIR);

        try
        {
            // The "<module>.*" pattern can also match folders and files of another module whose
            // name begins with this name followed by a dot.
            var tempDirs = Directory.GetDirectories(downloadDir, $"{moduleName}.*");
            foreach (var dir in tempDirs)
            {
                TryDeleteDirectory(dir);
            }

            var zipFiles = Directory.GetFiles(downloadDir, $"{moduleName}.*");
            foreach (var file in zipFiles)
            {
                TryDeleteFile(file);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 记录日志
    /// </summary>
    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        // All messages go to the "lifecycle" log, with Info as the default level.
        LocalLogger.Write("lifecycle", message, level, string.Empty, 0);
    }

    #endregion
}
