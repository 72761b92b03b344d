/*
 * Converts a CDR file to an image by running the external CdrDrv.exe found under the Silver root
 * taken from the registry. ConvertFile checks its inputs and that the tool exists, then writes a
 * JSON request into a temporary mirror file in the output folder. It runs the tool with that
 * file's path and an HMAC of the path, then reads the tool's JSON lines from stdout to decide the
 * result. Every failure path is logged and returns null, and the mirror file is deleted in every
 * case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BrareRia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using SilverUtil.SilverPathUtil;

/// <summary>
/// 通过 Silver 的 ShellPlugin\BrareRia\CdrDrv.exe 转换 CDR 文件：写请求 JSON → 调用 CdrDrv → 解析 stdout。
/// 任一步失败返回 null，由调用方降级处理。
/// </summary>
public static class SilverToolRunner
{
    public static bool IsSilverInstalled()
    {
        try
        {
            // GetSilverShellCdrDrvPath returns null when the registry root is empty; File.Exists
            // then reports false, so a missing root reads as not installed.
            string cdrPath = GetSilverShellCdrDrvPath();
            bool exists = System.IO.File.Exists(cdrPath);
            LocalLogger.Write(
                "BrareRia",
                $"ShellPlugin\\BrareRia\\CdrDrv.exe 路径：{cdrPath}，存在={exists}",
                SilverUtil.Logging.LogLevel.Debug,
                string.Empty,
                0);
            return exists;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("BrareRia", $"检查 SilverShell CdrDrv 失败：{ex.Message}", string.Empty, 0);
            return false;
        }
    }

    public static string ConvertToTempFile(string cdrPath)
    {
        if (string.IsNullOrWhiteSpace(cdrPath))
        {
            return null;
        }
        string tempRoot;
        // Output goes into Hold\BrareRia under the system temp folder. CreateDirectory does
        // nothing if that folder already exists.
        try { tempRoot = System.IO.Path.Combine(Path.GetTempPath(), "Hold", "BrareRia"); Directory.CreateDirectory(tempRoot); }
        catch (Exception ex) { LocalLogger.Warn("BrareRia", "获取系统临时路径失败，降级本地链接：" + ex.Message, string.Empty, 0); return null; }
        // The file name is the first 12 hex digits of a new GUID, with a .png extension.
        string cpgPath = Path.Combine(tempRoot, Guid.NewGuid().ToString("N").Substring(0, 12) + ".png");
        return ConvertFile(cdrPath, cpgPath);
    }

    public static string ConvertFile(string cdrPath, string cpgPath)
    {
        if (string.IsNullOrWhiteSpace(cdrPath) || !File.Exists(cdrPath))
        {
            LocalLogger.Warn("BrareRia", $"cdrPath 不可用：{cdrPath}", string.Empty, 0);
            return null;
        }
        if (string.IsNullOrWhiteSpace(cpgPath))
        {
            LocalLogger.Warn("BrareRia", "cpgPath 为空，跳过前置转换", string.Empty, 0);
            return null;
        }
        if (!IsSilverInstalled())
        {
            LocalLogger.Write("BrareRia", "SilverShell 未启用，跳过前置转换（本地链接降级）", SilverUtil.Logging.LogLevel.Debug, string.Empty, 0);
            return null;
        }

        // The mirror request file lives in the output folder, and that same folder is passed to
        // the tool as its second argument.
        string mirrorDir = Path.GetDirectoryName(cpgPath);
        string mirrorCdr = Path.Combine(mirrorDir, "__MIRROR_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cdr");

        try
        {
            BuildDoc(mirrorCdr, cdrPath, cpgPath);

            // The arguments are the quoted mirror path, the quoted output folder, the quoted
            // literal 1, and the hex HMAC of the mirror path.
            string request = string.Format("--write-doc \"{0}\" \"{1}\" \"{2}\" {3}",
                mirrorCdr, mirrorDir, 1, EncryptKey(mirrorCdr));
            var sw   = Stopwatch.StartNew();
            // The tool gets 180000 ms, which is three minutes, before it is killed.
            var run  = RunProcess(GetSilverShellCdrDrvPath(), request, 180000);
            sw.Stop();

            // RunProcess returns null stdout for a spawn failure, a timeout, or pipes that did not
            // close, so all three cases end here.
            if (run.stdout == null)
            {
                LocalLogger.Warn("BrareRia", $"CdrDrv 执行失败或超时（{sw.ElapsedMilliseconds}ms）", string.Empty, 0);
                return null;
            }

            var sum = ParseResponseLines(run.stdout);
            LocalLogger.Write("BrareRia",
                $"CdrDrv exit={run.exitCode}, elapsed={sw.ElapsedMilliseconds}ms, success={sum.Item1}, cpg={sum.Item2}, error={sum.Item3}",
                sum.Item1 ? SilverUtil.Logging.LogLevel.Debug : SilverUtil.Logging.LogLevel.Warn, string.Empty, 0);
            if (!sum.Item1)
            {
                return null;
            }
            // The path reported by the tool wins. When it reports none, the requested cpgPath is
            // assumed, and in either case the file must exist.
            string final = string.IsNullOrWhiteSpace(sum.Item2) ? cpgPath : sum.Item2;
            if (!File.Exists(final))
            {
                LocalLogger.Warn("BrareRia", $"CpgPath 不存在：{final}", string.Empty, 0);
                return null;
            }
            return final;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("BrareRia", $"前置处理异常：{ex.GetType().Name}：{ex.Message}", string.Empty, 0);
            return null;
        }
        finally
        {
            /* 清理请求文件（无论成败） */
            try { if (File.Exists(mirrorCdr)) File.Delete(mirrorCdr); } catch { }
        }
    }

    /// <summary>写转换请求 JSON（UTF-8 无 BOM）：原件路径 + 输出路径。</summary>
    private static void BuildDoc(string mirrorCdr, string originalCdr, string cpgPath)
    {
        // The request is JSON even though the mirror file carries a .cdr extension. It holds one
        // convertCdrToCpg item that names the source path and the target path.
        var dto = new JObject
        {
            ["requestType"] = 1,
            ["drareriaDocs"] = new JArray
            {
                new JObject { ["action"] = "convertCdrToCpg", ["cdrPath"] = originalCdr, ["cpgPath"] = cpgPath }
            },
        };
        File.WriteAllText(mirrorCdr, dto.ToString(Formatting.None), new UTF8Encoding(false));
    }

    /// <summary>扫描 stdout 的 JSON 行：Done 行给出结果路径或错误，Error 行（exitCode &gt; 0）给出错误；无法解析的行只计数。</summary>
    private static Tuple<bool, string, string> ParseResponseLines(string stdout)
    {
        string cpg = null, error = null;
        int skipped = 0;
        // Example: a plain text line followed by a Done line with success true and a cpgPath gives
        // one skipped line and the result (true, that path, null).
        foreach (string raw in (stdout ?? string.Empty).Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] != '{') { skipped++; continue; }
            try
            {
                var obj = JObject.Parse(line);
                string reqType = (string)obj["requestType"];
                if (reqType == "Done")
                {
                    // A later Done line overwrites the cpg or error value set by an earlier one.
                    if (obj.Value<bool?>("success") == true) cpg = (string)obj["cpgPath"];
                    else error = (string)obj["error"];
                }
                else if (reqType == "Error")
                {
                    int? code = obj.Value<int?>("exitCode");
                    // An Error line sets the error only if none is recorded yet. Any error makes
                    // the overall result false, even when a cpgPath was also reported.
                    if (code > 0 && error == null) error = "CdrDrv Error: " + obj["exitCode"]?.ToString();
                }
            }
            catch (JsonException) { skipped++; }   /* 非 JSON 候选：计数跳过 */
        }
        if (skipped > 0) LocalLogger.Warn("BrareRia", $"CdrDrv stdout 含 {skipped} 条无法解析的行（已跳过）", string.Empty, 0);
        // Success needs both a result path and no error. Empty stdout gives (false, null, null).
        return Tuple.Create(cpg != null && error == null, cpg, error);
    }

    private static string GetSilverShellCdrDrvPath()
    {
        string silverRoot = SilverRootPath.GetRootPathFromRegister();
        if (string.IsNullOrWhiteSpace(silverRoot))
        {
            return null;
        }
        return Path.Combine(silverRoot, "ShellPlugin", "BrareRia", "CdrDrv.exe");
    }

    private static string EncryptKey(string mirrorCdr)
    {
        // Signs the mirror path with HMAC-SHA256 under ExternalToolHelper.HmacKey and returns the
        // digest as 64 lowercase hex characters.
        var hmac = new HMACSHA256(ExternalToolHelper.HmacKey);
        try
        {
            string raw = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(mirrorCdr))).Replace("-", string.Empty).ToLowerInvariant();
            return raw;
        }
        finally { hmac.Dispose(); }
    }

    internal static ProcessStartInfo BuildProcessStartInfo(string filename, string arguments)
    {
        // Standard output and standard error are redirected with UTF-8 decoding, no window is
        // shown, and the working directory is the tool's own folder.
        return new ProcessStartInfo
        {
            FileName               = filename,
            Arguments              = arguments,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            WorkingDirectory       = Path.GetDirectoryName(filename),
            StandardOutputEncoding = Encoding.UTF8,   /* 中文 error/path 正确解码 */
            StandardErrorEncoding  = Encoding.UTF8
        };
    }

    /// <summary>执行工具：启动 → 异步读 stdout/stderr → 限时等退出 → 杀超时进程。不抛异常；失败返回 (-1, null, null)。</summary>
    internal static (int exitCode, string stdout, string stderr) RunProcess(string filename, string arguments, int timeoutMs)
    {
        try
        {
            var psi = BuildProcessStartInfo(filename, arguments);
            using (var proc = Process.Start(psi))
            {
                if (proc == null)
                {
                    return (-1, null, null);
                }

                // Both pipes are drained on separate tasks while the process runs, so the tool
                // cannot block on a full output buffer.
                var stdoutTask = Task.Run(() => proc.StandardOutput.ReadToEnd());
                var stderrTask = Task.Run(() => proc.StandardError.ReadToEnd());

                if (!proc.WaitForExit(timeoutMs))
                {
                    LocalLogger.Warn("BrareRia", $"CdrDrv 超时（{timeoutMs}ms），杀进程", string.Empty, 0);
                    try { proc.Kill(); } catch { }
                    // After a kill, the readers get up to 2 seconds to finish, and their output is
                    // discarded.
                    try { Task.WaitAll(new[] { stdoutTask, stderrTask }, 2000); } catch { }
                    return (-1, null, null);
                }

                // Even after the process exits, the readers get only 5 seconds; if the pipes stay
                // open longer, the result is treated as a failure.
                if (!Task.WaitAll(new[] { stdoutTask, stderrTask }, 5000))
                {
                    LocalLogger.Warn("BrareRia", "CdrDrv 输出管道未及时关闭（进程未杀）", string.Empty, 0);
                    return (-1, null, null);
                }
                string stdout = stdoutTask.Result;
                string stderr = stderrTask.Result;
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    LocalLogger.Write("BrareRia", " stderr: " + stderr.Trim(), SilverUtil.Logging.LogLevel.Debug, string.Empty, 0);
                }
                return (proc.ExitCode, stdout, stderr);
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("BrareRia", $"spawn CdrDrv 失败：{ex.GetType().Name}：{ex.Message}", string.Empty, 0);
            return (-1, null, null);
        }
    }
}
