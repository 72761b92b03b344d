/*
 * Sends one JSON command over a local named pipe and returns the reply, opening a new connection
 * for each request. SendRequest connects and lets WriteAuthAndRequestWithoutResponse answer the
 * server's nonce challenge with an HMAC-SHA256 proof. It then writes the request as one
 * newline-terminated JSON line and reads bytes until the pipe is reported closed, parsing them as
 * one JSON object. Both steps share one deadline. Failures are logged and reported as false rather
 * than thrown.
 */
using BrareRia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 通过 named pipe 发送一行 JSON request：先完成 nonce 认证，再读取 JSON response 直到对端关闭 pipe。
/// </summary>
internal sealed class PipeMessageClient : IDisposable
{
    private readonly int _appId;
    private readonly string _pipeId;
    private readonly int _defaultTimeoutMs;

    public PipeMessageClient(int appId, string mainSessionId, int timeoutMs = 120000)
    {
        _appId = appId;
        // The pipe connected to is named from the session id with ":n" appended.
        _pipeId = mainSessionId + ":n";
        _defaultTimeoutMs = timeoutMs;
    }

    /// <summary>
    /// UTF-8 without a byte order mark, used for every frame in both directions, so no BOM bytes
    /// come before the JSON.
    /// </summary>
    private static readonly Encoding FrameEncoding = new UTF8Encoding(false);
    // 在此填入与服务端共享的 32 字节认证密钥。
    private static readonly byte[] PipeAuthKey = new byte[32];

    /// <summary>
    /// Sends the "Test" command with no payload and a 10 second limit. Returns true only if the
    /// reply parses and has "ok": true.
    /// </summary>
    public bool Ping()
    {
        JObject unused;
        return this.SendRequest("Test", null, out unused, new int?(10000));
    }

    /// <summary>
    /// Runs the authentication handshake on an already connected pipe, before the request is
    /// written: it reads the challenge, checks the nonce and writes the proof. On a timeout, an
    /// early close, bad JSON, bad base64, a nonce that is not 32 bytes, or a failed write, it logs
    /// and returns false. Every exception is caught, so it never throws.
    /// </summary>
    private static bool WriteAuthAndRequestWithoutResponse(NamedPipeClientStream pipe,
        int appId,
        string pipeId,
        int deadlineTick)
    {
        try
        {
            byte[] probeBuffer = new byte[4096];
            // The challenge is taken from this single read of at most 4096 bytes; a zero-byte read
            // counts as a closed pipe.
            PipeIo.PipeIoResult probeResult = PipeIo.TryReadPipeBytes(pipe, probeBuffer, probeBuffer.Length, deadlineTick, out int bytesRead);
            if (probeResult == PipeIo.PipeIoResult.TimedOut)
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] auth challenge read timeout before request send");
                return false;
            }

