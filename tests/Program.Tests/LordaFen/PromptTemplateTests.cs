using System.Linq;
using System.Threading.Tasks;
using LordaFen.Services;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class PromptTemplateTests
	{
		/// <summary>
		/// A template's status is read by name in any case or by its number; anything else counts
		/// as published, so the template stays usable.
		/// </summary>
		[Theory]
		[InlineData("\"UNLISTED\"", PromptTemplateStatus.Unlisted)]
		[InlineData("3", PromptTemplateStatus.Deleted)]
		[InlineData("\"archived\"", PromptTemplateStatus.Published)]
		[InlineData("null", PromptTemplateStatus.Published)]
		public void Status_ReadsNamesAndNumbersAndDefaultsToPublished(string status, PromptTemplateStatus expected)
		{
			var summary = JsonConvert.DeserializeObject<PromptTemplateSummaryDto>("{\"templateId\":\"t1\",\"status\":" + status + "}");

			Assert.Equal(expected, summary.Status);
		}

		/// <summary>The offline service starts with its first seeded templates as favorites.</summary>
		[Fact]
		public async Task FakeService_ListsItsDefaultFavorites()
		{
			var page = await new FakePromptCommunityService().GetTemplatesAsync(1, 20, true, null, null);

			Assert.Equal(new[] { "Fake Prompt 01", "Fake Prompt 02", "Fake Prompt 03", "Fake Prompt 04" }, page.Items.Select(t => t.Title));
			Assert.All(page.Items, t => Assert.True(t.IsCommunityFavorited));
		}
	}
}
