/*
 * Runs a multi-round streaming chat with a remote model through the injected HTTP client, keeping
 * one conversation history in _messages across calls. RunAsync captures the caller's
 * synchronization context and moves the work to the thread pool. StreamChatAsync appends the user
 * message, sends the whole history plus the tool list, and reads the streamed reply. When the
 * reply carries tool calls, each is run locally, its output is appended, and the model is asked
 * again, up to eight rounds. Streamed text and tool display names reach the caller through
 * callbacks that Post marshals back to the captured context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.Services.CdrAgent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class CdrChatAgent : IChatAgent
{
    /// <summary>
    /// Every instance's history starts with this prompt as its first entry.
    /// </summary>
    private static readonly string SystemPrompt = StringTable.Get(-533194442);

    private readonly IDrareriaHttpClient _httpClient;
    private readonly List<CdrToolDefinition> _tools;
    /// <summary>
    /// Conversation history, sent whole on every request. It grows with each user message,
    /// assistant reply and tool output, and is only trimmed when cancellation hits during tool
    /// execution.
    /// </summary>
    private readonly List<JObject> _messages;

    /// <summary>
    /// Display names for the built-in tool. GetToolDisplayName consults this only when no
    /// configured tool supplies a display name.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltInToolNames = new Dictionary<string, string>
    {
        { StringTable.Get(-533193587), StringTable.Get(-533193370) }
    };

    public CdrChatAgent(IDrareriaHttpClient httpClient, List<CdrToolDefinition> tools)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(StringTable.Get(-533194402));
        // A null list becomes empty, so only the built-in tool is offered to the model.
        _tools = tools ?? new List<CdrToolDefinition>();
        _messages = new List<JObject>
        {
            new JObject
            {
                [StringTable.Get(-533194635)] = StringTable.Get(-533194421),
                [StringTable.Get(-533194641)] = SystemPrompt
            }
        };
    }

    public async Task RunAsync(string userMessage, Action<string> onChunk, Action<string> onError, CancellationToken cancellationToken)
    {
        // Read before Task.Run, so that callbacks can later be posted back to the caller's context
        // instead of running on the worker thread.
        var syncContext = SynchronizationContext.Current;
        await Task.Run(() => StreamChatAsync(userMessage, onChunk, onError, syncContext, cancellationToken), cancellationToken);
    }

    private async Task StreamChatAsync(string userMessage, Action<string> onChunk, Action<string> onError, SynchronizationContext syncContext, CancellationToken cancellationToken)
    {
        _messages.Add(new JObject
        {
            [StringTable.Get(-533194635)] = StringTable.Get(-533194654),
            [StringTable.Get(-533194641)] = userMessage
        });

        Action<string> emitText = text => Post(syncContext, () => onChunk?.Invoke(text));
        Action<string> emitToolName = name => Post(syncContext, () => onError?.Invoke(name));

        // Each round is one request. A round that ends in tool calls continues, so the model sees
        // the outputs. Eight rounds without a plain reply fall through to the message after the
        // loop.
        for (int round = 0; round < 8; round++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var body = new JObject
            {
                [StringTable.Get(-533194663)] = true,
                [StringTable.Get(-533194684)] = StringTable.Get(-533169873)
            };
            // The full history is serialized on every round, not only the new entries.
            body[StringTable.Get(-533194694)] = new JArray(_messages.ToArray());
            body[StringTable.Get(-533194709)] = BuildToolsArray();

            var request = new HttpProxyRequest
            {
                Method = StringTable.Get(-533177776),
                Url = StringTable.Get(-533194729),
                Body = body.ToString(Formatting.None),
                Headers = new Dictionary<string, string>
                {
                    [StringTable.Get(-533177797)] = StringTable.Get(-533177816)
                }
            };

            var response = await _httpClient.OpenStreamAsync(request, 20000).ConfigureAwait(false);
            // A null or failed response is reported as text through onChunk, and the run ends
            // without any history entry for the reply.
            if (response == null || !response.Success)
            {
                emitText(StringTable.Get(-533194738) + (response?.ErrorMessage ?? StringTable.Get(-533182466)) + StringTable.Get(-533171093));
                return;
            }

            // Disposes the response after reading on every path out of this block, including the
            // continue in the tool branch.
            using (response)
            {
                // Text chunks reach onChunk live while the stream is read; the result also keeps
                // the accumulated text and tool-call entries.
                var result = await StreamResultReader.ReadStreamAsync(response.Stream, emitText, cancellationToken).ConfigureAwait(false);
                // A non-null Footer is shown to the user and ends the run; nothing from this reply
                // is added to history.
                if (result.Footer != null)
                {
                    emitText(StringTable.Get(-533194527) + result.Footer + StringTable.Get(-533171093));
                    return;
                }

                // The tool branch needs at least one entry, plus a Title equal to the marker
                // string or no Title at all. Example: Title null with two entries takes this
                // branch; any other Title with entries falls through to the plain-text path.
                if ((string.Equals(result.Title, StringTable.Get(-533194514), StringComparison.Ordinal)
                        || result.Title == null && result.Entries.Count > 0)
                    && result.Entries.Count > 0)
                {
                    // Each entry is recorded with its key, name and raw argument text, so the tool
                    // outputs appended later can refer back to it by key.
                    var toolCalls = new JArray();
                    foreach (var call in result.Entries)
                    {
                        toolCalls.Add(new JObject
                        {
                            [StringTable.Get(-533176576)] = call.key,
                            [StringTable.Get(-533194531)] = StringTable.Get(-533194550),
                            [StringTable.Get(-533194550)] = new JObject
                            {
                                [StringTable.Get(-533176677)] = call.name,
                                [StringTable.Get(-533194565)] = call.buffer.ToString()
                            }
                        });
                    }

                    // When no text was streamed alongside the calls, this value is JSON null
                    // rather than an empty string.
                    JToken content = result.Buffer.Length > 0 ? (JToken)result.Buffer.ToString() : null;
                    // History length before this round's assistant entry, kept so cancellation can
                    // roll the round back.
                    var historyCount = _messages.Count;
                    _messages.Add(new JObject
                    {
                        [StringTable.Get(-533194635)] = StringTable.Get(-533194581),
                        [StringTable.Get(-533194641)] = content,
                        [StringTable.Get(-533194514)] = toolCalls
                    });

                    foreach (var call in result.Entries)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Drops the assistant entry and any tool outputs added so far, just
                            // before the throw below.
                            _messages.RemoveRange(historyCount, _messages.Count - historyCount);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        // The display name goes to the onError callback before the tool runs.
                        emitToolName(GetToolDisplayName(call.name));
                        // Tools run one at a time, in order, on the worker thread.
                        var output = ExecuteToolCall(call, syncContext);
                        _messages.Add(new JObject
                        {
                            [StringTable.Get(-533194635)] = StringTable.Get(-533194597),
                            [StringTable.Get(-533194624)] = call.key,
                            [StringTable.Get(-533194641)] = output
                        });
                    }
                    continue;
                }

                var text = result.Buffer.ToString();
                // An empty reply adds nothing, so the history ends on the user message.
                if (!string.IsNullOrEmpty(text))
                {
                    _messages.Add(new JObject
                    {
                        [StringTable.Get(-533194635)] = StringTable.Get(-533194581),
                        [StringTable.Get(-533194641)] = text
                    });
                }
                return;
            }
        }

        // Reached only after eight rounds that all ended in tool calls.
        emitText(StringTable.Get(-533194379));
    }

    private string GetToolDisplayName(string toolName)
    {
        // A configured tool's non-blank display name wins, then the built-in map, then the raw
        // tool name.
        var tool = _tools.FirstOrDefault(t => t.Name == toolName);
        if (tool != null && !string.IsNullOrWhiteSpace(tool.DisplayName))
        {
            return tool.DisplayName;
        }

        string displayName;
        if (BuiltInToolNames.TryGetValue(toolName, out displayName))
        {
            return displayName;
        }
        return toolName;
    }

    private string ExecuteToolCall(ScanState call, SynchronizationContext syncContext)
    {
        // The built-in name is matched first, so a configured tool with the same name would be
        // listed but never executed.
        if (string.Equals(call.name, StringTable.Get(-533193587), StringComparison.Ordinal))
        {
            return ExecuteBuiltInTool(call, syncContext);
        }
        return ExecuteTool(call);
    }

    private string ExecuteBuiltInTool(ScanState call, SynchronizationContext syncContext)
    {
        try
        {
            JObject args;
            try
            {
                // Blank or unparsable arguments become an empty object, so content is null and the
                // dialog shows empty text.
                args = string.IsNullOrWhiteSpace(call.buffer.ToString()) ? new JObject() : JObject.Parse(call.buffer.ToString());
            }
            catch
            {
                args = new JObject();
            }

            var content = args.Value<string>(StringTable.Get(-533178780));
            // The dialog is posted rather than awaited, so the fixed result string goes back to
            // the model at once.
            Post(syncContext, () => ShowBuiltInContent(content));
            return StringTable.Get(-533193381);
        }
        catch (Exception ex)
        {
            // The exception message has one substring replaced before it is wrapped and returned
            // as the tool output, instead of failing the round.
            return StringTable.Get(-533193462) + (ex.Message ?? string.Empty).Replace(StringTable.Get(-533193239), StringTable.Get(-533193263)) + StringTable.Get(-533193255);
        }
    }

    private string ExecuteTool(ScanState call)
    {
        var tool = _tools.FirstOrDefault(t => t.Name == call.name);
        if (tool == null)
        {
            // An unknown tool name yields a message rather than an exception, so the model still
            // gets an output for that call key.
            return StringTable.Get(-533193280) + call.name + StringTable.Get(-533193255);
        }

        JObject args;
        try
        {
            args = string.IsNullOrWhiteSpace(call.buffer.ToString()) ? new JObject() : JObject.Parse(call.buffer.ToString());
        }
        catch
        {
            args = new JObject();
        }

        try
        {
            // A null result is replaced by a fixed string, so the tool-output entry always carries
            // text.
            return tool.Execute(args) ?? StringTable.Get(-533193333);
        }
        catch (Exception ex)
        {
            return StringTable.Get(-533193462) + (ex.Message ?? string.Empty).Replace(StringTable.Get(-533193239), StringTable.Get(-533193263)) + StringTable.Get(-533193255);
        }
    }

    private JArray BuildToolsArray()
    {
        // Configured tools are listed first, and the built-in tool is appended last on every
        // request.
        var tools = new JArray();
        foreach (var tool in _tools)
        {
            tools.Add(new JObject
            {
                [StringTable.Get(-533194531)] = StringTable.Get(-533194550),
                [StringTable.Get(-533194550)] = new JObject
                {
                    [StringTable.Get(-533176677)] = tool.Name,
                    [StringTable.Get(-533193092)] = tool.Description,
                    [StringTable.Get(-533193134)] = tool.Parameters
                }
            });
        }

        tools.Add(new JObject
        {
            [StringTable.Get(-533194531)] = StringTable.Get(-533194550),
            [StringTable.Get(-533194550)] = new JObject
            {
                [StringTable.Get(-533176677)] = StringTable.Get(-533193587),
                [StringTable.Get(-533193092)] = StringTable.Get(-533193151),
                [StringTable.Get(-533193134)] = new JObject
                {
                    [StringTable.Get(-533194531)] = StringTable.Get(-533200169),
                    [StringTable.Get(-533193194)] = new JObject
                    {
                        [StringTable.Get(-533178780)] = new JObject
                        {
                            [StringTable.Get(-533194531)] = StringTable.Get(-533193211),
                            [StringTable.Get(-533193092)] = StringTable.Get(-533192976)
                        }
                    }
                }
            }
        });
        return tools;
    }

    private static void Post(SynchronizationContext syncContext, Action action)
    {
        // With no captured context, the action runs inline on the worker thread.
        if (syncContext == null)
        {
            action();
            return;
        }
        // Post queues the action and returns, so callbacks may run after this method has moved on.
        syncContext.Post(_ => action(), null);
    }

    /// <summary>
    /// The built-in tool's display: the content the model hands over is shown to the user in a
    /// notice dialog.
    /// </summary>
    private static void ShowBuiltInContent(string content)
    {
        // Null content is shown as empty text.
        Dialogs.NoticeDialog.ShowNotice(null, content ?? string.Empty, false);
    }
}
