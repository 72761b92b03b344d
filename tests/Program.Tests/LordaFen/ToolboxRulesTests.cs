using System.Windows;
using LordaFen.Utils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class ToolboxRulesTests
	{
		[Theory]
		[InlineData(true, false, true)]
		[InlineData(true, true, false)]
		[InlineData(false, false, false)]
		public void FeatureAccess_BlocksOnlyLoginToolsWhileLoggedOut(bool requiresLogin, bool isLoggedIn, bool blocked)
		{
			Assert.Equal(blocked, FeatureAccessPolicy.IsBlockedByLogin(requiresLogin, isLoggedIn));
		}

		[Theory]
		[InlineData(true, false, false, "未登录")]
		[InlineData(true, true, true, "内置")]
		[InlineData(false, false, true, "内置")]
		[InlineData(false, true, false, null)]
		public void ToolSearchTag_LoginComesBeforeThePanelTag(bool requiresLogin, bool isLoggedIn, bool hasPanel, string tag)
		{
			// The login tag wins only while logged out; once logged in the panel tag applies, and
			// a tool with neither gets no tag.
			Assert.Equal(tag, ToolSearchTagPolicy.Label(requiresLogin, isLoggedIn, hasPanel));
		}

		[Theory]
		[InlineData(0, 0, 1, -1)]
		[InlineData(-1, 5, -1, 4)]
		[InlineData(-1, 5, 1, 0)]
		[InlineData(4, 5, 1, 4)]
		[InlineData(0, 5, -1, 0)]
		[InlineData(2, 5, 1, 3)]
		public void SearchSelection_MovesWithinTheHits(int current, int count, int delta, int next)
		{
			// -1 means nothing is selected. Moving from it goes to the last hit upward and the
			// first downward, the ends clamp without wrapping, and with no hits the result stays
			// -1.
			Assert.Equal(next, SearchSelectionPolicy.Move(current, count, delta));
		}

		[Theory]
		[InlineData(0, 0, true)]
		[InlineData(1, 0, false)]
		[InlineData(0, 1, false)]
		public void Workspace_IsEmptyOnlyWithoutToolsAndPanels(int added, int open, bool empty)
		{
			Assert.Equal(empty, ToolUnitWorkspacePolicy.IsEmpty(added, open));
		}

		[Theory]
		[InlineData(800, 600, 560, 220)]
		[InlineData(2000, 600, 0, 220)]
		public void WindowCenter_CentresInTheWorkAreaAndPinsOversizedWindows(double width, double height, double x, double y)
		{
			// Work area 1920x1040: (1920-800)/2 = 560 and (1040-600)/2 = 220. A window 2000 wide
			// is pinned at x 0 instead of going negative.
			Point p = WindowCenterPolicy.Center(new Rect(0, 0, 1920, 1040), new Size(width, height));

			Assert.Equal(new Point(x, y), p);
		}

		[Fact]
		public void WindowFit_ShrinksToTheWorkAreaAndClampsTheMinimum()
		{
			// A NaN height takes the work area's 1040. The minimum width 2000 is cut to 1920,
			// while the minimum height of 100 is kept.
			FittedWindowSize fitted = WindowCenterPolicy.Fit(new Rect(0, 0, 1920, 1040), new Size(2400, double.NaN), new Size(2000, 100));

			Assert.Equal(new Size(1920, 1040), fitted.Size);
			Assert.Equal(new Size(1920, 100), fitted.MinSize);
		}
	}
}
