using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrareriaShared.UI.Models;
using LordaFen.CdrUtils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class OrderMarkTests
	{
		private const string ScanEnvelope = "{\"IsSuccess\":true,\"Data\":{\"Document\":{\"DocId\":\"D1\",\"FullFileName\":\"a.cdr\",\"PageCount\":2},\"Items\":["
			+ "{\"PageIndex\":2,\"Guid\":\"g1\",\"StaticId\":11,\"Parsed\":{\"Order\":{\"ProductType\":\"灯箱\",\"Width\":600,\"Height\":400,\"Unit\":\"mm\"}}},"
			+ "{\"PageIndex\":1,\"Guid\":\"g2\",\"StaticId\":12,\"Parsed\":{\"Order\":{\"ProductType\":\"喷绘\"},\"Crm\":{\"OrderNo\":\"SO-1\",\"LineId\":\"L1\"}}},"
			+ "{\"PageIndex\":1,\"Guid\":\"g3\",\"StaticId\":13},"
			+ "{\"PageIndex\":1,\"Guid\":\"g4\",\"StaticId\":14,\"Parsed\":{\"Order\":{\"ProductType\":\"旗帜\"}}}]}}";

		/// <summary>
		/// A document scan keeps the marks that carry an order and are not in the registry yet (by
		/// guid, or by document and shape id); a mark with a source order starts unchecked; the
		/// previews are exported page by page.
		/// </summary>
		[Fact]
		public void Scan_OffersTheOrderMarksNotYetRegistered()
		{
			CdrDocumentTagScan scan;
			string error;
			Assert.True(CdrMarkResponse.TryParseDocumentTags(ScanEnvelope, out scan, out error));
			var registry = new List<MarkRowRef> { new MarkRowRef("d1", 14, "other") };

			List<CdrDocumentTagInfo> offered = MarkScanPolicy.FilterForImport(scan.Items, scan.DocId, registry);

			Assert.Equal(new[] { "g1", "g2" }, offered.Select(i => i.Guid));
			Assert.Equal(3, MarkScanPolicy.CountQuotationMarks(scan.Items));
			Assert.True(MarkScanPolicy.IsCheckedByDefault(offered[0]));
			Assert.False(MarkScanPolicy.IsCheckedByDefault(offered[1]));
			List<ThumbnailPageBatch> batches = MarkThumbnailPolicy.BuildExportBatches(offered);
			Assert.Equal(new[] { 1, 2 }, batches.Select(b => b.PageIndex));
			Assert.Equal("已取消扫描本文档", MarkScanPolicy.ErrorText(OssUploadResult.ErrorCdrCancelled));
		}

		[Fact]
		public void Thumbnails_KeepOnlyReadableFilesInsideTheExportFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "marks-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				string inside = Path.Combine(dir, "g1.png");
				File.WriteAllBytes(inside, new byte[] { 1, 2 });
				var files = new List<CdrTaggedImageItem>
				{
					new CdrTaggedImageItem { Guid = "g1", FilePath = inside, Ok = true },
					new CdrTaggedImageItem { Guid = "g2", FilePath = Path.Combine(Path.GetTempPath(), "g2.png"), Ok = true },
					new CdrTaggedImageItem { Guid = "g3", FilePath = inside, Ok = false },
				};

				Dictionary<string, byte[]> map = MarkThumbnailPolicy.BuildMap(files, dir, File.ReadAllBytes);

				Assert.Equal(new[] { "g1" }, map.Keys);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// A selected shape asks before it is overwritten when its tag cannot be read, or when it
		/// carries an original mark that the registry knows; a registered shape blocks grouping.
		/// </summary>
		[Theory]
		[InlineData(true, true, true, false, "g1", true, true)]
		[InlineData(true, true, true, false, "new", false, false)]
		[InlineData(false, false, false, true, null, true, false)]
		[InlineData(true, true, false, false, "g1", false, false)]
		public void Overwrite_AsksForReadErrorsAndRegisteredMarks(bool hasTag, bool readable, bool original, bool readError, string tagId, bool ask, bool blocks)
		{
			var tag = new CdrSelectedTagInfo { StaticId = 5, HasTag = hasTag, TagReadable = readable, TagIsOriginal = original, ReadError = readError, TagId = tagId };
			var registry = new List<MarkRowRef> { new MarkRowRef("D9", 77, "g1") };

			Assert.Equal(ask, MarkDuplicatePolicy.ShouldAskOverwrite(tag, "D1", registry));
			Assert.Equal(blocks, MarkDuplicatePolicy.ShouldBlockGrouping(tag, "D1", registry));
		}

		private static readonly Dictionary<string, Product> ById = new Dictionary<string, Product>
		{
			{ "p1", new Product { ProductId = "p1", Name = "灯箱", IsActive = true } },
			{ "p2", new Product { ProductId = "p2", Name = "旧款", IsActive = false } },
		};

		private static readonly Dictionary<string, Product> ByName = ById.Values.ToDictionary(p => p.Name);

		/// <summary>
		/// The stored id links first, unless it was taken in another store; then the name. An
		/// inactive entry is kept but flagged; a lost link has no id.
		/// </summary>
		[Theory]
		[InlineData("p1", "改名前", "S1", "p1", "灯箱", QuoteLinkState.Linked)]
		[InlineData("p1", "旧款", "S2", "p2", "旧款", QuoteLinkState.Inactive)]
		[InlineData(null, "灯箱 ", null, "p1", "灯箱", QuoteLinkState.Linked)]
		[InlineData("gone", "不存在", "S1", null, "不存在", QuoteLinkState.Unavailable)]
		[InlineData(null, "手填", "S1", null, "手填", QuoteLinkState.Manual)]
		public void Resolve_TiesTheEntryToTheCatalogue(string id, string name, string storeId, string expectedId, string expectedName, QuoteLinkState state)
		{
			var snapshot = new QuoteSnapshot { Id = id, Name = name, StoreId = storeId };

			QuoteLinkResult link = QuoteBindingResolver.Resolve(snapshot, ById, ByName, p => p.Id, p => p.Name, p => p.IsAvailable, true, "S1");

			Assert.Equal(expectedId, link.Id);
			Assert.Equal(expectedName, link.DisplayName);
			Assert.Equal(state, link.State);
		}

		/// <summary>
		/// Rows of unsaved documents and rows without a file are counted, each file goes once and the
		/// total stays within the limit.
		/// </summary>
		[Fact]
		public void SourceFiles_SkipDirtyMissingRepeatedAndOversizedFiles()
		{
			var candidates = new List<QuoteSourceFileCandidate>
			{
				new QuoteSourceFileCandidate { FilePath = "a.cdr", FileExists = true, SizeBytes = 60 },
				new QuoteSourceFileCandidate { FilePath = "A.CDR", FileExists = true, SizeBytes = 60 },
				new QuoteSourceFileCandidate { FilePath = "b.cdr", DocDirty = true },
				new QuoteSourceFileCandidate { FilePath = "c.cdr", FileExists = false },
				new QuoteSourceFileCandidate { FilePath = "d.cdr", FileExists = true, SizeBytes = 50 },
				new QuoteSourceFileCandidate { FilePath = "e.cdr", FileExists = true, SizeBytes = 40 },
			};

			QuoteSourceFileSelection selection = QuoteSourceFilePolicy.Select(candidates, 100);

			Assert.Equal(new[] { "a.cdr", "e.cdr" }, selection.Files.Select(f => f.Path));
			Assert.Equal(100, selection.TotalBytes);
			Assert.Equal(1, selection.RowsDirty);
			Assert.Equal(1, selection.RowsWithoutFile);
		}
	}
}
