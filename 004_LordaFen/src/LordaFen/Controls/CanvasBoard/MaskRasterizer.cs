using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaFen.Services.CanvasBoard;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace LordaFen.Controls.CanvasBoard
{
    /// <summary>
    /// 遮罩光栅化 —— 把矢量形状（<see cref="MaskShape"/>）按画布尺寸栅格化为单通道 Gray8 遮罩。
    ///
    /// <para>值域约定：255 = 允许编辑 / 0 = 禁止编辑；alpha &gt; 0 即视为覆盖，保持硬边。</para>
    /// </summary>
    public static class MaskRasterizer
    {
        /// <summary>遮罩填充画刷：纯白不透明（Gray8=255）。</summary>
        private static readonly Brush _FillBrush = MaskRasterizer.CreateFillBrush();

        /// <summary>
        /// 把形状栅格化为灰度 PNG 字节（8-bit Gray，255 = 可编辑）。
        /// </summary>
        /// <param name="shapes">标注形状（可为空 → 得到全 0 遮罩，语义为「禁止编辑」）。</param>
        /// <param name="pixelWidth">栅格宽度（至少为 1）。</param>
        /// <param name="pixelHeight">栅格高度（至少为 1）。</param>
        public static byte[] ToPngBytes(IReadOnlyList<MaskShape> shapes, int pixelWidth, int pixelHeight)
        {
            // A size of 0 or less becomes 1, so the rasterizer and encoder always get a valid
            // bitmap size. For example, 0×0 yields a 1×1 all-zero mask.
            int w = Math.Max(1, pixelWidth);
            int h = Math.Max(1, pixelHeight);
            byte[] gray = MaskRasterizer.Rasterize(shapes, w, h);
            return MaskRasterizer.EncodeGray8Png(gray, w, h);
        }

        /// <summary>
        /// 栅格化为单通道 Gray8 字节（严格 width×height，255 = 可编辑），不经 PNG 编码。
        /// </summary>
        public static byte[] ToGray8(IReadOnlyList<MaskShape> shapes, int pixelWidth, int pixelHeight)
        {
            return MaskRasterizer.Rasterize(shapes,
                Math.Max(1, pixelWidth),
                Math.Max(1, pixelHeight));
        }

        /// <summary>
        /// 将 Gray8 字节编码为单通道 PNG。
        /// </summary>
        public static byte[] EncodeGray8Png(byte[] gray8, int width, int height)
        {
            // Gray8 uses one byte per pixel, so the stride equals the width. gray8 must hold at
            // least width × height bytes; for example, 100×50 needs 5000.
            BitmapSource src = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, gray8, width);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using (MemoryStream ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 内部栅格化核心。使用 <see cref="DrawingVisual"/> + <see cref="DrawingContext.DrawGeometry"/>
        /// 一次完成全部形状的填充，再通过 <see cref="RenderTargetBitmap"/> 读回 ARGB 像素矩阵，
        /// 最后把 alpha 通道转为 0/255 的二值 Gray8。
        /// </summary>
        private static byte[] Rasterize(IReadOnlyList<MaskShape> shapes, int pixelWidth, int pixelHeight)
        {
            // 1) 用 DrawingVisual 绘制填充几何
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // 背景保持透明 —— 之后遮罩图按 alpha>0 → 255、alpha=0 → 0 处理
                dc.DrawRectangle(Brushes.Transparent, null,
                    new Rect(0, 0, pixelWidth, pixelHeight));

                Geometry union = MaskGeometry.ToCombinedGeometry(shapes);
                // With no shapes or an empty union nothing is drawn, and every pixel stays at
                // alpha 0, which means not editable.
                if (union != null && union != Geometry.Empty)
                {
                    dc.DrawGeometry(_FillBrush, null, union);
                }
            }

            // 2) 渲染为 Pbgra32 位图
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                pixelWidth, pixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // At 96 DPI one device-independent unit maps to one pixel, so shape coordinates are
            // read as pixel positions.
            rtb.Render(visual);

            // 3) 把 alpha 通道提取为 Gray8 (255/0)
            return MaskRasterizer.AlphaToGray8(rtb, pixelWidth, pixelHeight);
        }

        /// <summary>创建冻结的纯白不透明填充画刷。</summary>
        private static Brush CreateFillBrush()
        {
            SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            fill.Freeze();
            return fill;
        }

        /// <summary>
        /// 从 32 位 BitmapSource 提取 alpha 通道并转为 Gray8。
        /// </summary>
        private static byte[] AlphaToGray8(BitmapSource source, int pixelWidth, int pixelHeight)
        {
            System.Windows.Media.Imaging.WriteableBitmap wb = new System.Windows.Media.Imaging.WriteableBitmap(source);
            // Pbgra32 has 4 bytes per pixel. The stride is passed explicitly, so the copied rows
            // are tightly packed with no padding.
            int bytesPerPixel = (wb.Format.BitsPerPixel + 7) / 8;
            int stride = wb.PixelWidth * bytesPerPixel;
            byte[] pixels = new byte[stride * wb.PixelHeight];
            wb.CopyPixels(pixels, stride, 0);

            // The render target was created with these same dimensions, so the source has exactly
            // pixelWidth × pixelHeight pixels.
            byte[] gray = new byte[pixelWidth * pixelHeight];
            int src = 0;
            int dst = 0;
            // 提取 alpha 通道（第四个字节），alpha > 0 → 255，否则 → 0
            while (src + 3 < pixels.Length)
            {
                // Pbgra32 bytes are in B, G, R, A order, so offset 3 is alpha. Antialiased edge
                // pixels have partial alpha and still become 255.
                gray[dst] = pixels[src + 3] > 0 ? (byte)255 : (byte)0;
                src += 4;
                dst++;
            }
            return gray;
        }
    }
}
