/*
 * Picks the selected canvas images that carry pixels and computes where each should land, in
 * millimetres, relative to the center of the chosen group. PickImportable filters the scene while
 * keeping its order. Plan then turns that list's pixel geometry into sizes and corner offsets.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;
    using System.Collections.Generic;

    public static class CanvasToCdrPlan
    {
        /// <summary>
        /// Every pixel length and offset in Plan is multiplied by this factor.
        /// </summary>
        public const double MmPerPixel = 0.26458333333333334;

        public static bool IsImageWithPixels(CanvasObject obj)
        {
            ImageObject image = obj as ImageObject;
            return image != null && image.HasPixels;
        }

        public static List<ImageObject> PickImportable(
            IReadOnlyList<CanvasObject> sceneInOrder,
            Func<CanvasObject, bool> isSelected,
            out int skipped)
        {
            List<ImageObject> images = new List<ImageObject>();
            skipped = 0;
            if (sceneInOrder == null || isSelected == null)
            {
                return images;
            }
            // Scene order is kept; selected objects that are not images with pixels count toward
            // skipped instead of being returned.
            foreach (CanvasObject obj in sceneInOrder)
            {
                ImageObject io = obj as ImageObject;
                if (!isSelected(obj)) { continue; }
                if (CanvasToCdrPlan.IsImageWithPixels(obj)) { images.Add(io); }
                else { skipped = skipped + 1; }
            }
            return images;
        }

        public static List<CdrImagePlacement> Plan(IReadOnlyList<ImageObject> images)
        {
            List<CdrImagePlacement> placements = new List<CdrImagePlacement>();
            if (images == null || images.Count == 0)
            {
                return placements;
            }

            // The bounding box of all images gives the group center that every placement is
            // measured from.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (ImageObject io in images)
            {
                if (io.X < minX) minX = io.X;
                if (io.Y < minY) minY = io.Y;
                if (io.X + io.Width > maxX) maxX = io.X + io.Width;
                if (io.Y + io.Height > maxY) maxY = io.Y + io.Height;
            }
            double groupCx = (minX + maxX) / 2.0;
            double groupCy = (minY + maxY) / 2.0;

            foreach (ImageObject io in images)
            {
                double w = io.Width * CanvasToCdrPlan.MmPerPixel;
                double h = io.Height * CanvasToCdrPlan.MmPerPixel;
                double relCx = io.X + io.Width / 2.0 - groupCx;
                double relCy = io.Y + io.Height / 2.0 - groupCy;
                double cx = relCx * CanvasToCdrPlan.MmPerPixel;
                // The sign flip turns the canvas's downward Y into an upward axis.
                double cyUp = -relCy * CanvasToCdrPlan.MmPerPixel;

                // AlignX and AlignY are the image's lower-left corner on the upward axis, relative
                // to the group center. Example: a single 100x50 image has its center at the group
                // center, so w is about 26.46, h about 13.23, AlignX about -13.23 and AlignY about
                // -6.61.
                placements.Add(new CdrImagePlacement
                {
                    FilePath = io.SourcePath,
                    DisplayName = io.Name,
                    WidthMm = w,
                    HeightMm = h,
                    AlignX = cx - w / 2.0,
                    AlignY = cyUp - h / 2.0,
                });
            }
            return placements;
        }
    }
}