            if (probeResult == PipeIo.PipeIoResult.Closed || bytesRead == 0)
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] auth challenge closed before request send");
                return false;
            }

            // Expected shape: {"nonce":"<base64>"} plus a line ending, which is trimmed before
            // parsing. Invalid base64 makes FromBase64String throw FormatException, which is
            // caught below.
            string challenge = FrameEncoding.GetString(probeBuffer, 0, bytesRead).TrimEnd('\r', '\n');
            string nonce = JObject.Parse(challenge).Value<string>("nonce");
            if (string.IsNullOrEmpty(nonce))
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] invalid auth challenge before request send bytes={challenge.Length}");
                return false;
            }

            LocalLogger.Write(nameof(PipeMessageClient), $"[{appId}] received auth challenge before request nonceLength={nonce.Length}", LogLevel.Debug);

            byte[] nonceBytes = Convert.FromBase64String(nonce);
            if (nonceBytes.Length != 32)
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] invalid auth nonce length={nonceBytes.Length}");
                return false;
            }

            byte[] proof;
            // The proof is the HMAC-SHA256 of the decoded nonce bytes under the shared key. The
            // 32-byte hash becomes a 44-character base64 string, sent as nonce_token.
            using (var hmac = new HMACSHA256(PipeAuthKey))
            {
                proof = hmac.ComputeHash(nonceBytes);
            }

            string proofBase64 = Convert.ToBase64String(proof);
            var auth = new JObject
            {
                ["nonce_token"] = proofBase64
            };
            string authPayload = auth.ToString(Formatting.None) + "\n";
            byte[] authPayloadBytes = FrameEncoding.GetBytes(authPayload);
            if (!PipeIo.WritePipeBytes(pipe, authPayloadBytes, authPayloadBytes.Length, deadlineTick))
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] auth response write timeout");
                return false;
            }

            ((PipeStream)pipe).Flush();
            LocalLogger.Write(nameof(PipeMessageClient), $"[{appId}] auth response sent before request", LogLevel.Debug);
            return true;
        }
        catch (JsonException jsonEx)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] invalid auth challenge payload bytes={jsonEx.Message}");
            return false;
        }
        catch (FormatException formatEx)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] invalid auth challenge nonce bytes={formatEx.Message}");
            return false;
        }
        catch (IOException ioEx)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] auth challenge read/write failed: {ioEx.Message}");
            return false;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{appId}] auth challenge failed bytes={ex.GetType().Name} - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a response arrived, parsed, and had "ok": true. response stays null
    /// on a transport or parse failure. Once parsing succeeds it holds the parsed object, even when
    /// ok is false or missing.
    /// </summary>
    public bool SendRequest(string command,
        JObject payload,
        out JObject response,
        int? timeoutMs)
    {
        response = null;

        int timeout = timeoutMs ?? _defaultTimeoutMs;
        // The request id is the first 8 of the 32 hex digits of a new GUID. It is sent with the
        // request and written to the log.
        string requestId = Guid.NewGuid().ToString("N").Substring(0, 8);
        var request = new JObject
        {
            ["command"] = command,
            ["request_id"] = requestId
        };
        if (payload != null)
            request["payload"] = payload;

        string requestLine = request.ToString(Formatting.None) + "\n";
        byte[] requestBytes = FrameEncoding.GetBytes(requestLine);
        LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] sending request command={command} requestId={requestId}", LogLevel.Debug);

        // Logs at most the first 30 bytes, as dash-separated hex pairs, so long payloads are not
        // logged in full.
        string requestLinePreview = BitConverter.ToString(requestBytes, 0, Math.Min(requestBytes.Length, 30));
        LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] sending request command bytes={requestBytes.Length} preview={requestLinePreview}", LogLevel.Debug);

        NamedPipeClientStream pipeClient = null;
        try
        {
            // One absolute tick deadline covers the handshake, the request write and every
            // response read. It is computed before connecting, so connect time also uses up the
            // budget. unchecked lets the sum wrap past int.MaxValue instead of throwing.
            int deadlineTick = unchecked(Environment.TickCount + timeout);
            pipeClient = new NamedPipeClientStream(
                ".",
                _pipeId,
                PipeDirection.InOut,
                PipeOptions.Asynchronous
            );
            LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] connecting to pipe path pipeId={_pipeId} timeoutMs={5000}", LogLevel.Debug);

            // Connect throws TimeoutException after 5000 ms, whatever the request timeout is. That
            // exception is caught below and logged as a connection failure.
            pipeClient.Connect(5000);
            LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] connected to pipeId={_pipeId}", LogLevel.Debug);

            ((PipeStream)pipeClient).ReadMode = PipeTransmissionMode.Message;

            // Message read mode is set just above, so one read returns at most one message and the
            // challenge read cannot take in later data. The request is written only after the
            // handshake succeeds.
            if (!WriteAuthAndRequestWithoutResponse(pipeClient, appId: _appId, pipeId: _pipeId, deadlineTick: deadlineTick))
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] failed to send auth response timeout");
                return false;
            }

            if (!PipeIo.WritePipeBytes(pipeClient, requestBytes, requestBytes.Length, deadlineTick))
            {
                LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] failed to send request command={command}" + " bytes without response");
                return false;
            }

            ((PipeStream)pipeClient).Flush();
            LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] sent request bytes={requestBytes.Length}", LogLevel.Debug);

            // pipe 切到字节流模式，读取对端返回的完整 JSON 文档。
            try
            {
                ((PipeStream)pipeClient).ReadMode = PipeTransmissionMode.Byte;
            }
            catch {/*ignore*/}

            using (MemoryStream ms = new MemoryStream())
            {
                // The response has no length prefix. Chunks of up to 64 KiB are appended until the
                // reader reports Closed, and a timeout on any single read abandons the whole
                // response.
                byte[] buffer = new byte[65536];
                while (true)
                {
                    PipeIo.PipeIoResult readResult;
                    int bytesRead;
                    readResult = PipeIo.TryReadPipeBytes(pipeClient, buffer, buffer.Length, deadlineTick, out bytesRead);
                    if (readResult == PipeIo.PipeIoResult.TimedOut)
                    {
                        LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] failed to receive response for command={command}" + $" timeoutMs={timeout}");
                        return false;
                    }

                    if (readResult == PipeIo.PipeIoResult.Closed)
                        break;

                    ms.Write(buffer, 0, bytesRead);
                }

                byte[] allBytes = ms.ToArray();
                if (allBytes.Length == 0)
                {
                    LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] empty response command={command}");
                    return false;
                }

                // Trailing CR/LF is trimmed so a newline-terminated reply still parses; a reply of
                // only whitespace is treated as empty.
                string responseJson = FrameEncoding.GetString(allBytes);
                responseJson = responseJson.TrimEnd('\r', '\n');
                if (string.IsNullOrWhiteSpace(responseJson))
                {
                    LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] empty response command={command}");
                    return false;
                }

                LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] received response preview={responseJson.Substring(0, Math.Min(responseJson.Length, 200))}", LogLevel.Debug);

                response = JObject.Parse(responseJson);
                // A missing or null "ok" counts as false, the same as an explicit false. The error
                // text is logged at debug level only.
                var ok = response.Value<bool?>("ok") ?? false;
                if (ok == false)
                {
                    string reason = response.Value<string>("error") ?? "unknown";
                    LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] request command={command} reason={reason}", LogLevel.Debug);
                }

                return ok;
            }
        }
        catch (TimeoutException)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] cannot connect to pipe path pipeId={_pipeId} connect_timeout_ms={5000}" + " " + "test timed out.");
            return false;
        }
        catch (IOException ioEx)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] pipe I/O failed: {ioEx.Message}");
            return false;
        }
        catch (JsonException jsonEx)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] invalid response json: {jsonEx.Message}");
            return false;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(nameof(PipeMessageClient), $"[{_appId}] pipe request failed: {ex.GetType().Name} - {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on every return path, including the early false returns, so the pipe is
            // disposed once per call; dispose errors are ignored.
            try
            {
                pipeClient?.Dispose();
            }
            catch
            {
            }

            LocalLogger.Write(nameof(PipeMessageClient), $"[{_appId}] request pipe command={command} closed", LogLevel.Debug);
        }
    }

    public void Dispose()
    {
    }
}
