using System;
using System.IO;
using System.Reflection;
using LordaFen.Services.CdrAgent;
using SilverUtil.SilverPathUtil;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class NoticeTests
	{
		/// <summary>
		/// A notice's acceptance outlives the dialog; a file that no longer reads, or no key at all,
		/// reads as a notice never shown.
		/// </summary>
		[Fact]
		public void NoticeState_AcceptanceIsKeptAndAnUnreadableFileReadsAsNew()
		{
			Assembly plugin = typeof(MockChatAgent).Assembly;
			Type storage = plugin.GetType("NoticeStateStorage");
			Type model = plugin.GetType("LordaFen.Common.Models.NoticeStateModel");
			string key = "notice_test_" + Guid.NewGuid().ToString("N");
			string file = Path.Combine(new SilverRootPath().RootFolderPath, "ToolboxInfo", "UserNoticeState", key + ".json");
			try
			{
				object accepted = Activator.CreateInstance(model, true);
				model.GetField("Accepted").SetValue(accepted, true);
				storage.GetMethod("SaveNoticeState").Invoke(null, new[] { key, accepted });
				Func<string, bool> loadAccepted = k => (bool)model.GetField("Accepted").GetValue(storage.GetMethod("LoadNoticeState").Invoke(null, new object[] { k }));

				Assert.True(loadAccepted(key));
				File.WriteAllText(file, "{ not json");
				Assert.False(loadAccepted(key));
				Assert.False(loadAccepted(" "));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
