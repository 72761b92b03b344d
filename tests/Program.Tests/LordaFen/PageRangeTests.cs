using global::LordaFen.ViewModels;
using DrareriaInterface.Cdr.Models;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using LordaFen.Utils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class PageRangeTests
	{
		/// <summary>
		/// All pages, the current page clamped into the document, and a custom range clamped and
		/// swapped, each with the message that tells the user what was changed.
		/// </summary>
		[Theory]
		[InlineData(PageRangeMode.AllPages, 0, 0, 4, 2, new[] { 1, 2, 3, 4 }, null)]
		[InlineData(PageRangeMode.CurrentPage, 0, 0, 4, 9, new[] { 4 }, null)]
		[InlineData(PageRangeMode.Custom, 3, 2, 4, 1, new[] { 2, 3 }, "已交换起止页。")]
		[InlineData(PageRangeMode.Custom, 0, 9, 3, 1, new[] { 1, 2, 3 }, "已调整到有效范围（共 3 页）。")]
		[InlineData(PageRangeMode.Custom, 5, 6, 4, 1, new int[0], "起始页超出 PDF 总页数 4。")]
		[InlineData(PageRangeMode.AllPages, 1, 1, 0, 1, new int[0], "文件没有页面。")]
		public void ResolvePageIndexes_PlansThePages(PageRangeMode mode, int from, int to, int pageCount, int current, int[] pages, string message)
		{
			string actual;
			IList<int> list = PageRangePlanner.ResolvePageIndexes(mode, from, to, pageCount, current, out actual);

			Assert.Equal(pages, list);
			Assert.Equal(message, actual);
		}

		/// <summary>
		/// The dialog loads the document's pages, keeps the current page inside them, and confirms a
		/// custom range only within 1..page count; a failed load leaves nothing to confirm.
		/// </summary>
		[Fact]
		public async Task Dialog_LoadsThePagesAndChecksTheCustomRange()
		{
			var info = new CdrPagesInfo { CurrentPage = 7 };
			for (int i = 1; i <= 5; i++) info.Pages.Add(new CdrPageInfo { Index = i, Width = 210, Height = 297 });
			var vm = new PageRangeDialogViewModel(PageRangeMode.Custom, 0, 0, () => Task.FromResult(info));

			await vm.LoadAsync();
			vm.From = 2;
			vm.To = 4;

			Assert.Equal(5, vm.PageCount);
			Assert.Equal(5, vm.CurrentPage);
			Assert.True(vm.CanConfirm);
			Assert.Equal(new[] { 2, 3, 4 }, vm.Pages.Where(p => p.IsSelected).Select(p => p.Index));
			vm.To = 6;
			Assert.False(vm.CanConfirm);
			Assert.NotEqual(string.Empty, vm.RangeHint);

			var failed = new PageRangeDialogViewModel(PageRangeMode.AllPages, 1, 1, () => Task.FromResult<CdrPagesInfo>(null));
			await failed.LoadAsync();
			Assert.False(failed.CanConfirm);
		}
	}
}
