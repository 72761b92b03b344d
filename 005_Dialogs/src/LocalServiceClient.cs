/*
 * Sends each request as a UTF-8 JSON body to a URL built from the port and an action path, and
 * parses the reply as a JObject. All calls go through ExecuteRequest, and SendRequest supplies a
 * 10-second timeout and a 500 ms slow-call warning. Any failure is logged and returned as null, so
 * callers never see a transport exception. The getters also return null unless the reply's status
 * flag is true.
 */
using BrareRia.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SilverUtil.Logging;

/// <summary>
/// HTTP client for a local service on a given port. Each call opens a fresh request.
/// </summary>
internal sealed class LocalServiceClient
{
    private readonly int port;
    public LocalServiceClient(int port)
    {
        this.port = port;
    }
    public void SendCommand(string command, JObject data)
    {
        // The command name is appended to a fixed path prefix, unlike SendAsync, which passes its
        // action through unchanged. The reply is discarded.
        SendRequest(ResourceStrings.fqv(-1226123739) + command, data);
    }
    public JObject GetPayload()
    {
        JObject response = SendRequest(ResourceStrings.fqv(-1226068390), null);
        // Value<bool?> with GetValueOrDefault treats a missing or null status key as false, so
        // such a reply yields null just like a failed request. A result that is not a JSON object
        // also yields null through the as cast.
        if (response == null || !response.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            return null;
        }
        return response[ResourceStrings.fqv(-1226123296)] as JObject;
    }
    public void SendKeyValue(string key, object value)
    {
        JObject body = new JObject
        {
            [ResourceStrings.fqv(-1226176424)] = key
        };
        // A null value leaves the value key out of the body instead of sending a JSON null.
        if (value != null)
        {
            body[ResourceStrings.fqv(-1226123296)] = JToken.FromObject(value);
        }
        SendRequest(ResourceStrings.fqv(-1226068407), body);
    }
    public JObject GetResult()
    {
        JObject response = SendRequest(ResourceStrings.fqv(-1226068360), null);
        if (response == null || !response.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            return null;
        }
        return response[ResourceStrings.fqv(-1226123296)] as JObject;
    }
    public string GetStringResult()
    {
        JObject response = SendRequest(ResourceStrings.fqv(-1226068381), null);
        if (response != null && response.Value<bool?>(ResourceStrings.fqv(-1226123354)).GetValueOrDefault())
        {
            return response.Value<string>(ResourceStrings.fqv(-1226102618));
        }
        return null;
    }
    public void Disconnect()
    {
        SendRequest(ResourceStrings.fqv(-1226068084), null);
    }
    public Task<JObject> SendAsync(string action, JObject data)
    {
        // Runs the blocking request on the thread pool. When the request fails, the task completes
        // with null rather than faulting.
        return Task.Run<JObject>(() => SendRequest(action, data));
    }
    internal JObject SendRequest(string action, JObject data)
    {
        return ExecuteRequest(action, data, 10000, 500);
    }
    internal JObject ExecuteRequest(string action, JObject data, int timeoutMs, int warnThresholdMs)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format(ResourceStrings.fqv(-1226068042), this.port, action));
            httpWebRequest.Method = ResourceStrings.fqv(-1226176374);
            httpWebRequest.ContentType = ResourceStrings.fqv(-1226153161);
            httpWebRequest.Timeout = timeoutMs;
            httpWebRequest.ReadWriteTimeout = timeoutMs;
            if (data != null)
            {
                // The body is serialized without indentation and measured in bytes, not
                // characters, so ContentLength matches what is written even for non-ASCII text.
                byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Newtonsoft.Json.Formatting.None));
                httpWebRequest.ContentLength = (long)bytes.Length;
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            else
            {
                httpWebRequest.ContentLength = 0L;
            }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        return JObject.Parse(streamReader.ReadToEnd());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This catch handles connection errors, timeouts, HTTP error statuses that GetResponse
            // throws as WebException, and JSON parse failures in the same way.
            LocalLogger.Warn("EDT", ResourceStrings.fqv(-1226068018) + action + ResourceStrings.fqv(-1226068030) + ex.GetType().Name + ResourceStrings.fqv(-1226151122) + ex.Message, "", 0);
            return null;
        }
        finally
        {
            // The finally block runs on both success and failure, so every call is timed. Example:
            // a request that times out after 10000 ms is logged as failed and, being over the 500
            // ms threshold, is also warned as slow.
            double totalMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            LocalLogger.Debug("EDT", string.Format(ResourceStrings.fqv(-1226067983), action, totalMilliseconds), "", 0);
            if (totalMilliseconds >= warnThresholdMs)
            {
                LocalLogger.Warn("EDT", string.Format(ResourceStrings.fqv(-1226068222), action, totalMilliseconds), "", 0);
            }
        }
    }
}
