using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads a chat completion stream (server-sent events, one "data:" JSON chunk per event, ended by
/// "[DONE]"). Text deltas go to onText as they come and into Buffer; tool-call pieces are joined
/// per index into Entries; the finish reason lands in Title, an error event's message in Footer.
/// </summary>
internal static class StreamResultReader
{
    public static async Task<LogContext> ReadStreamAsync(Stream stream, Action<string> onText, CancellationToken cancellationToken)
    {
        var result = new LogContext();
        var calls = new Dictionary<int, ScanState>();
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                // Cancellation is checked only between lines; a read that is already waiting is
                // not interrupted by the token.
                cancellationToken.ThrowIfCancellationRequested();
                if (!line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                // Substring(5) drops "data:", and Trim removes the optional space after the colon.
                string data = line.Substring(5).Trim();
                // "[DONE]" ends reading even if more lines follow.
                if (data == "[DONE]")
                {
                    break;
                }
                if (data.Length == 0)
                {
                    continue;
                }

                JObject chunk;
                try
                {
                    chunk = JObject.Parse(data);
                }
                catch (JsonException)
                {
                    // A malformed chunk is skipped instead of failing the whole reply.
                    continue;
                }

                JToken error = chunk["error"];
                if (error != null && error.Type != JTokenType.Null)
                {
                    // An error object gives its message, or its compact JSON when it has none; any
                    // other error gives its text. Reading stops, keeping the text already
                    // collected.
                    result.Footer = error.Type == JTokenType.Object ? (string)error["message"] ?? error.ToString(Formatting.None) : error.ToString();
                    break;
                }

                // Only the first choice is read; any others are ignored.
                var choice = (chunk["choices"] as JArray)?.First as JObject;
                if (choice == null)
                {
                    continue;
                }

                var delta = choice["delta"] as JObject;
                string text = delta?.Value<string>("content");
                if (!string.IsNullOrEmpty(text))
                {
                    result.Buffer.Append(text);
                    onText?.Invoke(text);
                }

                if (delta?["tool_calls"] is JArray toolCalls)
                {
                    foreach (JToken piece in toolCalls)
                    {
                        // A piece without an index starts a new call in the next free slot. For
                        // example, with calls 0 and 1 known, it becomes call 2.
                        int index = piece.Value<int?>("index") ?? calls.Count;
                        ScanState call;
                        if (!calls.TryGetValue(index, out call))
                        {
                            call = new ScanState();
                            calls[index] = call;
                            // Entries keeps the order calls were first seen, while calls maps each
                            // index to the same object for its later pieces.
                            result.Entries.Add(call);
                        }
                        string id = piece.Value<string>("id");
                        // Id and name are kept from the piece that carries them. Later pieces
                        // without them do not clear them.
                        if (!string.IsNullOrEmpty(id))
                        {
                            call.key = id;
                        }
                        string name = piece["function"]?.Value<string>("name");
                        if (!string.IsNullOrEmpty(name))
                        {
                            call.name = name;
                        }
                        // Appending null adds nothing, so a piece without arguments leaves the
                        // text unchanged.
                        call.buffer.Append(piece["function"]?.Value<string>("arguments"));
                    }
                }

                string finishReason = choice.Value<string>("finish_reason");
                if (!string.IsNullOrEmpty(finishReason))
                {
                    // When several chunks carry a finish reason, the last non-empty one is kept.
                    result.Title = finishReason;
                }
            }
        }
        return result;
    }
}
