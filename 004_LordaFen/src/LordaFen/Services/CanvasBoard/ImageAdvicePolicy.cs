/*
 * Decides whether to show the shrink-the-base-image advice and manages its seven-day mute.
 * AdviseImageSize runs the mask checks first, then the size test from ImageSizePlan, and the mute
 * check last. MuteFrom decides whether a mute is recorded, MutedUntil computes when it ends, and
 * IsMuteExpired later compares that stored end with the current time.
 */
using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 底图"建议调小"弹窗的启动条件与静默规则。
    /// </summary>
    public static class ImageAdvicePolicy
    {
        /// <summary>静默天数。</summary>
        public const int MuteDays = 7;

        /// <summary>
        /// 该不该提示。五个条件缺一条都不提示：
        /// <para>①蒙版不限制渲染不提示 ②带蒙版不提示 ③不是无蒙版整图渲染不提示 ④底图不会被缩小不提示
        /// ⑤没到静默期不提示。</para>
        /// </summary>
        public static bool AdviseImageSize(ImageAdviceInputs inputs)
        {
            if (inputs.MaskDoesNotLimitRender) return false;
            if (inputs.HasMask) return false;
            if (!inputs.RendersWholeImageWithoutMask) return false;
            if (!ImageSizePlan.WillShrink(inputs.ImageWidth, inputs.ImageHeight)) return false;
            return IsMuteExpired(inputs.MutedUntilUtc, inputs.NowUtc);
        }

        /// <summary>
        /// 静默期是否已过。没有时间戳（从未选过"不再提示"）即已过。
        /// </summary>
        public static bool IsMuteExpired(DateTime? mutedUntilUtc, DateTime nowUtc)
        {
            if (!mutedUntilUtc.HasValue) return true;

            // A Local stored time is converted before comparing. At exactly the stored instant the
            // mute counts as expired, so a mute set through MutedUntil at time T prompts again
            // from T plus 7 days.
            return nowUtc >= ToUtc(mutedUntilUtc.Value);
        }

        private static DateTime ToUtc(DateTime value)
        {
            // Utc and Unspecified values are returned unchanged, so an Unspecified time is treated
            // as already being UTC.
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        }

        /// <summary>选了"不再提示"后存多久。</summary>
        public static DateTime MutedUntil(DateTime nowUtc)
        {
            return nowUtc.AddDays(MuteDays);
        }

        /// <summary>
        /// 勾选静默须在用户确认操作之后：取消时不得吞掉提示。
        /// </summary>
        public static bool MuteFrom(bool proceed, bool muteChecked)
        {
            // Cancelling with the box ticked returns false, so no mute is stored and the advice
            // can appear again next time.
            return proceed && muteChecked;
        }

        public static string Message()
        {
            return "底图分辨率远高于上限，若不调小会造成部分模型出图与操作卡顿。";
        }
    }
}
