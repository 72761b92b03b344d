using System;
using System.IO;
using LordaFen.Services.CanvasBoard;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class CanvasBoardTests
	{
		[Fact]
		public void BoardCatalog_CreateSaveListRenameDelete()
		{
			string root = Path.Combine(Path.GetTempPath(), "lfimage-tests", Guid.NewGuid().ToString("N"));
			try
			{
				var catalog = new CanvasBoardCatalog(root);
				CanvasBoardInfo created = catalog.CreateNew("海报");
				CanvasBoardInfo listed = Assert.Single(catalog.List());
				// A new board is listed with its name and no objects.
				Assert.Equal(new object[] { created.BoardId, "海报", 0 }, new object[] { listed.BoardId, listed.Name, listed.ObjectCount });
				Assert.Equal(CanvasBoardLoadStatus.Ok, catalog.Open(created.BoardId).Load().Status);

				Assert.True(catalog.Rename(created.BoardId, "新名字"));
				Assert.Equal("新名字", catalog.Find(created.BoardId).Name);
				Assert.True(catalog.Delete(created.BoardId));
				Assert.False(catalog.Exists(created.BoardId));
				Assert.Empty(catalog.List());
			}
			finally
			{
				if (Directory.Exists(root)) Directory.Delete(root, true);
			}
		}

		/// <summary>
		/// Each added image gets its own id, by which the board finds it, and a copy of the images
		/// carries its token.
		/// </summary>
		[Fact]
		public void AddImage_GivesEachObjectItsOwnIdAndACopyItsToken()
		{
			string file = typeof(CanvasBoardTests).Assembly.Location;
			var scene = new CanvasScene();
			var first = new ImageObject("a", file, 10, 10);
			var second = new ImageObject("b", file, 10, 10);
			scene.Add(first);
			scene.Add(second);

			Assert.NotEqual(first.Id, second.Id);
			Assert.Same(second, scene.Find(second.Id));
			int skipped;
			Assert.False(string.IsNullOrEmpty(CanvasClipboard.Capture(scene.Objects, o => true, out skipped).Token));
		}

		/// <summary>
		/// 300 rounds up to 512; a native width of 400 caps it at 400; a native width of 0 sets no
		/// cap; 1 gives 0; 40000 stops at 16384.
		/// </summary>
		[Theory]
		[InlineData(300, 0, 512)]
		[InlineData(300, 400, 400)]
		[InlineData(1, 0, 0)]
		[InlineData(40000, 0, 16384)]
		public void ViewportDecodeWidth_RoundsUpToAPowerOfTwoWithinTheImage(double required, int native, int bucket)
		{
			Assert.Equal(bucket, CanvasViewportMath.DecodeWidthBucket(required, native));
		}

		[Fact]
		public void MaskDocument_UndoAndRedoStrokes()
		{
			var document = new MaskDocument();
			MaskShape pen = MaskShape.CreatePen(10);
			pen.Points.Add(new MaskPoint(1, 1));
			document.Add(pen);
			// The pen with no points is not kept, so three adds leave a count of 2.
			document.Add(MaskShape.CreatePen(10));
			document.Add(MaskShape.CreateRectangle(new MaskPoint(0, 0), new MaskPoint(5, 5)));
			Assert.Equal(2, document.Count);
			// Undo takes off the last stroke and Redo puts it back.
			Assert.True(document.Undo());
			Assert.Equal(1, document.Count);
			Assert.True(document.Redo());
			Assert.Equal(2, document.Count);
		}

		[Theory]
		[InlineData(false, 0, MaskGateAction.Reject)]
		[InlineData(true, 0, MaskGateAction.Proceed)]
		[InlineData(false, 100, MaskGateAction.Proceed)]
		public void MaskBudget_RejectsANearlyEmptyMaskThatLimitsTheRender(bool doesNotLimit, int painted, MaskGateAction action)
		{
			// A 64×64 gray mask whose first painted pixels are 255. The empty mask is rejected
			// only when it limits the render; 100 painted pixels pass.
			byte[] gray = new byte[64 * 64];
			for (int i = 0; i < painted; i++) gray[i] = 255;
			Assert.Equal(action, MaskBudgetPolicy.Decide(doesNotLimit, MaskOverrunHandling.Reject, 64, 64, gray).Action);
		}

		[Fact]
		public void EraseAdapter_ReadsTheEditedImageFromTheReply()
		{
			// The image comes base64-encoded in aw_result_image_file; AQID is the bytes 1, 2, 3.
			EditResult result = OperationAdapters.Find(OperationCatalog.Erase).ParseResponse("{\"code\":10000,\"data\":{\"aw_result_image_file\":\"AQID\"}}");
			Assert.Equal(new byte[] { 1, 2, 3 }, result.Bytes);
		}

		[Fact]
		public void OperationGate_AsksForMaskThenSubjectBeforeRunningACutout()
		{
			OperationSpec cutout = OperationCatalog.Find(OperationCatalog.Cutout);
			EditRequest draft = OperationDraft.CreateDefault(cutout);
			// The cutout is refused for a missing mask first, then for missing subject text; with
			// complete inputs, the busy flag alone gives Busy.
			Assert.Equal(GateRefusal.NoMask, OperationGate.Diagnose(cutout, new OperationInputs { HasActiveObject = true, Draft = draft }, false));
			Assert.Equal(GateRefusal.NoText, OperationGate.Diagnose(cutout, new OperationInputs { HasActiveObject = true, HasMaskStrokes = true, Draft = draft }, false));
			ParamAccessor.SetString(draft, OperationCatalog.CompleteParamKey, "人物");
			Assert.Equal(GateRefusal.None, OperationGate.Diagnose(cutout, new OperationInputs { HasActiveObject = true, HasMaskStrokes = true, Draft = draft }, false));
			Assert.Equal(GateRefusal.Busy, OperationGate.Diagnose(cutout, new OperationInputs { HasActiveObject = true, HasMaskStrokes = true, Draft = draft }, true));
			// Inpaint with empty inputs is refused as NotWired.
			Assert.Equal(GateRefusal.NotWired, OperationGate.Diagnose(OperationCatalog.Find(OperationCatalog.Inpaint), new OperationInputs(), false));
		}
	}
}
