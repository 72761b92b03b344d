using System.Collections.Generic;
using System.Linq;
using LordaFen.Services.FeatureSearch;
using LordaFen.Utils;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class FeatureSearchTests
	{
		private static readonly List<FeatureItem> Items = new List<FeatureItem>
		{
			new FeatureItem("a", "色卡", "", 1, description: "生成色卡打包"),
			new FeatureItem("b", "色卡工具", "", 2),
			new FeatureItem("c", "导出色卡", "", 3),
			new FeatureItem("hold", "刀具", "", 4, description: "载刀说明"),
		};

		/// <summary>
		/// Each query token is matched on its own and the hit takes the weakest kind: for 色卡 打包, a
		/// matches its title exactly but its description only, so it ranks as Description. 包 alone
		/// matches nothing.
		/// </summary>
		[Theory]
		[InlineData("色卡", "a:TitleExact,b:TitlePrefix,c:TitlePartial")]
		[InlineData("载刀", "hold:AliasExact")]
		[InlineData("载", "hold:AliasPrefix")]
		[InlineData("打包", "a:Description")]
		[InlineData("包", "")]
		[InlineData("色卡 打包", "a:Description")]
		[InlineData("   ", "")]
		public void Rank_OrdersByTheWeakestTokenMatch(string query, string expected)
		{
			var hits = FeatureSearch.Rank(query, Items);

			Assert.Equal(expected, string.Join(",", hits.Select(h => h.Item.Id + ":" + h.Kind)));
		}
	}
}
