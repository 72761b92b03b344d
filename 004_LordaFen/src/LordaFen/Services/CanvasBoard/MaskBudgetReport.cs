/*
 * Holds the outcome of MaskBudgetPolicy.Check. It stores the severity and message, and the painted
 * bounds and padded crop in image pixels with exclusive right and bottom edges. It also holds the
 * painted pixel count, the region count, and sizes derived from those edges.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 蒙版预算检查的结果：判定、话术、已涂范围与 Crop 区域（图像像素，右 / 下边界不含）。
    /// </summary>
    public sealed class MaskBudgetReport
    {
        public MaskBudgetSeverity Severity { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Rejected and IsHint are read from Severity, so setting Severity alone changes both.
        /// </summary>
        public bool Rejected { get { return Severity == MaskBudgetSeverity.Reject; } }

        public bool IsHint { get { return Severity == MaskBudgetSeverity.Hint; } }

        public int BoundsX0 { get; set; }
        public int BoundsY0 { get; set; }
        public int BoundsX1 { get; set; }
        public int BoundsY1 { get; set; }

        public int CropX0 { get; set; }
        public int CropY0 { get; set; }
        public int CropX1 { get; set; }
        public int CropY1 { get; set; }

        /// <summary>已涂像素数。</summary>
        public long PaintedPixels { get; set; }

        /// <summary>达到最小像素数的连通域个数。</summary>
        public int Regions { get; set; }

        public int BoundsWidth { get { return BoundsX1 - BoundsX0; } }
        public int BoundsHeight { get { return BoundsY1 - BoundsY0; } }

        /// <summary>
        /// With exclusive edges, width is simply X1 minus X0; a crop from 50 to 350 is 300 wide.
        /// </summary>
        public int CropWidth { get { return CropX1 - CropX0; } }
        public int CropHeight { get { return CropY1 - CropY0; } }
    }
}
