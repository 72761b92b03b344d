using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.Services.CdrAgent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class ChatTests
	{
		/// <summary>
		/// A tool call streamed in pieces is joined by its index, run with the joined arguments,
		/// and its result goes back to the model in the next request, whose reply is the text.
		/// </summary>
		[Fact]
		public void CdrAgent_RunsAStreamedToolCallAndSendsItsResultBack()
		{
			var http = new StreamingHttp();
			// The tool call comes in two chunks with index 0; only the first carries the id and
			// name, and the argument pieces {"arg0": and "red"} join into one JSON object.
			http.Streams.Enqueue("data: {\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"id\":\"c1\",\"function\":{\"name\":\"cdr_fill\",\"arguments\":\"{\\\"arg0\\\":\"}}]}}]}\n\n"
				+ "data: {\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\"\\\"red\\\"}\"}}]}}]}\n\ndata: [DONE]\n");
			// The second stream answers the follow-up request that carries the tool result.
			http.Streams.Enqueue("data: {\"choices\":[{\"delta\":{\"content\":\"已填充\"}}]}\n\ndata: [DONE]\n");
			JObject seen = null;
			var tool = new CdrToolDefinition { Name = "cdr_fill", DisplayName = "填充颜色", Parameters = new JObject(), Execute = args => { seen = args; return "filled-ok"; } };
			var statuses = new List<string>();
			var text = new System.Text.StringBuilder();
			// With no synchronisation context, GetResult below does not wait on continuations
			// posted back to this thread.
			SynchronizationContext.SetSynchronizationContext(null);

			NewCdrAgent(http, new List<CdrToolDefinition> { tool }).RunAsync("把选中填成红色", t => text.Append(t), statuses.Add, CancellationToken.None).GetAwaiter().GetResult();

			Assert.Equal("red", (string)seen["arg0"]);
			// The status callback gets the tool's DisplayName, once.
			Assert.Equal(new[] { "填充颜色" }, statuses);
			Assert.Equal("已填充", text.ToString());
			Assert.Equal(2, http.Requests.Count);
			// The follow-up request carries both the tool result and the call id.
			Assert.Contains("filled-ok", http.Requests[1].Body);
			Assert.Contains("c1", http.Requests[1].Body);
		}

		/// <summary>
		/// A cancel while a round's tools run leaves no tool call without its result in history,
		/// so the next message goes out with a history the model accepts.
		/// </summary>
		[Fact]
		public void CdrAgent_ACancelAmidTheToolsLeavesNoUnansweredCall()
		{
			var http = new StreamingHttp();
			// Two calls in one round; running the first one cancels the token.
			http.Streams.Enqueue("data: {\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"id\":\"c1\",\"function\":{\"name\":\"cdr_fill\",\"arguments\":\"{}\"}},"
				+ "{\"index\":1,\"id\":\"c2\",\"function\":{\"name\":\"cdr_fill\",\"arguments\":\"{}\"}}]}}]}\n\ndata: [DONE]\n");
			http.Streams.Enqueue("data: {\"choices\":[{\"delta\":{\"content\":\"好的\"}}]}\n\ndata: [DONE]\n");
			var cancel = new CancellationTokenSource();
			var tool = new CdrToolDefinition { Name = "cdr_fill", Parameters = new JObject(), Execute = args => { cancel.Cancel(); return "filled-ok"; } };
			SynchronizationContext.SetSynchronizationContext(null);
			IChatAgent agent = NewCdrAgent(http, new List<CdrToolDefinition> { tool });

			// The cancelled run throws; the next run still has to go out.
			Assert.ThrowsAny<OperationCanceledException>(() => agent.RunAsync("填成红色", t => { }, s => { }, cancel.Token).GetAwaiter().GetResult());
			agent.RunAsync("你好", t => { }, s => { }, CancellationToken.None).GetAwaiter().GetResult();

			// Only two requests: the cancelled run made no follow-up.
			Assert.Equal(2, http.Requests.Count);
			// Nothing of the cancelled round's call c1 is sent, so the history holds no call
			// without its result.
			Assert.DoesNotContain("c1", http.Requests[1].Body);
		}

		[Fact]
		public void CdrAgent_AnErrorEventEndsTheRunWithItsMessage()
		{
			var http = new StreamingHttp();
			// An error event with no [DONE]: its message goes to the text callback and no further
			// request is made.
			http.Streams.Enqueue("data: {\"error\":{\"message\":\"quota exceeded\"}}\n\n");
			var text = new System.Text.StringBuilder();
			SynchronizationContext.SetSynchronizationContext(null);

			NewCdrAgent(http, null).RunAsync("hi", t => text.Append(t), s => { }, CancellationToken.None).GetAwaiter().GetResult();

			Assert.Contains("quota exceeded", text.ToString());
			Assert.Single(http.Requests);
		}

		/// <summary>The plug-in's own agent (internal to it), as the chat view model builds it.</summary>
		private static IChatAgent NewCdrAgent(StreamingHttp http, List<CdrToolDefinition> tools)
		{
			return (IChatAgent)Activator.CreateInstance(typeof(MockChatAgent).Assembly.GetType("CdrChatAgent"), http, tools);
		}

		/// <summary>
		/// The shell's HTTP client as 004 sees it, answering from queued event streams and
		/// keeping the requests.
		/// </summary>
		private sealed class StreamingHttp : IDrareriaHttpClient
		{
			/// <summary>
			/// One stream per OpenStreamAsync call, in order; an extra call finds the queue empty
			/// and Dequeue throws.
			/// </summary>
			public readonly Queue<string> Streams = new Queue<string>();
			public readonly List<HttpProxyRequest> Requests = new List<HttpProxyRequest>();

			/// <summary>
			/// The agent only opens streams here; every other member throws, so any other call
			/// fails the test.
			/// </summary>
			public Task<HttpProxyResponse> SendHttpRequestAsync(HttpProxyRequest request, int timeoutMs = 30000) => throw new NotSupportedException();

			public Task<HttpProxyStreamResponse> OpenStreamAsync(HttpProxyRequest request, int timeoutMs = 30000)
			{
				Requests.Add(request);
				return Task.FromResult(new HttpProxyStreamResponse { Success = true, StatusCode = 200, Stream = new MemoryStream(Encoding.UTF8.GetBytes(Streams.Dequeue())) });
			}

			public HttpProxyResponse SendHttpRequest(HttpProxyRequest request, int timeoutMs = 30000) => throw new NotSupportedException();
			public HttpDownloadBridgeResponse DownloadHttpFile(HttpDownloadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public HttpUploadBridgeResponse UploadHttpFile(HttpUploadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public byte[] GetBytes(string url, int timeoutMs = 30000) => throw new NotSupportedException();
			public Task<HttpDownloadBridgeResponse> DownloadHttpFileAsync(HttpDownloadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public Task<HttpUploadBridgeResponse> UploadHttpFileAsync(HttpUploadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public Task<byte[]> GetBytesAsync(string url, int timeoutMs = 30000) => throw new NotSupportedException();
			public event EventHandler<HttpDownloadNotificationEventArgs> DownloadProgressChanged { add { } remove { } }
		}
	}
}
