/*
 * Models an image placed on the canvas whose display size starts equal to its pixel size, so one
 * canvas unit maps to one source pixel until Width or Height changes. The object can exist without
 * a picture. CreatePending makes a zero-size placeholder, SetPlannedPath names the file before any
 * bytes exist, and ReplaceSource later binds the real output, adopts its pixel size and clears
 * PendingTaskId. HasPixels drives both persistence and selection, and the scale properties convert
 * between image pixels and canvas coordinates.
 */
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 图片对象。
    ///
    /// 没有源文件或像素时仍是一个对象：可以存在、有位置与顺位，只是不持有图片。
    ///
    /// Kind 用来判断这是不是图片。
    /// </summary>
    public sealed class ImageObject : CanvasObject
    {
        private string sourcePath;
        private int pixelWidth;
        private int pixelHeight;
        private string artifactId;

        public ImageObject(string name, string sourcePath, int pixelWidth, int pixelHeight)
            : base(name)
        {
            this.sourcePath = sourcePath;
            // Non-positive sizes are clamped to 1, so the constructor itself never leaves a zero
            // size for the scale ratios to divide by.
            this.pixelWidth = pixelWidth < 1 ? 1 : pixelWidth;
            this.pixelHeight = pixelHeight < 1 ? 1 : pixelHeight;

            // 显示尺寸 = 源图像素。画布单位就是原图分辨率，辅助操作时产物/底图不失真。
            Width = this.pixelWidth;
            Height = this.pixelHeight;
        }

        public override CanvasObjectKind Kind { get { return CanvasObjectKind.Image; } }

        /// <summary>
        /// 这个对象所代表的那份 <b>当前内容</b>。可以为空 —— getter 不抛。
        /// </summary>
        public string SourcePath { get { return sourcePath; } }
        public int PixelWidth { get { return pixelWidth; } }
        public int PixelHeight { get { return pixelHeight; } }

        /// <summary>已同步到云端时，保存的工件 ID。</summary>
        public string ArtifactId { get { return artifactId; } set { artifactId = value; } }

        /// <summary>
        /// 是否持有图片：有源路径且像素尺寸为正。
        /// </summary>
        public bool HasPixels
        {
            // A clamped 1x1 size still counts as having pixels when a path is set; only an empty
            // path or a zero size, as CreatePending leaves, makes this false.
            get { return !string.IsNullOrWhiteSpace(sourcePath) && pixelWidth > 0 && pixelHeight > 0; }
        }

        /// <summary>
        /// 有图片或有待回写的任务时才落盘。
        /// </summary>
        public override bool IsPersistable
        {
            // A placeholder with no picture is still saved while a task ID is attached, so the
            // task result can be landed on it later.
            get { return HasPixels || !string.IsNullOrWhiteSpace(PendingTaskId); }
        }

        /// <summary>锁定后不可选中；没有图片时总可选中，否则看是否可交互。</summary>
        public override bool IsSelectable
        {
            // Locking takes precedence; an object without a picture stays selectable even when
            // IsInteractable is false.
            get { return !IsLocked && (!HasPixels || IsInteractable); }
        }

        /// <summary>规划下一次上传会使用的路径；字节尚未落盘时用于展示对象身份。</summary>
        public void SetPlannedPath(string path)
        {
            // Only the path changes here; pixel and display sizes stay as they are.
            sourcePath = path;
        }

        /// <summary>待出图的占位底图：尚无本地路径与像素。</summary>
        public static ImageObject CreatePending(string name)
        {
            var image = new ImageObject(name, null, 0, 0);
            // The constructor clamps 0 to 1, so the sizes are set back to zero here. This makes
            // HasPixels false and gives the placeholder no visible area.
            image.pixelWidth = 0;
            image.pixelHeight = 0;
            image.Width = 0;
            image.Height = 0;
            return image;
        }

        /// <summary>按既有对象自动起名并建对象。sourcePath 可先传空，随后 ReplaceSource。</summary>
        public static ImageObject CreateAutoNamed(IEnumerable<CanvasObject> existing, string sourcePath,
            int pixelWidth, int pixelHeight)
        {
            return new ImageObject(CanvasObjectNaming.NextAutoName(existing), sourcePath,
                pixelWidth, pixelHeight);
        }

        /// <summary>绑定真实输出图并更新像素/显示尺寸。</summary>
        public void ReplaceSource(string newPath, int pixelWidth, int pixelHeight)
        {
            sourcePath = newPath;
            AdoptPixelSize(pixelWidth, pixelHeight);

            // 产物落地后任务即结束，不应再停留在「处理中」。
            PendingTaskId = null;
        }

        /// <summary>保留路径但更新像素与显示尺寸。</summary>
        public void AdoptPixelSize(int pixelWidth, int pixelHeight)
        {
            this.pixelWidth = pixelWidth < 1 ? 1 : pixelWidth;
            this.pixelHeight = pixelHeight < 1 ? 1 : pixelHeight;
            // Display size is reset to the new pixel size, which discards any previous zoom.
            Width = this.pixelWidth;
            Height = this.pixelHeight;
        }

        /// <summary>将显示尺寸恢复为源图像素。</summary>
        public void ResetZoomToPixelSize()
        {
            Width = pixelWidth;
            Height = pixelHeight;
        }

        /// <summary>画布单位（显示尺寸）相对像素的缩放系数。</summary>
        public double ImageScaleX
        {
            // The zero guard matters only for placeholders from CreatePending. For example, a
            // Width of 1024 over 512 pixels gives a scale of 2.
            get { return pixelWidth > 0 ? Width / pixelWidth : 1; }
        }

        public double ImageScaleY
        {
            get { return pixelHeight > 0 ? Height / pixelHeight : 1; }
        }

        /// <summary>图像像素坐标 → 画布坐标。</summary>
        public CanvasPoint ImageToCanvas(double imageX, double imageY)
        {
            // With X at 100 and a scale of 2, image x 10 maps to canvas x 120.
            return new CanvasPoint(X + (imageX * ImageScaleX), Y + (imageY * ImageScaleY));
        }

        /// <summary>画布坐标 → 图像像素坐标；缩放系数近零时该轴取 0。</summary>
        public MaskPoint CanvasToImage(double canvasX, double canvasY)
        {
            double scaleX = ImageScaleX;
            double scaleY = ImageScaleY;
            // This inverts ImageToCanvas: canvas x 120 with X at 100 and a scale of 2 gives image
            // x 10.
            return new MaskPoint(
                scaleX > 1e-9 ? (canvasX - X) / scaleX : 0,
                scaleY > 1e-9 ? (canvasY - Y) / scaleY : 0);
        }
    }
}
