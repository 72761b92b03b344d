/*
 * Reports how one task result landed. The private constructor is reached only through four
 * factories, and each one fixes which fields are set. NoTarget has neither a target nor a path,
 * and Unlocked and Failed carry the target and a reason. Only Landed carries a path and the
 * overwrite flag, and its reason is null.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>一次落地的结果。</summary>
    public sealed class LandingResult
    {
        private LandingResult(LandingKind kind, ImageObject target, string resultPath,
                              bool fileOverwritten, string reason)
        {
            Kind = kind;
            Target = target;
            ResultPath = resultPath;
            FileOverwritten = fileOverwritten;
            Reason = reason;
        }

        public LandingKind Kind { get; private set; }

        /// <summary>落地回的那个对象。没落地到对象上时为 null。</summary>
        public ImageObject Target { get; }

        /// <summary>产物写到了哪里。没写成文件时为 null。</summary>
        public string ResultPath { get; }

        /// <summary>产物文件是否被原样覆盖写回了底图。</summary>
        public bool FileOverwritten { get; }

        public string Reason { get; }

        public static LandingResult NoTarget(string taskId)
        {
            // The reason text embeds the task ID; a null ID concatenates as empty text.
            return new LandingResult(LandingKind.NoTarget, null, null, false,
                "任务 " + taskId + " 的目标已不在画布上");
        }

        public static LandingResult Unlocked(ImageObject target, string reason)
        {
            return new LandingResult(LandingKind.Unlocked, target, null, false, reason);
        }

        public static LandingResult Landed(ImageObject target, string path, bool overwritten)
        {
            return new LandingResult(LandingKind.Landed, target, path, overwritten, null);
        }

        public static LandingResult Failed(ImageObject target, string reason)
        {
            return new LandingResult(LandingKind.Failed, target, null, false, reason);
        }
    }
}
