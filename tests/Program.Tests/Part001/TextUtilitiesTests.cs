using System;
using Xunit;

namespace Program.Tests.Part001
{
	public class TextUtilitiesTests
	{
		[Theory]
		[InlineData(@"C:\app", @"C:\app\bin\x.dll", @"bin\x.dll")]
		[InlineData("/tmp/cpg", "/tmp/cpg/2.1.0/x64/a.cpg", "2.1.0/x64/a.cpg")]
		[InlineData(@"C:\app\", @"C:\app\x.dll", "x.dll")]
		public void GetRelativePath_CutsTheBaseAndLeadingSeparators(string basePath, string fullPath, string expected)
		{
			// The base is cut whether or not it ends in a separator, and the rest keeps the
			// separator style it was given.
			Assert.Equal(expected, TextUtilities.GetRelativePath(basePath, fullPath));
		}

		[Fact]
		public void GetRelativePath_ThrowsWhenFullPathIsShorterThanBase()
		{
			// A full path shorter than the base throws instead of giving an empty or partial
			// result.
			Assert.Throws<ArgumentOutOfRangeException>(() => TextUtilities.GetRelativePath(@"C:\app\bin", @"C:\app"));
		}

		[Fact]
		public void ParseJsonMap_ReadsTheSectionIgnoringCaseAndBlanksNonStrings()
		{
			// The section key is the hidden string -778271841, whose lookup gives the id's text.
			var map = TextUtilities.ParseJsonMap(" {\"-778271841\": {\"Name\": \"a\", \"count\": 3, \"NAME2\": null}} ");

			Assert.Equal(3, map.Count);
			Assert.Equal("a", map["name"]);
			// Both a number and a JSON null read as empty strings, not as the text of the value.
			Assert.Equal(string.Empty, map["count"]);
			Assert.Equal(string.Empty, map["name2"]);
		}

		[Theory]
		[InlineData(null)]
		[InlineData("   ")]
		[InlineData("[1,2]")]
		[InlineData("{not json")]
		[InlineData("{\"other\": {\"a\": \"b\"}}")]
		[InlineData("{\"-778271841\": {}}")]
		[InlineData("{\"-778271841\": \"text\"}")]
		public void ParseJsonMap_GivesNullForEveryUnusableInput(string json)
		{
			// Null covers missing or blank input, a root that is not an object, bad JSON, a
			// missing section, an empty section and a section that is not an object.
			Assert.Null(TextUtilities.ParseJsonMap(json));
		}
	}
}
