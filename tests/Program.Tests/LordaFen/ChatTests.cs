using System.Collections.Generic;
using System.Threading;
using LordaFen.Services.CdrAgent;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class ChatTests
	{
		[Fact]
		public void MockAgent_AnnouncesTheFirstMatchingToolAndEchoesTheInput()
		{
			var statuses = new List<string>();
			var text = new System.Text.StringBuilder();

			new MockChatAgent().RunAsync("请复制然后删除", delta => text.Append(delta), statuses.Add, CancellationToken.None).GetAwaiter().GetResult();

			Assert.Equal(new[] { "收到指令，正在为您复制选中的对象。" }, statuses);
			Assert.Equal("Mock 引擎已就绪：请复制然后删除（25类画册排版 / 图纸文字图层提取 / 风格匹配）", text.ToString());
		}
	}
}
