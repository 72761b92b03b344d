/*
 * Field bag for toolbox placement: gap, offset, height, two presence flags and a guide-seen flag.
 */
namespace LordaFen.Common.Models {
    internal class ToolboxPlacementSettingsModel {
        public bool HasPlacement;
        public bool HasHeight;
        public double GapFromRight;
        public double OffsetFromTop;
        public double Height;
        public bool HasSeenIndicatorGuide;
    }
}
