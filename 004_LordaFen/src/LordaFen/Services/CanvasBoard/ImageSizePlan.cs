using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 底图边长上限与"建议调小"判定。
    ///
    /// 满足其一即会缩小：
    /// ① max(宽, 高) &gt; 2048 ② 宽×高 &gt; 1,560,000。
    /// </summary>
    public static class ImageSizePlan
    {
        /// <summary>边长上限。</summary>
        public const int MaxOutputSide = 2048;

        /// <summary>自动调小像素上限。</summary>
        public const long MaxAutoPixels = 1560000;

        /// <summary>底图是否会被缩小。</summary>
        public static bool WillShrink(int imageWidth, int imageHeight)
        {
            // A size of zero or below never counts as shrinking.
            if (imageWidth <= 0 || imageHeight <= 0) return false;

            // The multiplication is done in long so that large sides cannot overflow int. For
            // example, 2000×1000 = 2,000,000 shrinks even though both sides are within 2048.
            return Math.Max(imageWidth, imageHeight) > MaxOutputSide || (long) imageWidth * imageHeight > MaxAutoPixels;
        }
    }
}
