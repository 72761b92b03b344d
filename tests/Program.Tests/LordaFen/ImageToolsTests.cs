using System;
using LordaFen.Services;
using LordaFen.Services.CanvasBoard;
using LordaFen.Services.ImageTools;
using Newtonsoft.Json.Linq;
using LordaFen.Utils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class ImageToolsTests
	{
		[Fact]
		public void SolidBackgroundCutout_ClearsTheBorderColourAndKeepsTheSubject()
		{
			// A 7×7 white BGRA image with one red pixel at (3,3), at byte offset (3*7+3)*4 = 96.
			const int size = 7;
			byte[] bgra = new byte[size * size * 4];
			for (int i = 0; i < size * size; i++)
			{
				bgra[i * 4] = 255; bgra[i * 4 + 1] = 255; bgra[i * 4 + 2] = 255; bgra[i * 4 + 3] = 255;
			}
			int centre = (3 * size + 3) * 4;
			bgra[centre] = 0; bgra[centre + 1] = 0; bgra[centre + 2] = 200;

			SolidBackgroundCutout.CutResult result = SolidBackgroundCutout.Cut(bgra, size, size, 0.1, 0);

			// All 48 white pixels count as background; the first gets alpha 0 and the red one
			// keeps 255.
			Assert.Equal(size * size - 1, result.BackgroundPixels);
			Assert.Equal(0, bgra[3]);
			Assert.Equal(255, bgra[centre + 3]);
		}

		/// <summary>
		/// Empty text is accepted as 0; a comma decimal and negative values are refused, with 0
		/// given out.
		/// </summary>
		[Theory]
		[InlineData("", true, 0)]
		[InlineData(" 1.5 ", true, 1.5)]
		[InlineData("1,5", false, 0)]
		[InlineData("-2", false, 0)]
		public void ContourTraceOffset_TakesNonNegativeMillimetres(string text, bool ok, double offset)
		{
			Assert.Equal(ok, ContourTraceUnitPolicy.TryParseOffsetMm(text, out double parsed));
			Assert.Equal(offset, parsed);
		}

		/// <summary>
		/// The state comes from results.state or the top-level state, a direct image only from
		/// results.image, a task only from data.task_id; any negative state counts as failed.
		/// </summary>
		[Theory]
		[InlineData("{\"results\":{\"state\":1,\"image\":\"https://r/1.png\"}}", 1, "https://r/1.png", null)]
		[InlineData("{\"data\":{\"task_id\":\"t9\"},\"state\":0}", 0, null, "t9")]
		[InlineData("{\"state\":-3,\"state_detail\":\"bad\"}", -3, null, null)]
		public void WatermarkReplies_GiveStateImageAndTask(string json, int state, string image, string task)
		{
			JObject reply = JObject.Parse(json);
			Assert.Equal(state, WatermarkRemoveSubmit.ReadState(reply));
			Assert.Equal(image, WatermarkRemoveSubmit.ReadDirectImageUrl(reply));
			Assert.Equal(task, WatermarkRemoveSubmit.ReadTaskId(reply));
			Assert.Equal(state < 0, WatermarkRemoveSubmit.IsFailed(state));
		}

		[Fact]
		public void VectorizeReplies_NeedTheirIds()
		{
			Assert.Equal("f1", VectorizeProSubmit.ReadTempFileId(JObject.Parse("{\"success\":true,\"data\":{\"temp_file_id\":\"f1\"}}")));
			Assert.Equal("t1", VectorizeProSubmit.ReadSubmitTaskId(JObject.Parse("{\"error_code\":10000,\"data\":{\"task_id\":\"t1\"}}")));
			// A success code with no task_id throws.
			Assert.Throws<Exception>(() => VectorizeProSubmit.ReadSubmitTaskId(JObject.Parse("{\"error_code\":10000,\"data\":{}}")));
			Assert.Null(VectorizeProSubmit.DescribeUploadBusinessFailure(JObject.Parse("{\"error_code\":10000,\"success\":false}")));
			Assert.Equal("x", VectorizeProSubmit.DescribeSubmitBusinessFailure(JObject.Parse("{\"success\":true,\"err_msg\":\"x\"}")));
		}

		/// <summary>
		/// A transport failure gives its own error text; then 401 gives the sign-in text, 500 the
		/// retry text, and 204 null.
		/// </summary>
		[Theory]
		[InlineData(false, 0, "boom", "boom")]
		[InlineData(true, 401, null, "登录已过期，请重新登录后再试")]
		[InlineData(true, 500, null, "服务暂时不可用（HTTP 500），请稍后重试。")]
		[InlineData(true, 204, null, null)]
		public void ImageToolHttpFailure_TransportThenLoginThenStatus(bool success, int status, string error, string expected)
		{
			Assert.Equal(expected, ImageToolSubmitProtocol.DescribeHttpFailure(success, status, error, "fallback", ImageToolsAdaptive.Http500RetryText));
		}

		/// <summary>
		/// Points: text ×2 is 8, text ×4 is 12, fast ×4 and detail ×2 are 15; the export edge is
		/// 4096 except fast ×4 at 2048.
		/// </summary>
		[Theory]
		[InlineData(ImageUpscaleUnitPolicy.ModeText, 2, 8, 4096)]
		[InlineData(ImageUpscaleUnitPolicy.ModeText, 4, 12, 4096)]
		[InlineData(ImageUpscaleUnitPolicy.ModeFast, 4, 15, 2048)]
		[InlineData(ImageUpscaleUnitPolicy.ModeDetail, 2, 15, 4096)]
		public void Upscale_PointsAndExportLimitFollowModeAndScale(int mode, int scale, int points, int maxEdge)
		{
			Assert.Equal(points, ImageUpscaleUnitPolicy.PointsForModeAndScale(mode, scale));
			Assert.Equal(maxEdge, ImageUpscaleUnitPolicy.ExportMaxEdgePixelsFor(mode, scale));
		}

		[Fact]
		public void Operations_EveryCatalogueOperationReachesItsAdapter()
		{
			foreach (OperationSpec spec in OperationCatalog.All)
			{
				// The operation id is the failure message, so a missing adapter is named.
				Assert.True(OperationAdapters.Find(spec.Id) != null, spec.Id);
			}
		}
	}
}
