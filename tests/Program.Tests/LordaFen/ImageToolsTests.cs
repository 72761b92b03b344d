using LordaFen.Services;
using LordaFen.Utils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class ImageToolsTests
	{
		[Fact]
		public void SolidBackgroundCutout_ClearsTheBorderColourAndKeepsTheSubject()
		{
			const int size = 7;
			byte[] bgra = new byte[size * size * 4];
			for (int i = 0; i < size * size; i++)
			{
				bgra[i * 4] = 255; bgra[i * 4 + 1] = 255; bgra[i * 4 + 2] = 255; bgra[i * 4 + 3] = 255;
			}
			int centre = (3 * size + 3) * 4;
			bgra[centre] = 0; bgra[centre + 1] = 0; bgra[centre + 2] = 200;

			SolidBackgroundCutout.CutResult result = SolidBackgroundCutout.Cut(bgra, size, size, 0.1, 0);

			Assert.Equal(size * size - 1, result.BackgroundPixels);
			Assert.Equal(0, bgra[3]);
			Assert.Equal(255, bgra[centre + 3]);
		}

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

		[Theory]
		[InlineData(false, false, 1, true, new[] { 0 })]
		[InlineData(true, false, 1, true, new[] { 1 })]
		[InlineData(false, true, 1, false, new[] { 0 })]
		[InlineData(true, true, 1, false, new[] { 1 })]
		[InlineData(true, true, 3, true, new[] { 0, 1 })]
		public void CompareDrop_FillsTheEmptySideFirst(bool hasLeft, bool hasRight, int files, bool onLeft, int[] slots)
		{
			Assert.Equal(slots, ImageCompareGeometry.AssignDropSlots(hasLeft, hasRight, files, onLeft));
		}

		[Fact]
		public void CompareZoom_KeepsThePointUnderThePivot()
		{
			ImageCompareGeometry.ZoomTranslation(1, 2, 100, 50, 10, 0, out double tx, out double ty);
			Assert.Equal(new[] { -80d, -50d }, new[] { tx, ty });
			Assert.Equal(0.05, ImageCompareGeometry.ClampScale(0.001));
		}
	}
}
