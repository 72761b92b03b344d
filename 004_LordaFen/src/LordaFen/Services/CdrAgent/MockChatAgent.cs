/*
 * Simulates a chat reply without a model. If the input contains a keyword, it reports that
 * keyword's fixed line through onToolStatus and pauses. It then streams a reply echoing the input
 * one character at a time through onTextDelta. Only the first matching rule in table order fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LordaFen.Services.CdrAgent
{
    /// <summary>
    /// 本地 Mock 推理（默认，无需 API Key）：按关键词播报伪工具状态 +
    /// 逐字回显固定话术，用于验证「工具面板 + 聊天」链路。
    /// </summary>
    public class MockChatAgent : IChatAgent
    {
        // 关键词 → 播报话术
        private static readonly Tuple<string, string>[] Rules =
        {
            Tuple.Create("活动行", "我检测到是活动行箱包相关设计，广告词采用橙色、设计参考准备完毕，我正在前往浙江台州执行任务。"),
            Tuple.Create("服饰", "已匹配正确工具：服饰画册模版，正在规划版式并生成服饰画册试装预览 你可以开始新的创意了"),
            Tuple.Create("复制", "收到指令，正在为您复制选中的对象。"),
            Tuple.Create("删除", "收到指令，正在删除选中的对象。"),
            Tuple.Create("粘贴", "正在执行粘贴操作……"),
            Tuple.Create("撤销", "正在回退上一步。"),
            Tuple.Create("反撤销", "正在恢复被撤销的步骤。"),
            Tuple.Create("全选", "已定位到画布上的全部对象。"),
            Tuple.Create("清空", "收到指令，正在清空当前画布。")
        };

        public async Task RunAsync(string userInput, Action<string> onTextDelta,
                                   Action<string> onToolStatus, CancellationToken ct)
        {
            foreach (var rule in Rules)
            {
                if (!string.IsNullOrEmpty(userInput) && userInput.Contains(rule.Item1))
                {
                    onToolStatus?.Invoke(rule.Item2);
                    // Both this delay and the per-character delays observe ct, so cancelling stops
                    // the reply with an OperationCanceledException.
                    await Task.Delay(300, ct);
                    break;
                }
            }

            string reply = BuildReply(userInput);
            foreach (char ch in reply)
            {
                ct.ThrowIfCancellationRequested();
                onTextDelta?.Invoke(ch.ToString());
                // At 15 ms per character, a 40-character reply takes about 0.6 s to stream.
                await Task.Delay(15, ct);
            }
        }

        private static string BuildReply(string userInput)
        {
            return "Mock 引擎已就绪：" + userInput + "（25类画册排版 / 图纸文字图层提取 / 风格匹配）";
        }
    }
}
