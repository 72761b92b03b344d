using global::LordaFen.ViewModels;
using System.Linq;
using System.Collections.Generic;
using LordaFen.Utils.Naming;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class NamingTests
	{
		private static NamingTemplate OrderTemplate(string connector)
		{
			var t = NamingTemplate.CreateNew("订单");
			t.Connector = connector;
			t.Segments.Add(NamingSegment.Product());
			t.Segments.Add(NamingSegment.Custom("客户", "张三"));
			t.Segments.Add(NamingSegment.Size("cm", 1));
			t.Segments.Add(NamingSegment.Sequence(3, 1));
			return t;
		}

		/// <summary>
		/// Enabled segments are joined in order with the connector; the product comes from the run's
		/// values, the size is converted to the segment's unit, the sequence is padded and the
		/// extension of the third argument is kept.
		/// </summary>
		[Theory]
		[InlineData("_", ".png", "海报_张三_60.0x40.0cm_002.png")]
		[InlineData("()", "样稿.cdr", "海报(张三)(60.0x40.0cm)(002).cdr")]
		[InlineData("", ".jpg", "海报张三60.0x40.0cm002.jpg")]
		public void Build_JoinsTheEnabledSegments(string connector, string original, string expected)
		{
			NamingTemplate t = OrderTemplate(connector);
			var ctx = new NamingTokenContext { SizeWidthMm = 600, SizeHeightMm = 400, Index = 2, Total = 3 };
			ctx.PerRunValues[t.Segments[0].Id] = "海报";

			Assert.Equal(expected, FileNameBuilder.Build(t, ctx, original));
		}

		[Fact]
		public void Build_SkipsDisabledAndEmptySegments_AndGivesNothingWithoutValues()
		{
			NamingTemplate t = OrderTemplate("_");
			t.Segments[1].Enabled = false;
			var ctx = new NamingTokenContext { SizeKnown = false, Index = 1 };

			Assert.Equal("001.png", FileNameBuilder.Build(t, ctx, ".png"));
			Assert.Equal(string.Empty, FileNameBuilder.Build(NamingTemplate.CreateDefault(), ctx, ".png"));
		}

		/// <summary>
		/// Exported templates come back into another library with fresh ids and names made unique,
		/// segments intact, and the target's current template unchanged.
		/// </summary>
		[Fact]
		public void Transfer_RoundTripKeepsSegmentsWithFreshIdsAndUniqueNames()
		{
			NamingTemplate source = OrderTemplate("_");
			string json = NamingTemplateTransfer.ToFileJson(new List<NamingTemplate> { source });

			NamingTemplateLibrary target = NamingTemplateLibrary.CreateWithDefault();
			target.Put(NamingTemplate.CreateNew("订单"));
			string current = target.CurrentId;
			string error;
			int count = NamingTemplateTransfer.ImportInto(target, json, out error);

			Assert.Equal(1, count);
			Assert.Null(error);
			Assert.Equal(current, target.CurrentId);
			NamingTemplate imported = target.Templates[target.Templates.Count - 1];
			Assert.NotEqual(source.Id, imported.Id);
			Assert.Equal("订单 2（导入）", imported.Name);
			Assert.Equal(4, imported.Segments.Count);
			Assert.Equal(NamingBuiltinKind.Product, imported.Segments[0].Builtin);
			Assert.Equal("cm", imported.Segments[2].Unit);
		}

		[Theory]
		[InlineData("")]
		[InlineData("{\"Templates\":[]}")]
		[InlineData("not json")]
		public void Transfer_RefusesFilesWithoutTemplates(string json)
		{
			NamingTemplateLibrary target = NamingTemplateLibrary.CreateWithDefault();
			string error;

			Assert.Equal(0, NamingTemplateTransfer.ImportInto(target, json, out error));
			Assert.NotNull(error);
			Assert.Single(target.Templates);
		}

		/// <summary>
		/// In the editor a product field goes before the first size or sequence field, a repeated
		/// custom name is flagged, and edits make the library dirty until it is saved.
		/// </summary>
		[Fact]
		public void Editor_InsertsBuiltinsBeforeSizeAndFlagsRepeatedNames()
		{
			var template = NamingTemplate.CreateNew("订单");
			template.Segments.Add(NamingSegment.Custom("客户", "甲"));
			template.Segments.Add(NamingSegment.Size("mm", 0));
			var vm = new NamingFormatViewModel(template, ".png");
			vm.MarkClean();

			vm.OpenBuiltinFieldCommand.Execute(null);
			vm.AddBuiltinFieldCommand.Execute(vm.BuiltinFieldOptions.First(o => o.Kind == NamingBuiltinKind.Product));
			vm.AddSegmentCommand.Execute(null);
			vm.DialogSegmentName = "客户";
			vm.ConfirmActionDialogCommand.Execute(null);

			Assert.Equal(new[] { "客户", "商品", "尺寸", "客户" }, vm.Segments.Select(s => s.Name));
			Assert.True(vm.Segments[3].IsDuplicate);
			Assert.False(vm.Segments[1].IsDuplicate);
			Assert.True(vm.IsDirty);
			Assert.Equal(4, vm.ToLibrary().Current().Segments.Count);
		}
	}
}
