using System;
using System.IO;
using LordaFen.Common.Models;
using LordaFen.Services.CdrAgent;
using SilverUtil.SilverPathUtil;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class AiImageTests
	{
		/// <summary>
		/// The AI image page's history is kept in the gallery file between starts; a file that no
		/// longer reads gives an empty history. A history file already there is put back.
		/// </summary>
		[Fact]
		public void History_IsKeptAndAnUnreadableFileReadsAsEmpty()
		{
			Type storage = typeof(MockChatAgent).Assembly.GetType("AiImageStorage");
			Func<AiImageHistoryFileDto> load = () => (AiImageHistoryFileDto)storage.GetMethod("LoadHistory").Invoke(Activator.CreateInstance(storage), null);
			string file = Path.Combine(new SilverRootPath().RootFolderPath, "Data", "AI_Gallery", "history.json");
			byte[] kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
			try
			{
				var saved = new AiImageHistoryFileDto();
				saved.Items.Add(new AiImageHistoryEntryDto { Id = "h1" });
				storage.GetMethod("SaveHistory").Invoke(Activator.CreateInstance(storage), new object[] { saved });

				Assert.Equal("h1", Assert.Single(load().Items).Id);
				File.WriteAllText(file, "{ not json");
				Assert.Empty(load().Items);
			}
			finally
			{
				if (kept != null) File.WriteAllBytes(file, kept); else File.Delete(file);
			}
		}
	}
}
