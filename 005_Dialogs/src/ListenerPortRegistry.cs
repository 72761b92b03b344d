/*
 * Tracks which local port each process id listens on and posts JSON to every registered port on
 * 127.0.0.1. AllocatePort hands out increasing ports from 15000, skipping any already registered
 * or any that fails a listener probe. Register and Unregister maintain the pid-to-port map under
 * one lock. Both broadcasts copy the map under that lock, then post to each port outside it. Send
 * failures are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using LordaFen.Bridge;

internal static class ListenerPortRegistry
{
    private static readonly object syncRoot = new object();
    private static readonly Dictionary<int, int> portsByProcess = new Dictionary<int, int>(); // pid -> port
    /// <summary>
    /// Only increases, so a port released by Unregister is not handed out again.
    /// </summary>
    private static int nextPort = 15000;
    /// <summary>
    /// Starts false, so a first BroadcastState with loggedIn false is treated as unchanged and not
    /// sent.
    /// </summary>
    private static bool lastLoggedIn = false;

    public static int AllocatePort()
    {
        lock (syncRoot)
        {
            int port;
            // For example, if 15000 is registered, the loop moves to 15001 and returns it when the
            // probe can start a listener there.
            do { port = nextPort++; } while (portsByProcess.ContainsValue(port) || !IsPortFree(port));
            return port;
        }
    }

    public static void Register(int pid, int port)
    {
        lock (syncRoot) { portsByProcess[pid] = port; }
        SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"pid={pid} 포트 등록", string.Empty, 0);
    }

    public static void Unregister(int pid)
    {
        lock (syncRoot) { portsByProcess.Remove(pid); }
        SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"pid={pid} 포트 해제", string.Empty, 0);
    }

    public static void BroadcastState(bool loggedIn, string statusMsg, UserSessionSnapshot snapshot)
    {
        lock (syncRoot)
        {
            // Checking and updating inside one lock means two concurrent callers cannot both
            // forward the same transition.
            if (loggedIn == lastLoggedIn)
            {
                SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"로그인 상태 변화 없음({loggedIn}) — 전파 생략", string.Empty, 0);
                return;
            }
            lastLoggedIn = loggedIn;
        }
        Dictionary<int, int> targets;
        // The copy lets slow HTTP sends run without holding the lock, and concurrent Register or
        // Unregister calls do not disturb this loop.
        lock (syncRoot) { targets = new Dictionary<int, int>(portsByProcess); }
        SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"로그인 전파 로그인={loggedIn} len={statusMsg?.Length ?? 0} 대상세션={targets.Count}", string.Empty, 0);
        foreach (KeyValuePair<int, int> kv in targets)
            SendStateToSession(kv.Value, loggedIn, statusMsg, snapshot);
    }

    // 모든 세션에 동일 JSON 바디 전파(fire-and-forget)
    public static void BroadcastMessage(string path, string jsonBody)
    {
        Dictionary<int, int> targets;
        lock (syncRoot) { targets = new Dictionary<int, int>(portsByProcess); }
        foreach (KeyValuePair<int, int> kv in targets)
            PostToSession(kv.Value, path, jsonBody);
    }

    private static void PostToSession(int port, string path, string jsonBody)
    {
        try
        {
            // A null body is sent as an empty one.
            byte[] body = Encoding.UTF8.GetBytes(jsonBody ?? string.Empty);
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}{path}");
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/json";
            httpRequest.Timeout = 5000;
            httpRequest.ContentLength = body.Length;
            using (Stream s = httpRequest.GetRequestStream()) { s.Write(body, 0, body.Length); }
            // The response is opened only to complete the request. An error status makes
            // GetResponse throw, which lands in the catch and is logged.
            using (HttpWebResponse r = (HttpWebResponse)httpRequest.GetResponse()) { }
            SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"pid={port} path={path} 전파 성공", string.Empty, 0);
        }
        catch (Exception ex)
        {
            SilverUtil.Logging.LocalLogger.Warn("A5CefMulti", $"pid={port} path={path} 전파 실패 {ex.Message}", string.Empty, 0);
        }
    }

    private static void SendStateToSession(int port, bool loggedIn, string msg, UserSessionSnapshot snap)
    {
        try
        {
            JObject json = new JObject
            {
                ["loggedIn"] = loggedIn,
                ["statusMsg"] = msg ?? string.Empty,
                ["snapshot"] = JToken.FromObject(snap ?? new UserSessionSnapshot { IsLoggedIn = loggedIn })
            };
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/api/session-broadcast");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 5000;
            byte[] body = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
            SilverUtil.Logging.LocalLogger.Info("A5CefMulti", $"pid={port} 전이 전파 성공 loggedIn={loggedIn}", string.Empty, 0);
        }
        catch (Exception ex)
        {
            SilverUtil.Logging.LocalLogger.Warn("A5CefMulti", $"pid={port} 전이 전파 실패 {ex.Message}", string.Empty, 0);
        }
    }

    /// <summary>
    /// A port counts as free only if an HttpListener can start on it. Any exception, such as the
    /// port being in use or access being denied, counts as taken.
    /// </summary>
    private static bool IsPortFree(int port)
    {
        HttpListener probe = new HttpListener();
        try
        {
            probe.Prefixes.Add($"http://127.0.0.1:{port}/");
            probe.Start();
            probe.Stop();
            return true;
        }
        catch { return false; }
        finally { try { probe.Stop(); } catch { } }
    }
}
