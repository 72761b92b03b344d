/*
 * Small geometry helpers for drawing the visible part of the canvas: choosing a decode width,
 * converting a screen margin into canvas units, and testing overlap with the viewport.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;

    public static class CanvasViewportMath
    {
        public static int DecodeWidthBucket(double requiredWidth, int nativeWidth)
        {
            if (requiredWidth <= 1.0)
            {
                return 0;
            }
            // Doubles up to the smallest power of two that is at least requiredWidth, stopping at
            // 16384, then caps the result at nativeWidth when it is known. Example: 300 gives 512,
            // or 400 when nativeWidth is 400.
            int bucket = 1;
            while (bucket < requiredWidth && bucket < 16384)
            {
                bucket = bucket << 1;
            }
            if (nativeWidth > 0)
            {
                return System.Math.Min(bucket, nativeWidth);
            }
            return bucket;
        }

        public static double MarginInCanvasUnits(double zoom, double marginScreenPixels)
        {
            // A zoom at or below 1e-9 is treated as 1; for example, zoom 2 turns 20 screen pixels
            // into 10 canvas units.
            double z = zoom > 1e-9 ? zoom : 1.0;
            return marginScreenPixels / z;
        }

        public static bool IntersectsViewport(
            CanvasRect bounds, CanvasRect viewport, double margin)
        {
            return bounds.Intersects(viewport, margin);
        }
    }
}
