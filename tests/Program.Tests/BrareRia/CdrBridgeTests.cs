using System;
using System.IO.Pipes;
using System.Text;
using BrareRia.Cdr;
using DrareriaInterface.Cdr.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
	public class CdrBridgeTests
	{
		private static readonly string Ok = ResourceStrings.fqv(-1226123354);
		private static readonly string Value = ResourceStrings.fqv(-1226123296);
		private static readonly string SelectedInUnit = ResourceStrings.fqv(-1226112124);

		// The CorelDRAW side of the pipe: records the request and answers with a canned reply.
		private sealed class AddInBridge : IJsonProcessor
		{
			public string Command;
			public JObject Payload;
			public JObject Reply;

			public bool TryProcess(string name, JObject input, out JObject result)
			{
				Command = name;
				Payload = input;
				result = Reply;
				// With no Reply set, the processor reports the command as not handled.
				return Reply != null;
			}
		}

		[Fact]
		public void BridgeAction_ReachesTheInstanceServiceWithItsArguments()
		{
			AddInBridge bridge = new AddInBridge { Reply = JObject.Parse("{\"result\":{\"shapes\":[{\"name\":\"logo\",\"width\":12.5}]}}") };

			JObject reply = CommandRouter.ExecuteCommand(new CdrService(bridge, 42, new IntPtr(7)), SelectedInUnit, new JObject { ["unit"] = "cm" });

			// The action arrives at the add-in under its own command name, with the caller's
			// arguments as the payload; the add-in's result.shapes array comes back as the reply's
			// Value.
			Assert.Equal("get_selected_in_unit", bridge.Command);
			Assert.Equal("cm", (string)bridge.Payload["unit"]);
			Assert.True((bool)reply[Ok]);
			Assert.Equal("logo", (string)reply[Value][0]["name"]);
			Assert.Equal(12.5, (double)reply[Value][0]["width"]);
		}

		[Fact]
		public void ExportPanel_RequestsCarryFolderNameFormatWidthAndDpiUnderTheirKeys()
		{
			AddInBridge bridge = new AddInBridge { Reply = JObject.Parse("{\"result\":{\"ok\":true}}") };
			CdrServiceProxy proxy = new CdrServiceProxy(() => new CdrService(bridge, 42, new IntPtr(7)));
			Func<ExportItemOutcome>[] exports =
			{
				() => proxy.ExportSelectionItem(1, "/out", "jpg", "logo", "white", 2048, 300),
				() => proxy.ExportPageWhole(0, "/out", "jpg", "logo", "white", 2048, 300),
				() => proxy.ExportPageItem(0, 1, "/out", "jpg", "logo", "white", 2048, 300)
			};

			// Every export path must send the same caller values under the same keys: 2048 under
			// quality, 300 under resolution, and no item_id even for the item exports.
			foreach (Func<ExportItemOutcome> export in exports)
			{
				Assert.True(export().IsSuccess);
				Assert.Equal("/out", (string)bridge.Payload["target_dir"]);
				Assert.Equal("logo", (string)bridge.Payload["prefix"]);
				Assert.Equal("jpg", (string)bridge.Payload["format"]);
				Assert.Equal(2048, (int)bridge.Payload["quality"]);
				Assert.Equal(300, (int)bridge.Payload["resolution"]);
				Assert.Null(bridge.Payload["item_id"]);
			}
		}

		/// <summary>
		/// The first case asks for a known action, SelectedInUnit's id, with no service; the second
		/// sends an unknown name to a live one.
		/// </summary>
		[Theory]
		[InlineData(false, -1226112124)]
		[InlineData(true, 0)]
		public void BridgeAction_WithoutEditorOrHandler_AnswersNotOk(bool withEditor, int actionId)
		{
			CdrService cdr = withEditor ? new CdrService(new AddInBridge(), 42, new IntPtr(7)) : null;

			JObject reply = CommandRouter.ExecuteCommand(cdr, actionId == 0 ? "no.such.action" : ResourceStrings.fqv(actionId), null);

			Assert.False((bool)reply[Ok]);
			Assert.NotNull(reply["error"]);
		}

		[Fact]
		public void ActiveInstance_FollowsTheNewestSelectionAmongKnownInstances()
		{
			DateTime now = DateTime.Now;
			CdrInstance first = new CdrInstance { Pid = 101, LastSelectionChangedAt = now };
			CdrInstance second = new CdrInstance { Pid = 102 };
			CdrInstance[] instances = { first, second };
			ActiveItemTracker tracker = new ActiveItemTracker(() => instances);
			tracker.MarkKnown(101);
			tracker.MarkKnown(102);
			tracker.Activate(first);

			// A pending selection older than the active instance's last one does not take over.
			tracker.SetPending(102, now.AddSeconds(-5));
			Assert.Same(first, tracker.BuildSnapshot());

			// A newer one does.
			tracker.SetPending(102, now.AddSeconds(5));
			Assert.Same(second, tracker.BuildSnapshot());

			// Once the active instance is forgotten, GetActive gives null, yet the snapshot still
			// falls to the one instance left.
			tracker.Forget(101);
			instances = new[] { second };
			Assert.Null(tracker.GetActive());
			Assert.Same(second, tracker.BuildSnapshot());
		}

		[Fact]
		public void PendingStart_IsDroppedOnceExitedOrRegisteredAndWarnedOnceAfterAMinute()
		{
			// The registry's call: alive, registered, seconds waited, already warned.
			Assert.Equal(PingResult.Idle, UpdatePrompter.ResolveUpdateAction(false, false, 5, false));
			Assert.Equal(PingResult.Idle, UpdatePrompter.ResolveUpdateAction(true, true, 5, false));
			// Past a minute without registering, the first check warns; once warned, and also
			// before a minute, the answer is Prompt.
			Assert.Equal(PingResult.Warn, UpdatePrompter.ResolveUpdateAction(true, false, 61, false));
			Assert.Equal(PingResult.Prompt, UpdatePrompter.ResolveUpdateAction(true, false, 61, true));
			Assert.Equal(PingResult.Prompt, UpdatePrompter.ResolveUpdateAction(true, false, 5, false));
		}

		// A deadline far beyond what the pipe needs: the thread pool that runs the pipe's reads and
		// writes can be slow to start them while the other tests run.
		private const int Ample = 30000;

		[Fact]
		public void PipeIo_ReadsWithinTheDeadlineAndTellsATimeoutFromAClosedPeer()
		{
			byte[] buffer = new byte[16];
			int read;
			using (AnonymousPipeServerStream writer = new AnonymousPipeServerStream(PipeDirection.Out))
			using (AnonymousPipeClientStream reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle))
			{
				byte[] message = Encoding.UTF8.GetBytes("{\"ok\":true}");
				// The deadlines are absolute Environment.TickCount values, not durations.
				Assert.True(PipeIo.WritePipeBytes(writer, message, message.Length, Environment.TickCount + Ample));
				Assert.Equal(PipeIo.PipeIoResult.Success, PipeIo.TryReadPipeBytes(reader, buffer, buffer.Length, Environment.TickCount + Ample, out read));
				Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(buffer, 0, read));

				// With the writer gone, the read reports Closed rather than TimedOut.
				writer.Dispose();
				Assert.Equal(PipeIo.PipeIoResult.Closed, PipeIo.TryReadPipeBytes(reader, buffer, buffer.Length, Environment.TickCount + Ample, out read));
			}

			using (AnonymousPipeServerStream writer = new AnonymousPipeServerStream(PipeDirection.Out))
			using (AnonymousPipeClientStream reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle))
			{
				// An open writer that sends nothing: the read gives up after about 200 ms with
				// TimedOut.
				Assert.Equal(PipeIo.PipeIoResult.TimedOut, PipeIo.TryReadPipeBytes(reader, buffer, buffer.Length, Environment.TickCount + 200, out read));
			}
		}
	}
}
