/*
 * Reads a Server-Sent Events stream line by line and folds its JSON data events into one
 * ValidationResult. Delta text is appended to the log and passed to the callback, and warnings are
 * collected without duplicates. Success, error and done events record their flags or details.
 * Reading stops at the end of the stream or once the result reports enabled, which the done event
 * requests.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

internal static class SseStreamParser
{
    /// <summary>
    /// Server-Sent Events 形式のストリームを読み取り、結果を集約する。
    /// </summary>
    /// <param name="stream">読み取るストリーム。</param>
    /// <param name="onData">テキスト受信時に呼び出すコールバック。</param>
    /// <param name="cancellation">キャンセルトークン。</param>
    /// <returns>集約した結果。</returns>
    internal static async Task<ValidationResult> ParseStreamAsync(Stream stream, Action<string> onData, CancellationToken cancellation)
    {
        var result = new ValidationResult();
        // A null stream yields an empty result instead of an exception.
        if (stream == null)
        {
            return result;
        }

        // The reader disposes the stream when it finishes, so the caller's stream is closed on
        // return or when cancellation throws.
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                // Checked only between lines, so a pending ReadLineAsync is not interrupted.
                // Cancellation throws OperationCanceledException rather than returning a partial
                // result.
                cancellation.ThrowIfCancellationRequested();

                // Blank lines, comment lines starting with ':' and other fields such as event: or
                // id: are ignored; each data: line is parsed on its own.
                if (line.Length == 0 || line[0] == ':' || !line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                // Drops the five-character "data:" prefix, so "data: {"type":"done"}" yields
                // {"type":"done"}.
                string payload = line.Substring(5).Trim();
                if (payload.Length == 0)
                {
                    continue;
                }

                JObject json;
                try
                {
                    json = JObject.Parse(payload);
                }
                catch
                {
                    // A malformed payload is skipped without recording an error.
                    continue;
                }

                string eventType = json.Value<string>("type");
                if (eventType == "delta")
                {
                    string text = json.Value<string>("text");
                    if (!string.IsNullOrEmpty(text))
                    {
                        result.Log.Append(text);
                        onData?.Invoke(text);
                    }
                }
                else if (eventType == "warning")
                {
                    string warning = json.Value<string>("warning");
                    // Duplicate warning texts are kept once, in first-seen order.
                    if (!string.IsNullOrEmpty(warning) && !result.Errors.Contains(warning))
                    {
                        result.Errors.Add(warning);
                    }
                }
                else if (eventType == "success")
                {
                    result.IsValid(true);
                }
                else if (eventType == "error")
                {
                    // An error event records its code and message but does not stop reading.
                    result.SetDetail(json.Value<string>("code"));
                    result.ErrorMessage = json.Value<string>("message");
                }
                else if (eventType == "done")
                {
                    result.IsEnabled(true);
                }

                // Checked after every parsed event, so a done event ends reading even if more
                // lines follow.
                if (result.IsEnabled())
                {
                    break;
                }
            }
        }

        return result;
    }
}
