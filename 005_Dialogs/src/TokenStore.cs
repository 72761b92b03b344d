/*
 * Keeps one token snapshot per Windows user in a file under the roaming application data folder.
 * The file is encrypted with DPAPI in CurrentUser scope, so it can only be decrypted under that
 * user's account. All file access is serialized on one lock object. Every operation logs and
 * swallows its exceptions: reads fall back to an empty snapshot, while writes and deletes simply
 * fail. GetOrCreateDeviceId builds on LoadTokens and SaveTokens to keep a stable device id in the
 * same snapshot.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrareRia.Common;
using BrareRia.Services;
using Newtonsoft.Json;
using SilverUtil.Logging;

/// <summary>
/// 令牌快照的本地缓存：以 DPAPI(CurrentUser) 加密后落到用户数据目录。
/// </summary>
internal sealed class TokenStore
{
    private readonly string _filePath;
    /// <summary>
    /// Guards every file operation. Monitor locks are reentrant, so GetOrCreateDeviceId can call
    /// LoadTokens and SaveTokens while already holding this lock.
    /// </summary>
    private readonly object _gate = new object();

    public TokenStore()
    {
        _filePath = BuildFilePath();
    }

    /// <summary>
    /// Returns null when the file is missing or its write time cannot be read.
    /// </summary>
    internal DateTime? GetLastWriteUtc()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }
                return File.GetLastWriteTimeUtc(_filePath);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Never returns null: a missing, empty, undecryptable or unparseable file yields a new empty
    /// snapshot.
    /// </summary>
    public AuthTokenSnapshot LoadTokens()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    Log("令牌文件不存在", SilverUtil.Logging.LogLevel.Debug);
                    return new AuthTokenSnapshot();
                }
                byte[] cipher = File.ReadAllBytes(_filePath);
                if (cipher == null || cipher.Length == 0)
                {
                    Log("令牌文件为空", SilverUtil.Logging.LogLevel.Debug);
                    return new AuthTokenSnapshot();
                }
                // Decryption succeeds only under the Windows user that saved the file; a failure
                // here drops into the catch and returns an empty snapshot.
                byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                AuthTokenSnapshot snapshot = JsonConvert.DeserializeObject<AuthTokenSnapshot>(Encoding.UTF8.GetString(plain ?? new byte[0])) ?? new AuthTokenSnapshot();
                // Token values and the device id are logged through Mask, which shows at most four
                // characters at each end.
                Log("已读取令牌：access=" + Mask(snapshot.AccessToken, 4, 4)
                    + "，refresh=" + Mask(snapshot.RefreshToken, 4, 4)
                    + "，deviceId=" + Mask(snapshot.DeviceId, 4, 4)
                    + "，expires=" + (snapshot.ExpiresAtUtc?.ToString("o") ?? "(无)"), SilverUtil.Logging.LogLevel.Debug);
                return snapshot;
            }
            catch
            {
                Log("读取令牌失败", SilverUtil.Logging.LogLevel.Info);
                return new AuthTokenSnapshot();
            }
        }
    }

    public void SaveTokens(AuthTokenSnapshot snapshot)
    {
        // A null snapshot is stored as an empty one, which replaces any saved tokens and device
        // id.
        if (snapshot == null)
        {
            snapshot = new AuthTokenSnapshot();
        }
        lock (_gate)
        {
            try
            {
                // The folder is created on the first save, and the file is then overwritten in
                // full.
                EnsureDirectory();
                Log("保存令牌：access=" + Mask(snapshot.AccessToken, 4, 4)
                    + "，refresh=" + Mask(snapshot.RefreshToken, 4, 4)
                    + "，deviceId=" + Mask(snapshot.DeviceId, 4, 4)
                    + "，expires=" + (snapshot.ExpiresAtUtc?.ToString("o") ?? "(无)"), SilverUtil.Logging.LogLevel.Info);
                string json = JsonConvert.SerializeObject(snapshot);
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json ?? "{}"), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_filePath, cipher ?? new byte[0]);
                Log("令牌已保存", SilverUtil.Logging.LogLevel.Info);
            }
            catch
            {
                Log("保存令牌失败", SilverUtil.Logging.LogLevel.Info);
            }
        }
    }

    public void ClearTokens()
    {
        lock (_gate)
        {
            try
            {
                // A missing file is not an error; both branches only log.
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                    Log("令牌文件已删除", SilverUtil.Logging.LogLevel.Info);
                }
                else
                {
                    Log("令牌文件不存在，无需删除", SilverUtil.Logging.LogLevel.Info);
                }
            }
            catch
            {
                Log("删除令牌文件失败", SilverUtil.Logging.LogLevel.Info);
            }
        }
    }

    public string GetOrCreateDeviceId()
    {
        lock (_gate)
        {
            // LoadTokens never returns null, so the device id can be checked directly.
            AuthTokenSnapshot snapshot = LoadTokens();
            if (!string.IsNullOrWhiteSpace(snapshot.DeviceId))
            {
                Log("沿用设备 ID：" + Mask(snapshot.DeviceId, 4, 4), SilverUtil.Logging.LogLevel.Info);
                return snapshot.DeviceId;
            }
            // A new id is 32 hex digits from a GUID. It is written back together with whatever
            // tokens were loaded, so existing tokens are kept.
            snapshot.DeviceId = Guid.NewGuid().ToString("N");
            this.SaveTokens(snapshot);
            Log("新建设备 ID：" + Mask(snapshot.DeviceId, 4, 4), SilverUtil.Logging.LogLevel.Info);
            return snapshot.DeviceId;
        }
    }

    private string BuildFilePath()
    {
        // The path is ApplicationData plus a fixed subfolder and a fixed file name with no
        // extension.
        return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordvale"),
            "hquery");
    }

    private void EnsureDirectory()
    {
        string dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    private static void Log(string message, SilverUtil.Logging.LogLevel level)
    {
        LocalLogger.Write(nameof(TokenStore), message, level, string.Empty, 0);
    }

    /// <summary>脱敏：保留头尾若干字符，过短则全部以 * 代替。</summary>
    private static string Mask(string value, int head, int tail)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(空)";
        }
        string trimmed = value.Trim();
        // Example with head and tail of 4: a 16-character value becomes its first 4 characters,
        // then "***", then its last 4. A value of 10 characters or fewer becomes asterisks only,
        // at most 8 of them.
        if (trimmed.Length <= head + tail + 2)
        {
            return new string('*', Math.Min(8, trimmed.Length));
        }
        string start = trimmed.Substring(0, Math.Min(head, trimmed.Length));
        string end = trimmed.Substring(trimmed.Length - Math.Min(tail, trimmed.Length));
        return start + "***" + end;
    }
}
