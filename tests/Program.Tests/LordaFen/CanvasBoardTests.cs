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

		[Theory]
		[InlineData("board_a", "board_a", BoardSwitchAction.None)]
		[InlineData("board_a", "board_b", BoardSwitchAction.Reload)]
		[InlineData(null, "board_b", BoardSwitchAction.Reload)]
		[InlineData("board_a", " ", BoardSwitchAction.None)]
		public void BoardSwitch_ReloadsOnlyAnotherBoard(string current, string requested, BoardSwitchAction action)
		{
			Assert.Equal(action, BoardSwitchPolicy.Plan(current, requested));
		}
	}
}
