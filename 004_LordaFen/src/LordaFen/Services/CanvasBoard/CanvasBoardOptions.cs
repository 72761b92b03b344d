using System;
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Persistence-safe naming + the option lists for the two dropdowns.
    /// <para>
    /// Backdrop persists the enum member name. Mask colors persist the hex string.
    /// </para>
    /// </summary>
    public static class CanvasBoardOptions
    {
        /// <summary>New boards and missing/garbled backdrop values both resolve here.</summary>
        public const CanvasBackdropKind DefaultBackdrop = CanvasBackdropKind.FollowTheme;
        /// <summary>New boards open in Select.</summary>
        public const CanvasTool DefaultTool = CanvasTool.Select;
        /// <summary>Default mask color; first entry of <see cref="MaskColors"/>.</summary>
        public const string DefaultMaskColorHex = "#FF00B5FF";
        /// <summary>Erase preview color, independent of the selected mask color.</summary>
        public const string EraserPreviewColorHex = "#66FF6B6B";
        /// <summary>
        /// The default 24 lies inside the 2–200 range the next two constants give; nothing in this
        /// class clamps to them.
        /// </summary>
        public const double DefaultBrushWidth = 24d;
        public const double MinBrushWidth = 2d;
        public const double MaxBrushWidth = 200d;
        /// <summary>The transparency checkerboard tile colors.</summary>
        public const string CheckerboardLightHex = "#FFFFFF";
        /// <summary>
        /// The checkerboard colours carry no alpha byte, unlike the other hex values here.
        /// </summary>
        public const string CheckerboardDarkHex = "#CCCCCC";

        /// <summary>
        /// Display order of the mask swatches; entry 0 must stay DefaultMaskColorHex, the value
        /// NormalizeMaskColor falls back to.
        /// </summary>
        private static readonly string[] MaskColorList =
        {
            DefaultMaskColorHex,
            "#FFFF3B30",            // Red
            "#FF34C759",            // Green
            "#FF5856D6",            // Indigo
        };
        /// <summary>One option per <see cref="CanvasBackdropKind"/>, each with its display label,
        /// fill kind and, for solid fills, its color.
        /// </summary>
        private static readonly CanvasBackdropOption[] BackdropList =
        {
            new CanvasBackdropOption { Kind = CanvasBackdropKind.FollowTheme, Label = "跟随主题",     Fill = CanvasBackdropFill.ThemeToken, Hex = null },
            new CanvasBackdropOption { Kind = CanvasBackdropKind.White,       Label = "白色",         Fill = CanvasBackdropFill.Solid,      Hex = "#FFFFFFFF" },
            new CanvasBackdropOption { Kind = CanvasBackdropKind.LightGray,   Label = "浅灰色",        Fill = CanvasBackdropFill.Solid,      Hex = "#FFF5F5F7" },
            new CanvasBackdropOption { Kind = CanvasBackdropKind.DarkGray,    Label = "深灰色",        Fill = CanvasBackdropFill.Solid,      Hex = "#FF2C2C2E" },
            new CanvasBackdropOption { Kind = CanvasBackdropKind.Black,       Label = "黑色",          Fill = CanvasBackdropFill.Solid,      Hex = "#FF000000" },
            new CanvasBackdropOption { Kind = CanvasBackdropKind.Checkerboard, Label = "棋盘格 (透明)", Fill = CanvasBackdropFill.Checkerboard, Hex = null },
        };

        /// <summary>All mask colors in display order; [0] is <see cref="DefaultMaskColorHex"/>.</summary>
        public static IReadOnlyList<string> MaskColors => MaskColorList;

        /// <summary>Returns the swatch matching the hex (case-insensitive); otherwise
        /// <see cref="DefaultMaskColorHex"/>.</summary>
        public static string NormalizeMaskColor(string hex)
        {
            // Matching is on the whole string, ignoring case: "#ffff3b30" returns the list's
            // "#FFFF3B30", but a six-digit form of a listed colour is not recognised and gives the
            // default.
            if (string.IsNullOrWhiteSpace(hex)) return DefaultMaskColorHex;
            for (int i = 0; i < MaskColorList.Length; i++)
                if (string.Equals(MaskColorList[i], hex, StringComparison.OrdinalIgnoreCase)) return MaskColorList[i];
            return DefaultMaskColorHex;
        }
        public static IReadOnlyList<CanvasBackdropOption> Backdrops => BackdropList;

        /// <summary>Persisted form — <c>Kind.ToString()</c>.</summary>
        public static string PersistedName(CanvasBackdropKind kind) => kind.ToString();
        /// <summary>Inverse of <see cref="PersistedName"/> (case-sensitive, Ordinal); an unknown token falls to <see cref="DefaultBackdrop"/>.</summary>
        public static CanvasBackdropKind Parse(string name)
        {
            // Ordinal and exact: "white" does not match White, and renaming an enum member makes
            // boards saved under the old name open with FollowTheme.
            if (string.IsNullOrWhiteSpace(name)) return CanvasBackdropKind.FollowTheme;
            for (int i = 0; i < BackdropList.Length; i++)
                if (string.Equals(PersistedName(BackdropList[i].Kind), name, StringComparison.Ordinal)) return BackdropList[i].Kind;
            return CanvasBackdropKind.FollowTheme;
        }
        public static int IndexOf(CanvasBackdropKind kind)
        {
            for (int i = 0; i < BackdropList.Length; i++)
                if (BackdropList[i].Kind == kind) return i;
            // Unknown kinds fall back to row 0; FollowTheme must stay first in BackdropList so
            // IndexOf, Find and DefaultBackdrop agree.
            return 0;
        }

        /// <summary>Returns index [0] (<see cref="DefaultBackdrop"/>'s row) for an unknown value rather than null, so WPF has a selected row.</summary>
        public static CanvasBackdropOption Find(CanvasBackdropKind kind)
        {
            for (int i = 0; i < BackdropList.Length; i++)
                if (BackdropList[i].Kind == kind) return BackdropList[i];
            return BackdropList[0];
        }
    }
}
