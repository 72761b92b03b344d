using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using LordaFen;
using DrareriaInterface.Cdr;
using BrareRia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

/// <summary>
/// 本机 HTTP 推送监听（127.0.0.1）：/push/{op} 交给 AttachBridge 处理，会话推送交给 SessionProvider；
/// /command/{action} 的桥接动作经 CommandRouter 交给该 pid 的 ICdrService。
/// </summary>
internal sealed class LocalHttpServer
{
    private readonly int             _httpPort;
    private readonly SessionProvider _sessionProvider;
    /// <summary>
    /// Maps a pid to its ICdrService. When this is null, every command receives a null service.
    /// </summary>
    private readonly Func<int, ICdrService> _resolveCdr;

    public LocalHttpServer(int httpPort, SessionProvider sessionProvider, Func<int, ICdrService> resolveCdr = null)
    {
        _httpPort        = httpPort;
        _sessionProvider = sessionProvider;
        _resolveCdr      = resolveCdr;
    }

    /// <summary>启动 HTTP 监听（端口 &gt; 0 时），在后台线程运行。</summary>
    public void Start()
    {
        if (_httpPort <= 0)
        {
            return;
        }

        // StartListen stays in its accept loop for the life of the listener, so it runs on a
        // thread-pool task instead of on the caller.
        Task.Run(() => StartListen());
    }

    /// <summary>单次监听启动；失败只记日志，不重试。</summary>
    private void StartListen()
    {
        HttpListener listener = new HttpListener();
        try
        {
            listener.Prefixes.Add($"http://127.0.0.1:{_httpPort}/");
            listener.Start();
            LocalLogger.Info(nameof(LocalHttpServer), $"HTTP 推送监听已启动，端口 {_httpPort}", string.Empty, 0);
            // Once the listener is up, the current session state is broadcast; a failure there is
            // ignored so that it cannot stop the listener.
            try { _sessionProvider.BroadcastSessionState(); } catch { }

            // GetContext blocks until a request arrives, and each request is fully handled before
            // the next one is accepted. The loop ends only when an exception escapes, after which
            // the finally block stops the listener.
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                this.HandleRequest(ctx);
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(LocalHttpServer), "HTTP 监听器异常：" + ex.Message, string.Empty, 0);
        }
        finally
        {
            try { listener.Stop(); } catch { }
        }
    }

    private void HandleRequest(HttpListenerContext ctx)
    {
        try
        {
            var request = ctx.Request;
            string path = request.Url.AbsolutePath ?? "/";
            // Command routes are checked first. Any path outside /command/ and /push/ gets
            // {"ok":false}.
            if (path.StartsWith("/command/", StringComparison.OrdinalIgnoreCase))
            {
                HandleCommand(ctx, path.Substring("/command/".Length).Trim('/'));
                return;
            }
            if (!path.StartsWith("/push/", StringComparison.OrdinalIgnoreCase))
            {
                RespondJson(ctx, new JObject { ["ok"] = false });
                return;
            }
            string op = path.Substring("/push/".Length).Trim('/');
            // The health op is not an AttachBridge push: its body is session state and goes to
            // HandleSessionPush.
            if (op.Equals("health", StringComparison.OrdinalIgnoreCase))
            {
                HandleSessionPush(ctx);
                return;
            }
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (!AttachBridge.HasPush(op))
            {
                LocalLogger.Warn(nameof(LocalHttpServer), "/push/" + op + "：未知 op，忽略", string.Empty, 0);
                RespondJson(ctx, new JObject { ["ok"] = false });
                return;
            }
            // BeginInvoke queues the handler and returns at once, so the client gets ok=true
            // before the push actually runs, and errors in the handler are only logged.
            DispatchOnUiThread(op, body);
            RespondJson(ctx, new JObject { ["ok"] = true });

        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(LocalHttpServer), "HTTP 请求处理异常：" + ex.Message, string.Empty, 0);
            // Sending the error reply can itself fail, for example when the response is already
            // closed, so that failure is swallowed.
            try { RespondJson(ctx, new JObject { ["ok"] = false }); } catch { }
        }
    }

    /// <summary>The push handlers touch the toolbox's windows, which live on the shell's UI thread.</summary>
    private static void DispatchOnUiThread(string op, string body)
    {
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { AttachBridge.DispatchPush(op, body); }
            catch (Exception ex) { LocalLogger.Warn(nameof(LocalHttpServer), "/push/" + op + "：" + ex.Message, string.Empty, 0); }
        }));
    }

    /// <summary>会话推送：读取登录标记、令牌与会话快照，交给 SessionProvider。</summary>
    private void HandleSessionPush(HttpListenerContext ctx)
    {
        JObject body;
        using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        {
            body = JObject.Parse(reader.ReadToEnd());
        }
        // A missing loggedIn field counts as false, a missing token becomes an empty string, and a
        // missing session leaves the snapshot null.
        bool loggedIn = body.Value<bool?>("loggedIn").GetValueOrDefault();
        string token = body["token"]?.ToString() ?? string.Empty;
        LordaFen.Bridge.UserSessionSnapshot snapshot = body["session"]?.ToObject<LordaFen.Bridge.UserSessionSnapshot>();
        LocalLogger.Info(nameof(LocalHttpServer), string.Format("会话推送：loggedIn={0}，token 长度={1}", loggedIn, token.Length), string.Empty, 0);
        _sessionProvider.ApplySessionState(loggedIn, token, snapshot);
        RespondJson(ctx, new JObject { ["ok"] = true });
    }

    /// <summary>桥接动作：请求体 {pid, args}，应答为 CommandRouter 的结果。</summary>
    private void HandleCommand(HttpListenerContext ctx, string action)
    {
        JObject body;
        using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        {
            body = JObject.Parse(reader.ReadToEnd());
        }
        // A missing pid becomes 0. Args that are absent or are not a JSON object reach
        // CommandRouter as null.
        int pid = body.Value<int?>("pid").GetValueOrDefault();
        ICdrService cdr = _resolveCdr?.Invoke(pid);
        RespondJson(ctx, CommandRouter.ExecuteCommand(cdr, action, body["args"] as JObject));
    }

    /// <summary>HTTP 应答 JSON。</summary>
    private static void RespondJson(HttpListenerContext ctx, JObject body)
    {
        // The status is always 200, so success or failure is carried only in the JSON body;
        // closing the response ends the exchange.
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
