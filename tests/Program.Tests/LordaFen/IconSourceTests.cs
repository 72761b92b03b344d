using LordaFen.Services.IconSource;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class IconSourceTests
	{
		[Theory]
		[InlineData("MIT", true)]
		[InlineData("cc-by-4.0", true)]
		[InlineData("GPL-3.0", false)]
		[InlineData(null, false)]
		public void Whitelist_AllowsOnlyTheListedLicences(string spdx, bool allowed)
		{
			Assert.Equal(allowed, IconLicenseWhitelist.IsAllowed(spdx));
		}

		/// <summary>
		/// The XML declaration goes, currentColor takes the colour and the root gets the canvas class
		/// once, however often the SVG is normalised.
		/// </summary>
		[Fact]
		public void Normalize_ColoursAndMarksTheSvgOnce()
		{
			string raw = "<?xml version=\"1.0\"?><svg width=\"24\"><path fill=\"currentColor\"/></svg>";

			string once = IconSvgNormalizer.Normalize(raw, "#00AA00");

			Assert.Equal("<svg class=\"canvas-bg-svg\" preserveAspectRatio=\"xMidYMid meet\" width=\"24\"><path fill=\"#00AA00\"/></svg>", once);
			Assert.Equal(once, IconSvgNormalizer.Normalize(once, "#00AA00"));
		}
	}
}
